/*
 * Holds execution metadata in dictionaries that the logging pipeline reads as extra fields, and
 * forwards formatted log messages to a trace source, a channel and console subscribers.
 * ExecutionInformationProvider keeps its values under fixed keys, gives defaults for missing ones
 * and hands out its dictionary on request; PublicInformationProvider exposes a plain dictionary
 * the same way. ExecutionTraceListener registers three providers from RobotRunner.Instance when
 * constructed. Each message it then formats goes to the "Execution" trace source and, when a
 * channel exists, to that channel with the executor id. ConsoleStreamWriter turns WriteLine calls
 * into WriteMessage events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UiPath.Models.Logging;
using UiPath.Executor;

namespace UiPath.Executor.Logging
{
    class ExecutionInformationProvider : IExtraInformationProvider
    {
        /// <summary>
        /// Backing store for every property, keyed by fixed strings. GetExtraInformation returns
        /// this same instance, so each setter changes what later log entries carry.
        /// </summary>
        Dictionary<string, object> _executionData = new Dictionary<string, object>();

        public int ExecutionTimeSeconds
        {
            get
            {
                // The setter stores an int, which is read back through ToString and int.Parse; -1
                // means "not set" to TotalExecutionTime.
                if (_executionData.ContainsKey("totalExecutionTimeInSeconds"))
                    return int.Parse(_executionData["totalExecutionTimeInSeconds"].ToString());
                else return -1;
            }
            set
            {
                _executionData["totalExecutionTimeInSeconds"] = value;
            }
        }
        public string ProcessName
        {
            get
            {
                if (_executionData.ContainsKey("processName"))
                    return _executionData["processName"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                _executionData["processName"] = value;
            }
        }
        public string ProcessVersion
        {
            get
            {
                if (_executionData.ContainsKey("processVersion"))
                    return _executionData["processVersion"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                _executionData["processVersion"] = value;
            }
        }
        public string FileName
        {
            get
            {
                if (_executionData.ContainsKey("fileName"))
                    return _executionData["fileName"].ToString();
                else return string.Empty;
            }
            set
            {
                // Only the bare name is kept, so "C:\Flows\Main.xaml" is stored as "Main", and the
                // getter returns that rather than the full path.
                _executionData["fileName"] = Path.GetFileNameWithoutExtension(value);
            }
        }

        public Guid JobId
        {
            get
            {
                // The value is stored as a Guid and parsed back from its string form; Guid.Empty
                // stands for no job id set.
                if (_executionData.ContainsKey("jobId"))
                    return Guid.Parse(_executionData["jobId"].ToString());
                else return Guid.Empty;
            }
            set
            {
                _executionData["jobId"] = value;
            }
        }

		public string WindowsIdentity
		{
			// There is no key check because the constructor always stores this entry.
			get { return _executionData["windowsIdentity"].ToString(); }
		}

		public string RobotName
        {
            get
            {
                if (_executionData.ContainsKey("robotName"))
                    return _executionData["robotName"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                _executionData["robotName"] = value;

            }
        }

        public TimeSpan TotalExecutionTime
        {
            get
            {
                // Example: 90 stored seconds gives 00:01:30, while a missing value (-1) and a
                // stored 0 both give TimeSpan.Zero.
                if (ExecutionTimeSeconds == -1)
                    return TimeSpan.Zero;

                return TimeSpan.FromSeconds(ExecutionTimeSeconds);
            }
        }

        public ExecutionInformationProvider()
        {
            _executionData["windowsIdentity"] = (Environment.UserDomainName ?? Environment.MachineName) + @"\" + Environment.UserName;
			_executionData["machineName"] = Environment.MachineName;
        }

        public IDictionary<string, object> GetExtraInformation()
        {
            // The extra "totalExecutionTime" entry is written only for a nonzero time, and once
            // written it stays in the dictionary.
            if(TotalExecutionTime != TimeSpan.Zero)
                _executionData["totalExecutionTime"] = TotalExecutionTime;

            return _executionData;
        }

	}

    class PublicInformationProvider : IExtraInformationProvider
    {
        public Dictionary<string, object> LogDataDictionary { get; private set; } = new Dictionary<string, object>();
        public IDictionary<string, object> GetExtraInformation()
        {
            return LogDataDictionary;
        }
	}

	/// <summary>
	/// TraceListener which handles UiPath logging entries to a redirected output of execution target
	/// </summary>
	public class ExecutionTraceListener : JsonFormatterTraceListener
	{
		TraceSource _executionTraceSource = new TraceSource("Execution");

		public ExecutionTraceListener()
		{
			// Reads RobotRunner.Instance, so the runner and its WorkflowTracking must exist before
			// this listener is created. Each construction adds the three providers again.
			LogProcessor.ExtraInformationProviders.Add(RobotRunner.Instance.ExecutionSpecificData);
			LogProcessor.ExtraInformationProviders.Add(RobotRunner.Instance.WorkflowSpecifiedData);
            LogProcessor.ExtraInformationProviders.Add(RobotRunner.Instance.WorkflowTracking.ActivityInfoProvider);
		}

		public void TraceError(string message)
		{
			// Each helper builds a fresh TraceEventCache, uses an empty source name and event id
			// 5, and ends up in ProcessLogMessage below.
			TraceData(new TraceEventCache(), "", TraceEventType.Error, 5, message);
		}

		public void TraceInformation(object data)
        {
            TraceData(new TraceEventCache(), "", TraceEventType.Information, 5, data);
		}

        public void WriteObject(object data)
        {
            // Sends data.ToString() at Verbose level, so a null argument throws here.
            TraceData(new TraceEventCache(), "", TraceEventType.Verbose, 5, data.ToString());
        }

        protected override string ProcessLogMessage(TraceEventCache cache, string source, TraceEventType eventType, object data)
        {
            string message = base.ProcessLogMessage(cache, source, eventType, data);

            // An empty formatted message is not forwarded to the trace source or the channel.
            if(string.IsNullOrEmpty(message))
                return string.Empty;

			// main process will redirect the console output
            _executionTraceSource.TraceEvent(eventType, 0, message);

            // this will be serialized and sent to Studio for debugging purposes
            if(RobotRunner.Instance.Channel != null)
				RobotRunner.Instance.Channel.OnLogMessage(ExecutorManager.Instance.Id, message);

            return message;
        }
	}

	/// <summary>
	/// Forwards Console.Out calls to redirected output stream (logMessage event listener)
	/// </summary>
	internal class ConsoleStreamWriter : TextWriter
	{
        public override Encoding Encoding
        {
            get
            {
                return Encoding.UTF8;
            }
        }

        public event Action<string> WriteMessage;

        public override void WriteLine(string value)
		{
            // An empty or null line becomes a newline so subscribers still get the line break.
            // WriteMessage is invoked without a null check, so a handler must be attached before
            // the first WriteLine.
            if (string.IsNullOrEmpty(value))
                value = Environment.NewLine;

            WriteMessage(value);
		}
    }
}
