// Stand-in for the .NET Framework's workflow host (System.Activities.WorkflowApplication, not in
// Mono): runs an activity tree on a worker thread and hands the tracking records that their
// profiles ask for to the tracking participants among its extensions.
using System.Activities.Hosting;
using System.Activities.Tracking;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace System.Activities
{
    public sealed class WorkflowApplication
    {
        readonly Activity _root;
        readonly IDictionary<string, object> _inputs;
        readonly WorkflowIdentity _identity;
        volatile bool _cancelRequested;
        int _instanceCount;

        public WorkflowApplication(Activity workflowDefinition, IDictionary<string, object> inputs, WorkflowIdentity definitionIdentity)
        {
            _root = workflowDefinition;
            _inputs = inputs;
            _identity = definitionIdentity;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public WorkflowInstanceExtensionManager Extensions { get; } = new WorkflowInstanceExtensionManager();

        public Action<WorkflowApplicationCompletedEventArgs> Completed { get; set; }

        public Action<WorkflowApplicationAbortedEventArgs> Aborted { get; set; }

        public Func<WorkflowApplicationUnhandledExceptionEventArgs, UnhandledExceptionAction> OnUnhandledException { get; set; }

        public void Run()
        {
            new Thread(Execute) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The workflow stops before its next activity and ends Canceled.
        /// </summary>
        public IAsyncResult BeginCancel(AsyncCallback callback, object state)
        {
            // The returned result is complete at once, and the flag is read only as the next
            // activity would start, so a running activity finishes; the .NET Framework instead
            // completes the operation once the instance has processed the cancellation.
            _cancelRequested = true;
            var completion = new TaskCompletionSource<object>(state);
            completion.SetResult(null);
            callback?.Invoke(completion.Task);
            return completion.Task;
        }

        void Execute()
        {
            var state = ActivityInstanceState.Closed;
            Exception termination = null;
            try
            {
                SetIds(_root, "1");
                TrackInstance(WorkflowInstanceStates.Started);
                try
                {
                    RunActivity(_root, new Dictionary<string, object>(), _inputs);
                    TrackInstance(WorkflowInstanceStates.Completed);
                }
                catch (OperationCanceledException)
                {
                    state = ActivityInstanceState.Canceled;
                    TrackInstance(WorkflowInstanceStates.Canceled);
                }
                catch (ActivityFault fault)
                {
                    Track(new WorkflowInstanceUnhandledExceptionRecord(Id, _root.DisplayName, _identity, fault.InnerException, fault.Source));
                    var action = OnUnhandledException?.Invoke(new WorkflowApplicationUnhandledExceptionEventArgs(Id, fault.InnerException, fault.Activity))
                        ?? UnhandledExceptionAction.Terminate;
                    if (action == UnhandledExceptionAction.Abort)
                    {
                        Aborted?.Invoke(new WorkflowApplicationAbortedEventArgs(Id, fault.InnerException));
                        return;
                    }
                    state = action == UnhandledExceptionAction.Cancel ? ActivityInstanceState.Canceled : ActivityInstanceState.Faulted;
                    TrackInstance(action == UnhandledExceptionAction.Cancel ? WorkflowInstanceStates.Canceled : WorkflowInstanceStates.Terminated);
                    termination = action == UnhandledExceptionAction.Terminate ? fault.InnerException : null;
                }
            }
            catch (Exception ex)
            {
                // A failing host or tracking participant aborts the instance.
                Aborted?.Invoke(new WorkflowApplicationAbortedEventArgs(Id, ex));
                return;
            }

            Completed?.Invoke(new WorkflowApplicationCompletedEventArgs(Id, state, GetOutputs(), termination));
        }

        static void SetIds(Activity activity, string id)
        {
            activity.Id = id;
            var children = activity.GetChildren().ToList();
            for (int i = 0; i < children.Count; i++)
                SetIds(children[i], id + "." + (i + 1));
        }

        /// <summary>
        /// Tracks Executing, runs the activity and its children in order, then tracks Closed, or
        /// Canceled or Faulted as a cancel or fault passes through.
        /// </summary>
        void RunActivity(Activity activity, Dictionary<string, object> parentScope, IDictionary<string, object> arguments)
        {
            if (_cancelRequested)
                throw new OperationCanceledException();

            var info = new ActivityInfo(activity, (++_instanceCount).ToString());
            var scope = new Dictionary<string, object>(parentScope);
            foreach (var variable in activity.GetVariables())
                scope[variable.Name] = variable.DefaultValue;
            arguments = arguments ?? activity.GetType().GetProperties()
                .Where(p => typeof(Argument).IsAssignableFrom(p.PropertyType))
                .ToDictionary(p => p.Name, p => ((Argument)p.GetValue(activity))?.Value);

            TrackActivity(info, ActivityStates.Executing, arguments, scope);
            try
            {
                try
                {
                    activity.Run(new CodeActivityContext());
                }
                catch (Exception ex)
                {
                    Track(new FaultPropagationRecord(Id, info, ex));
                    throw new ActivityFault(activity, info, ex);
                }

                foreach (var child in activity.GetChildren())
                    RunActivity(child, scope, null);
            }
            catch (OperationCanceledException)
            {
                TrackActivity(info, ActivityStates.Canceled, arguments, scope);
                throw;
            }
            catch (ActivityFault)
            {
                TrackActivity(info, ActivityStates.Faulted, arguments, scope);
                throw;
            }
            TrackActivity(info, ActivityStates.Closed, arguments, scope);
        }

        /// <summary>
        /// Outputs here are the root DynamicActivity's non-in properties filled from the inputs of
        /// the same name, or null, and are empty for any other root, whereas the .NET Framework
        /// returns the values that the out and in/out arguments hold when the workflow ends.
        /// </summary>
        IDictionary<string, object> GetOutputs()
        {
            var outputs = new Dictionary<string, object>();
            if (_root is DynamicActivity dynamicActivity)
            {
                foreach (var property in dynamicActivity.Properties.Where(p => !typeof(InArgument).IsAssignableFrom(p.Type)))
                    outputs[property.Name] = _inputs.TryGetValue(property.Name, out var value) ? value : null;
            }
            return outputs;
        }

        void TrackInstance(string state)
        {
            Track(new WorkflowInstanceRecord(Id, _root.DisplayName, state, _identity));
        }

        void TrackActivity(ActivityInfo info, string state, IDictionary<string, object> arguments, IDictionary<string, object> variables)
        {
            foreach (var participant in Extensions.Items.OfType<TrackingParticipant>())
            {
                var query = participant.TrackingProfile?.Queries.OfType<ActivityStateQuery>()
                    .FirstOrDefault(q => Matches(q.ActivityName, info.Name) && (q.States.Contains("*") || q.States.Contains(state)));
                if (participant.TrackingProfile != null && query == null)
                    continue;

                var record = new ActivityStateRecord(Id, info, state, Select(arguments, query?.Arguments), Select(variables, query?.Variables));
                participant.Track(record, TimeSpan.MaxValue);
            }
        }

        void Track(TrackingRecord record)
        {
            foreach (var participant in Extensions.Items.OfType<TrackingParticipant>())
            {
                if (participant.TrackingProfile == null || participant.TrackingProfile.Queries.Any(q => Matches(q, record)))
                    participant.Track(record, TimeSpan.MaxValue);
            }
        }

        static bool Matches(TrackingQuery query, TrackingRecord record)
        {
            if (query is WorkflowInstanceQuery instanceQuery && record is WorkflowInstanceRecord instanceRecord)
                return instanceQuery.States.Contains("*") || instanceQuery.States.Contains(instanceRecord.State);
            // Only the source activity's name is compared and FaultHandlerActivityName is ignored,
            // unlike the .NET Framework, which also matches the handling activity.
            if (query is FaultPropagationQuery faultQuery && record is FaultPropagationRecord faultRecord)
                return Matches(faultQuery.FaultSourceActivityName, faultRecord.FaultSource.Name);
            return false;
        }

        static bool Matches(string queried, string name) => queried == "*" || queried == name;

        /// <summary>
        /// The values that the query names, all of them for "*"; without a profile, all.
        /// </summary>
        static IDictionary<string, object> Select(IDictionary<string, object> values, ICollection<string> names)
        {
            return values.Where(v => names == null || names.Contains("*") || names.Contains(v.Key)).ToDictionary(v => v.Key, v => v.Value);
        }

        class ActivityFault : Exception
        {
            public ActivityFault(Activity activity, ActivityInfo source, Exception exception) : base(exception.Message, exception)
            {
                Activity = activity;
                Source = source;
            }

            public Activity Activity { get; }
            public new ActivityInfo Source { get; }
        }
    }

    public class WorkflowApplicationEventArgs : EventArgs
    {
        internal WorkflowApplicationEventArgs(Guid instanceId)
        {
            InstanceId = instanceId;
        }

        public Guid InstanceId { get; }
    }

    public class WorkflowApplicationCompletedEventArgs : WorkflowApplicationEventArgs
    {
        internal WorkflowApplicationCompletedEventArgs(Guid instanceId, ActivityInstanceState state, IDictionary<string, object> outputs, Exception exception)
            : base(instanceId)
        {
            CompletionState = state;
            Outputs = outputs;
            TerminationException = exception;
        }

        public ActivityInstanceState CompletionState { get; }
        public IDictionary<string, object> Outputs { get; }
        public Exception TerminationException { get; }
    }

    public class WorkflowApplicationAbortedEventArgs : WorkflowApplicationEventArgs
    {
        internal WorkflowApplicationAbortedEventArgs(Guid instanceId, Exception reason) : base(instanceId)
        {
            Reason = reason;
        }

        public Exception Reason { get; }
    }

    public class WorkflowApplicationUnhandledExceptionEventArgs : WorkflowApplicationEventArgs
    {
        internal WorkflowApplicationUnhandledExceptionEventArgs(Guid instanceId, Exception exception, Activity source)
            : base(instanceId)
        {
            UnhandledException = exception;
            ExceptionSource = source;
        }

        public Exception UnhandledException { get; }
        public Activity ExceptionSource { get; }
    }
}

namespace System.Activities.Hosting
{
    public class WorkflowInstanceExtensionManager
    {
        internal List<object> Items { get; } = new List<object>();

        public virtual void Add(object singletonExtension)
        {
            Items.Add(singletonExtension);
        }
    }
}
