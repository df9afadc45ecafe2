using System;
using System.Activities.Tracking;
using System.Collections.Generic;

namespace UiPath.Models
{
    /// <summary>
    /// A tracking record as the host receives it, sent as JSON: what kind of record it is, the
    /// activity, its state, the time, the fault and the workflow file it came from.
    /// </summary>
    public class TrackRecord
    {
        public Guid TrackingInstaceId { get; set; }
        public Guid InstanceId { get; set; }
        public string RecordType { get; set; }
        public string WorkflowFile { get; set; }
        public DateTime EventTime { get; set; }
        public string ActivityName { get; set; }
        public string ActivityId { get; set; }
        public string ActivityType { get; set; }
        public string State { get; set; }
        public string Fault { get; set; }

        /// <summary>
        /// The variables and arguments of the activity, by name.
        /// </summary>
        public Dictionary<string, object> Locals { get; private set; } = new Dictionary<string, object>();

        public TrackRecord(TrackingRecord record, string workflowFile)
        {
            InstanceId = record.InstanceId;
            RecordType = record.GetType().Name;
            EventTime = record.EventTime;
            WorkflowFile = workflowFile;

            if (record is ActivityStateRecord stateRecord)
            {
                SetActivity(stateRecord.Activity);
                State = stateRecord.State;
            }
            else if (record is FaultPropagationRecord faultRecord)
            {
                SetActivity(faultRecord.FaultSource);
                Fault = faultRecord.Fault?.Message;
            }
            else if (record is CustomTrackingRecord customRecord)
            {
                SetActivity(customRecord.Activity);
                State = customRecord.Name;
            }
        }

        void SetActivity(ActivityInfo activity)
        {
            ActivityName = activity?.Name;
            ActivityId = activity?.Id;
            ActivityType = activity?.TypeName;
        }

        public void AddLocals(IDictionary<string, object> locals)
        {
            foreach (var local in locals)
                Locals[local.Key] = local.Value;
        }
    }
}
