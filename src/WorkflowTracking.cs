/*
 * Receives workflow tracking records, keeps per-run state from them and publishes TrackRecord
 * objects to OnTrackReceived subscribers. SetProfile chooses or builds the tracking profile, then
 * Track handles each record under one lock and dispatches by record type. Workflow instance
 * records keep a stack of running workflow names and update the shared
 * ExecutionInformationProvider file name and the first fault location. Activity state records are
 * filtered through ExcludedData patterns and, while LogTrackingEvents is set, logged through
 * RobotRunner.Instance.ExecutionTracing. Every published record is tagged with the workflow on top
 * of the stack, so a Started record must arrive before any other.
 */
using System;
using System.Activities.Tracking;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Activities.Tracking.Configuration;
using System.Configuration;
using UiPath.Executor.Logging;
using UiPath.Shared;
using UiPath.Models;
using UiPath.Models.Logging;
using System.Activities.Expressions;
using System.Activities;

namespace UiPath.Executor
{
    /// <summary>
    /// UiPath Implementation of a tracking participant; the tracking participant
    /// receives notifications from workflow instances as they are executing the
    /// various activities inside
    /// </summary>
    public class WorkflowTracking : TrackingParticipant
    {
        /// <summary>
        /// Instance ids of excluded activities that are currently executing; while it is nonempty,
        /// incoming records belong to an excluded subtree.
        /// </summary>
        Stack<string> _excludedTrackingContext;
        ExecutionInformationProvider _executionInformationProvider;
        /// <summary>
        /// Guards all record handling in Track so the stacks and the providers are updated by one
        /// record at a time.
        /// </summary>
        object _syncTracking = new object();

        /// <summary>
        /// Workflows in progress with the innermost on top. Started and Unsuspended push, closing
        /// states pop, and each TrackRecord is tagged with the top entry.
        /// </summary>
        public Stack<string> WorkflowFilePaths { get; set; }
        public HashSet<string> ExcludedData { get; private set; }
        /// <summary>
        /// Set only from the first unhandled-exception record; later ones leave it unchanged.
        /// </summary>
        public string FaultedActivityId { get; private set; }
        public string FaultedWorkflow { get; private set; }
        public delegate void TrackEventHandler(TrackRecord trackingRecord);
        internal event TrackEventHandler OnTrackReceived;
        internal bool LogTrackingEvents { get; set; }
        public ActivityInfoProvider ActivityInfoProvider { get; private set; }

        internal WorkflowTracking(ExecutionInformationProvider informationProvider)
        {
            WorkflowFilePaths = new Stack<string>();
            ExcludedData = new HashSet<string>();
            _excludedTrackingContext = new Stack<string>();
            _executionInformationProvider = informationProvider;
            ActivityInfoProvider = new ActivityInfoProvider();
        }

        // setting the standard profile, tracks activity if specified
        // adds support for capturing variables in expressions
        // sometimes there is an issue with fault rethrow and handles not mached by activity name so we use *
        private void SetTrackingProfile(Activity activity, bool trackActivities)
        {
            // The name matches the check in SetProfile, so once this profile is built it is not
            // rebuilt.
            TrackingProfile = new TrackingProfile();
            TrackingProfile.Name = "StandardProfile";

            // log tracking events track all activity state information
            if (trackActivities || LogTrackingEvents)
            {
                // All arguments are requested ("*"), but only the variables named in
                // query.Variables are captured.
                ActivityStateQuery query = new ActivityStateQuery
                {
                    ActivityName = "*",
                    States = { ActivityStates.Executing, ActivityStates.Closed, ActivityStates.Canceled, ActivityStates.Faulted },
                    Arguments = { "*" }
                };

                var allActivities = GetAllActivities(activity);
                var patternsToMatch = RegexMethods.GetPatternsToMatch(ExcludedData);

                foreach (var activityItem in allActivities)
                {
                    // Activities without a Variables property are skipped. For the rest, each
                    // variable name is added once, unless it is null or matches an ExcludedData
                    // pattern.
                    if (activityItem.GetType().GetProperty("Variables") == null)
                        continue;

                    var activityVariables = activityItem.GetType().GetProperty("Variables").GetValue(activityItem) as IEnumerable<Variable>;

                    foreach (var variable in activityVariables)
                    {
                        if (variable.Name != null && !query.Variables.Contains(variable.Name) && !RegexMethods.MatchesAny(variable.Name, patternsToMatch, true))
                            query.Variables.Add(variable.Name);
                    }
                }

                TrackingProfile.Queries.Add(query);
            }

            // These three queries are added whether or not activity states are tracked; the
            // instance query in particular keeps WorkflowFilePaths current.
            TrackingProfile.Queries.Add(new CustomTrackingQuery { ActivityName = "*", Name = "*" });
            TrackingProfile.Queries.Add(new FaultPropagationQuery { FaultHandlerActivityName = "*", FaultSourceActivityName = "*" });
            TrackingProfile.Queries.Add(new WorkflowInstanceQuery { States = { "*" } });
        }

        private List<Activity> GetAllActivities(Activity activity)
        {
            // Collects descendants only, not the root itself: GetActivities yields the direct
            // children, which are listed before each child's subtree is expanded recursively.
            var result = new List<Activity>();
            var activities = WorkflowInspectionServices.GetActivities(activity);
            result.AddRange(activities);

            foreach (var current in activities)
            {
                result.AddRange(GetAllActivities(current));
            }

            return result;
        }

        public void SetProfile(Activity activity, bool trackActivities)
        {
            //profile already set
            if (TrackingProfile != null && TrackingProfile.Name == "StandardProfile")
                return;

            // Precedence is an existing StandardProfile, then a configured profile of that name,
            // otherwise one built from the activity tree. When the configured profile is used,
            // trackActivities and LogTrackingEvents do not shape it.
            TrackingSection trackingSection = (TrackingSection)ConfigurationManager.GetSection("system.serviceModel/tracking");

            // there is no tracking section configured; build the profile
            if (trackingSection == null)
            {
                SetTrackingProfile(activity, trackActivities);
                return;
            }

            var trackingProfile = (from x in trackingSection.TrackingProfiles where x.Name == "StandardProfile" select x).FirstOrDefault();
            if (trackingProfile != null)
            {
                TrackingProfile = trackingProfile;
                return;
            }

            SetTrackingProfile(activity, trackActivities);
        }

        protected override void Track(TrackingRecord record, TimeSpan timeout)
        {
            TrackRecord trackRecord = null;

            lock (_syncTracking)
            {
                // Instance records only update state and leave trackRecord null, so they never
                // reach OnTrackReceived.
                if (record is WorkflowInstanceRecord)
                {
                    HandleWorkflowInstanceRecord(record as WorkflowInstanceRecord);
                }
                else if (record is ActivityStateRecord)
                {
                    trackRecord = HandleActivityStateRecord(record as ActivityStateRecord);
                }
                else if (record is CustomTrackingRecord)
                {
                    trackRecord = HandleCustomTrackingRecord(record as CustomTrackingRecord);
                }
                else if (record is FaultPropagationRecord)
                {
                    trackRecord = HandleFaultPropagationRecord(record as FaultPropagationRecord);
                }
                else
                {
                    // Any other record type is wrapped as it is, with the current workflow name.
                    trackRecord = new TrackRecord(record, WorkflowFilePaths.Peek());
                }

                // The handlers above have already run, so the stack and fault state change even
                // when nothing is published; returning here also releases the lock.
                if (TrackingProfile == null || trackRecord == null)
                    return;

                if (OnTrackReceived != null)
                {
                    OnTrackReceived.Invoke(trackRecord);
                }
            }
        }

        private void HandleWorkflowInstanceRecord(WorkflowInstanceRecord record)
        {
            // no info inside
            if (record.WorkflowDefinitionIdentity == null || record.WorkflowDefinitionIdentity.Name == null)
                return;

            switch (record.State)
            {
                case WorkflowInstanceStates.Started:
                case WorkflowInstanceStates.Unsuspended:
                {
                    // The stack holds the full identity name, while the file name setter keeps it
                    // without directory or extension.
                    WorkflowFilePaths.Push(record.WorkflowDefinitionIdentity.Name);
                    _executionInformationProvider.FileName = record.WorkflowDefinitionIdentity.Name;

                    break;
                }

                case WorkflowInstanceStates.Aborted:
                case WorkflowInstanceStates.Canceled:
                case WorkflowInstanceStates.Completed:
                case WorkflowInstanceStates.Suspended:
                case WorkflowInstanceStates.Terminated:
                {
                    // After the pop, the enclosing workflow is current again and Peek reads it for
                    // the file name.
                    StackMethods.TryPop(WorkflowFilePaths);
                    _executionInformationProvider.FileName = WorkflowFilePaths.Peek();

                    break;
                }

                case WorkflowInstanceStates.UnhandledException:
                {
                    // The stack is not popped here, so the faulting workflow stays current until a
                    // closing state arrives.
                    _executionInformationProvider.FileName = WorkflowFilePaths.Peek();

                    var unhandled = record as WorkflowInstanceUnhandledExceptionRecord;

                    // faulting on root scenario (otherwise activity fields should be treated)
                    if (unhandled != null && FaultedActivityId == null)
                    {
                        // FaultSource is the activity that raised the exception. Because of the
                        // null check on FaultedActivityId, the first fault recorded is the one
                        // kept.
                        FaultedActivityId = unhandled.FaultSource.Id;
                        FaultedWorkflow = unhandled.WorkflowDefinitionIdentity.Name;
                    }

                    break;
                }
                default: break;
            }
        }

        private TrackRecord HandleActivityStateRecord(ActivityStateRecord record)
        {
            var patternsToMatch = RegexMethods.GetPatternsToMatch(ExcludedData);

            // Excluded records keep these empty dictionaries, so their TrackRecord gets no locals.
            Dictionary<string, object> variables = new Dictionary<string, object>();
            Dictionary<string, object> arguments = new Dictionary<string, object>();

            if (!IsExcluded(record, patternsToMatch))
            {
                // Copies let excluded arguments be removed without touching the record's own
                // collections. Variables are not filtered here, since a profile built by
                // SetTrackingProfile already leaves out excluded variable names.
                arguments = new Dictionary<string, Object>(record.Arguments);
                variables = new Dictionary<string, Object>(record.Variables);

                if (record.Arguments != null && record.Arguments.Keys.Count > 0)
                {
                    // remove excluded data
                    var excludedArguments = RegexMethods.GetMatchedCollection(record.Arguments.Keys, patternsToMatch, true);
                    foreach(var argument in excludedArguments)
                        arguments.Remove(argument);
                }
            }

            if (LogTrackingEvents)
            {
                // ActivityInfo is set only around this single write and cleared right after, so it
                // is present only while this message is logged.
                ActivityInfoProvider.ActivityInfo = new ActivityInfo(record, variables, arguments);
                RobotRunner.Instance.ExecutionTracing.WriteObject(ActivityInfoProvider.ActivityInfo.ToString());
                ActivityInfoProvider.ActivityInfo = null;
            }
            
            var trackRecord = new TrackRecord(record, WorkflowFilePaths.Peek());
            trackRecord.AddLocals(variables);
            trackRecord.AddLocals(arguments);

            return trackRecord;
        }

        private TrackRecord HandleCustomTrackingRecord(CustomTrackingRecord record)
        {
            return new TrackRecord(record, WorkflowFilePaths.Peek());
        }

        private TrackRecord HandleFaultPropagationRecord(FaultPropagationRecord record)
        {
            return new TrackRecord(record, WorkflowFilePaths.Peek());
        }

        private bool IsExcluded(ActivityStateRecord record, IEnumerable<string> excludedPatterns)
        {
            // exclude certain activities from being logged (for now ActivityStateRecord)
            if (RegexMethods.MatchesAny(record.Activity.Name, excludedPatterns, true) ||
                    RegexMethods.MatchesAny(record.Activity.TypeName, excludedPatterns, true))
            {
                // Executing pushes, and any other state (Closed, Canceled, Faulted) pops without
                // comparing ids, relying on nesting order. Example: an excluded Sequence starts
                // (count 1), its child Assign starts and is excluded by the count, the Sequence
                // closes (count 0), and the next activity is logged again.
                if (record.State == ActivityStates.Executing)
                    _excludedTrackingContext.Push(record.Activity.InstanceId);
                else
                    // remove
                    _excludedTrackingContext.Pop();

                return true;
            }

            // children of an excluded activity are excluded too
            return _excludedTrackingContext.Count > 0;
        }
    }
}
