// Stand-in for System.Activities.Tracking (the .NET Framework's workflow engine, not in Mono): the
// tracking profile, its queries and the records, with the real public signatures.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Activities.Tracking
{
    public abstract class TrackingParticipant
    {
        protected TrackingParticipant() { }

        public virtual TrackingProfile TrackingProfile { get; set; }

        protected internal abstract void Track(TrackingRecord record, TimeSpan timeout);
    }

    public class TrackingProfile
    {
        public string Name { get; set; }

        public Collection<TrackingQuery> Queries { get; } = new Collection<TrackingQuery>();
    }

    public abstract class TrackingQuery { }

    public sealed class ActivityStateQuery : TrackingQuery
    {
        public string ActivityName { get; set; }
        public Collection<string> Arguments { get; } = new Collection<string>();
        public Collection<string> Variables { get; } = new Collection<string>();
        public Collection<string> States { get; } = new Collection<string>();
    }

    public sealed class WorkflowInstanceQuery : TrackingQuery
    {
        public Collection<string> States { get; } = new Collection<string>();
    }

    public sealed class FaultPropagationQuery : TrackingQuery
    {
        public string FaultSourceActivityName { get; set; }
        public string FaultHandlerActivityName { get; set; }
    }

    public sealed class CustomTrackingQuery : TrackingQuery
    {
        public string Name { get; set; }
        public string ActivityName { get; set; }
    }

    public static class ActivityStates
    {
        public const string Executing = "Executing";
        public const string Closed = "Closed";
        public const string Canceled = "Canceled";
        public const string Faulted = "Faulted";
    }

    /// <summary>
    /// Holds only the five states this host writes, whereas the .NET Framework class also names
    /// others, such as Idle, Persisted, Aborted and Suspended.
    /// </summary>
    public static class WorkflowInstanceStates
    {
        public const string Started = "Started";
        public const string Completed = "Completed";
        public const string Canceled = "Canceled";
        public const string UnhandledException = "UnhandledException";
        public const string Terminated = "Terminated";
    }

    /// <summary>
    /// The tracking view of an activity.
    /// </summary>
    public sealed class ActivityInfo
    {
        internal ActivityInfo(Activity activity, string instanceId)
        {
            Name = activity.DisplayName;
            Id = activity.Id;
            InstanceId = instanceId;
            TypeName = activity.GetType().FullName;
        }

        public string Name { get; }
        public string Id { get; }
        public string InstanceId { get; }
        public string TypeName { get; }
    }

    public abstract class TrackingRecord
    {
        protected TrackingRecord(Guid instanceId)
        {
            InstanceId = instanceId;
        }

        public Guid InstanceId { get; }
        public DateTime EventTime { get; } = DateTime.UtcNow;
    }

    public class WorkflowInstanceRecord : TrackingRecord
    {
        public WorkflowInstanceRecord(Guid instanceId, string activityDefinitionId, string state, WorkflowIdentity workflowDefinitionIdentity) : base(instanceId)
        {
            ActivityDefinitionId = activityDefinitionId;
            State = state;
            WorkflowDefinitionIdentity = workflowDefinitionIdentity;
        }

        public string ActivityDefinitionId { get; }
        public string State { get; }
        public WorkflowIdentity WorkflowDefinitionIdentity { get; }
    }

    public sealed class WorkflowInstanceUnhandledExceptionRecord : WorkflowInstanceRecord
    {
        internal WorkflowInstanceUnhandledExceptionRecord(Guid instanceId, string activityDefinitionId, WorkflowIdentity identity, Exception exception, ActivityInfo faultSource)
            : base(instanceId, activityDefinitionId, WorkflowInstanceStates.UnhandledException, identity)
        {
            UnhandledException = exception;
            FaultSource = faultSource;
        }

        public Exception UnhandledException { get; }
        public ActivityInfo FaultSource { get; }
    }

    public sealed class ActivityStateRecord : TrackingRecord
    {
        internal ActivityStateRecord(Guid instanceId, ActivityInfo activity, string state, IDictionary<string, object> arguments, IDictionary<string, object> variables)
            : base(instanceId)
        {
            Activity = activity;
            State = state;
            Arguments = arguments;
            Variables = variables;
        }

        public ActivityInfo Activity { get; }
        public string State { get; }
        public IDictionary<string, object> Arguments { get; }
        public IDictionary<string, object> Variables { get; }
    }

    public sealed class FaultPropagationRecord : TrackingRecord
    {
        internal FaultPropagationRecord(Guid instanceId, ActivityInfo faultSource, Exception fault) : base(instanceId)
        {
            FaultSource = faultSource;
            Fault = fault;
        }

        public ActivityInfo FaultSource { get; }
        public Exception Fault { get; }
    }

    /// <summary>
    /// The stand-in's activities write no custom records; the type is here for the participants
    /// that look for it.
    /// </summary>
    public sealed class CustomTrackingRecord : TrackingRecord
    {
        /// <summary>
        /// The only constructor is private, so no record can be made, whereas the .NET Framework
        /// class has public constructors that take the record's name.
        /// </summary>
        CustomTrackingRecord() : base(Guid.Empty) { }

        public string Name { get; }
        public ActivityInfo Activity { get; }
    }
}
