/*
 * Holds a snapshot of one workflow activity: its type name, display name and tracking state, plus
 * optional variables and arguments with values turned into strings. The two record-based
 * constructors copy from an ActivityStateRecord, while the three-string constructor leaves
 * Variables and Arguments null. Only the constructor that takes dictionaries fills them.
 * GetObjectData writes the three strings every time and writes each collection only when it is
 * non-null, so empty input dictionaries produce no entry at all.
 */
using System.Activities.Tracking;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UiPath.Executor
{
    public class ActivityInfo : ISerializable
    {
        public string Activity { get; private set; }

        public string DisplayName { get; private set; }

        public string State { get; private set; }

        /// <summary>
        /// Null unless a non-empty dictionary reached the third constructor; values are text, not
        /// the original objects.
        /// </summary>
        public Dictionary<string, string> Variables { get; private set; }

        public Dictionary<string, string> Arguments { get; private set; }

        public ActivityInfo(string activity, string displayName, string state)
        {
            Activity = activity;
            DisplayName = displayName;
            State = state;
        }

        public ActivityInfo(ActivityStateRecord record)
        {
            Activity = record.Activity.TypeName;
            DisplayName = record.Activity.Name;
            State = record.State;
        }

        public ActivityInfo(ActivityStateRecord record, IDictionary<string, object> variables, IDictionary<string, object> arguments)
        {
            Activity = record.Activity.TypeName;
            DisplayName = record.Activity.Name;
            State = record.State;

            SetVariables(variables);
            SetArguments(arguments);
        }

        void SetVariables(IDictionary<string, object> variables)
        {
            // Null or empty input leaves the property null rather than an empty dictionary, and
            // GetObjectData relies on that null to omit the entry.
            if (variables == null || variables.Count == 0)
            {
                return;
            }

            Variables = new Dictionary<string, string>();
            foreach (var variable in variables)
            {
                // A null value becomes an empty string, so {x: null, y: 5} is stored as {x: "", y:
                // "5"}.
                string value = variable.Value == null ? string.Empty : variable.Value.ToString();
                Variables.Add(variable.Key, value);
            }
        }

        void SetArguments(IDictionary<string, object> arguments)
        {
            if (arguments == null || arguments.Count == 0)
            {
                return;
            }

            Arguments = new Dictionary<string, string>();
            foreach (var variable in arguments)
            {
                string value = variable.Value == null ? string.Empty : variable.Value.ToString();
                Arguments.Add(variable.Key, value);
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("DisplayName", DisplayName);
            info.AddValue("State", State);
            info.AddValue("Activity", Activity);

            // Readers of the serialized data must treat a missing Arguments or Variables entry as
            // no data captured.
            if (Arguments != null)
            {
                info.AddValue("Arguments", Arguments);
            }

            if (Variables != null)
            {
                info.AddValue("Variables", Variables);
            }
        }

        public override string ToString()
        {
            // Produces text such as "Click Executing"; the activity type name is not included.
            return DisplayName + " " + State;
        }
    }
}
