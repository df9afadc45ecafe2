using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace UiPath.Models.Logging
{
    /// <summary>
    /// Gives fields that are added to every log entry.
    /// </summary>
    public interface IExtraInformationProvider
    {
        IDictionary<string, object> GetExtraInformation();
    }

    public static class LogProcessor
    {
        /// <summary>
        /// Their fields are added to every entry that a JsonFormatterTraceListener writes.
        /// </summary>
        public static List<IExtraInformationProvider> ExtraInformationProviders { get; } = new List<IExtraInformationProvider>();
    }

    /// <summary>
    /// Turns each log entry into one JSON line: message, level, time, source, and the fields of
    /// every extra-information provider.
    /// </summary>
    public class JsonFormatterTraceListener : TraceListener
    {
        public void SetTraceFilter(LogLevel level)
        {
            Filter = new EventTypeFilter((SourceLevels)level);
        }

        public void WriteLineWithSource(string message, string source)
        {
            TraceData(new TraceEventCache(), source, TraceEventType.Information, 0, message);
        }

        public override void Write(string message)
        {
            WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            TraceData(new TraceEventCache(), string.Empty, TraceEventType.Information, 0, message);
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null))
                ProcessLogMessage(eventCache, source, eventType, data);
        }

        /// <summary>
        /// Returns the entry as one JSON line.
        /// </summary>
        protected virtual string ProcessLogMessage(TraceEventCache cache, string source, TraceEventType eventType, object data)
        {
            var entry = new Dictionary<string, object>
            {
                ["message"] = data?.ToString(),
                ["level"] = eventType.ToString(),
                ["timeStamp"] = DateTime.Now,
                ["source"] = source
            };

            foreach (var provider in LogProcessor.ExtraInformationProviders)
            {
                foreach (var field in provider.GetExtraInformation())
                    entry[field.Key] = field.Value;
            }

            return JsonConvert.SerializeObject(entry);
        }
    }
}
