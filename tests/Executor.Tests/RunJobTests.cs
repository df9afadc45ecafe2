/*
 * Runs one job end to end in this process. It writes a workflow and a project.json that excludes
 * pass* to a temporary folder, opens an ExecutorService on a net.tcp address with a pause rule,
 * and starts the executor through ExecutorManager. It then steers the run through a pause, a soft
 * stop, a resume and a hard stop while checking the track records and log messages that the
 * service receives. A semaphore released by the pause rule, polling of captured trace lines and
 * short sleeps keep these steps in order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Host;
using Newtonsoft.Json.Linq;
using UiPath.Executor;
using UiPath.Models;
using Xunit;

namespace Executor.Tests
{
    public class RunJobTests
    {
        const string Workflow = @"<Sequence xmlns=""http://schemas.microsoft.com/netfx/2009/xaml/activities"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" DisplayName=""Main"">
  <Sequence DisplayName=""Body"">
    <Sequence.Variables>
      <Variable x:TypeArguments=""x:String"" Name=""greeting"" />
      <Variable x:TypeArguments=""x:String"" Name=""password"" />
    </Sequence.Variables>
    <WriteLine DisplayName=""First"" Text=""one"" />
    <WriteLine DisplayName=""Second"" Text=""two"" />
  </Sequence>
</Sequence>";

        /// <summary>
        /// The executor runs one job per process, so registering, tracking, logging, pausing and
        /// both stops are one run.
        /// </summary>
        [Fact]
        public void RunsPausesAndStopsTheJobThatTheHostHandsOver()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var workflowFile = Path.Combine(folder, "Main.xaml");
            File.WriteAllText(workflowFile, Workflow);
            File.WriteAllText(Path.Combine(folder, "project.json"), @"{ ""name"": ""RunJob"", ""excludedData"": [ ""pass*"" ] }");
            var job = new JobModel { Id = Guid.NewGuid(), ProjectName = "RunJob", Debug = true, LogLevel = LogLevel.Information, WorkflowFile = new WorkflowFileInfo { FullPath = workflowFile } };

            var service = new ExecutorService(job);
            var paused = new SemaphoreSlim(0);
            // Called with each track record as JSON; it pauses only on the activity named First,
            // and it releases the semaphore before returning so the test can go on while the run
            // waits.
            service.PauseWhen = record =>
            {
                var pause = JObject.Parse(record).Value<string>("ActivityName") == "First";
                if (pause)
                    paused.Release();
                return pause;
            };
            // Left open: the executor keeps its channel for the rest of the process.
            service.Open("net.tcp://localhost:8745/Executor");
            Trace.Listeners.Add(new CaptureListener());
            var console = Console.Out;
            try
            {
                Assert.True(ExecutorManager.Instance.Initialize(Guid.NewGuid(), true, 30));

                // Paused on First's Executing record: nothing more comes until the host resumes.
                Assert.True(paused.Wait(TimeSpan.FromSeconds(20)));
                // An unchanged count after half a second shows that the pause holds back further
                // records.
                var received = service.TrackRecords.Count;
                Thread.Sleep(500);
                Assert.Equal(received, service.TrackRecords.Count);
                Assert.DoesNotContain(service.LogMessages, message => message.Contains("\"one\""));

                // A soft stop leaves the workflow running.
                service.Executor.OnStopInstance(false);
                Assert.True(CaptureListener.WaitFor(() => CaptureListener.LineWith("RobotRunner.OnStopInstance") != null));
                Thread.Sleep(200);
                service.Executor.OnResumeJob();
                Assert.True(paused.Wait(TimeSpan.FromSeconds(20)));
                var one = service.LogMessages.Select(JObject.Parse).Single(entry => entry.Value<string>("message") == "one");
                Assert.Equal("ConsoleOutput", one.Value<string>("source"));

                // A hard stop cancels what is left once the workflow goes on.
                service.Executor.OnStopInstance(true);
                // Equal to 2 counts the soft stop's line and this one.
                Assert.True(CaptureListener.WaitFor(() => CaptureListener.Lines.Count(line => line == "RobotRunner.OnStopInstance") == 2));
                Thread.Sleep(200);
                service.Executor.OnResumeJob();
                Assert.True(CaptureListener.WaitFor(() => CaptureListener.LineWith("RobotRunner.WFApplication_Completed") != null));
                // Second never writes its text, as the hard stop ends the run before Second
                // starts.
                Assert.DoesNotContain(service.LogMessages, message => message.Contains("\"two\""));
            }
            finally
            {
                // Restored whatever happens, because the run sends console output into the job's
                // log, as the ConsoleOutput source of "one" shows.
                Console.SetOut(console);
            }

            var records = service.TrackRecords.Select(JObject.Parse).ToList();
            // First appears twice: once for the record paused on before the soft stop and once for
            // the record after resuming; the Text in the Locals checked below is First's argument
            // and is set aside there.
            Assert.Equal(new[] { "Main", "Body", "First", "First" }, records.Select(r => r.Value<string>("ActivityName")));
            Assert.All(records, r => Assert.Equal(workflowFile, r.Value<string>("WorkflowFile")));
            // The root's variables are not tracked; Body's are, but for the excluded password.
            Assert.All(records.Skip(1), r => Assert.Equal(new[] { "greeting" }, ((JObject)r["Locals"]).Properties().Select(p => p.Name).Except(new[] { "Text" })));
        }
    }
}
