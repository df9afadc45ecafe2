/*
 * Sets job data on the RobotRunner singleton, writes two messages through ExecutionTraceListener,
 * one with a current activity and one without, and parses the JSON lines found in
 * CaptureListener.Lines to check the fields that each entry carries.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UiPath.Executor;
using UiPath.Executor.Logging;
using Xunit;

namespace Executor.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void WritesEachEntryAsOneJsonLineWithTheExecutionFields()
        {
            var listener = new ExecutionTraceListener();
            var runner = RobotRunner.Instance;
            var jobId = Guid.NewGuid();
            runner.ExecutionSpecificData.ProcessName = "Billing";
            runner.ExecutionSpecificData.FileName = Path.Combine("flows", "Invoice.xaml");
            runner.ExecutionSpecificData.JobId = jobId;

            runner.WorkflowTracking.ActivityInfoProvider.ActivityInfo = new ActivityInfo("WriteLine", "Greet", "Executing");
            listener.TraceInformation("with activity");
            runner.WorkflowTracking.ActivityInfoProvider.ActivityInfo = null;
            listener.TraceInformation("without activity");

            var entry = Entry("with activity");
            Assert.Equal("Billing", entry.Value<string>("processName"));
            Assert.Equal("Invoice", entry.Value<string>("fileName"));
            Assert.Equal(jobId.ToString(), entry.Value<string>("jobId"));
            Assert.Equal("Greet", entry["activityInfo"].Value<string>("DisplayName"));
            Assert.Null(Entry("without activity")["activityInfo"]);
        }

        static JObject Entry(string message)
        {
            // Captured lines are never cleared, so if the same message is captured more than once,
            // or not at all, Single throws.
            return CaptureListener.Lines.Where(line => line.StartsWith("{")).Select(JObject.Parse).Single(entry => entry.Value<string>("message") == message);
        }
    }
}
