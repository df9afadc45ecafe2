/*
 * Runs a small workflow with a WorkflowTracking extension on WorkflowApplication and checks the
 * TrackRecords it raises. Excluded activities and arguments lose their data, and records carry the
 * running workflow's file while the file stack is restored afterwards. The faulting activity and
 * workflow are remembered.
 */
using System;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UiPath.Executor;
using UiPath.Executor.Logging;
using UiPath.Models;
using Xunit;

namespace Executor.Tests
{
    public class WorkflowTrackingTests
    {
        class Fail : CodeActivity
        {
            public InArgument<string> Reason { get; set; }
            public InArgument<string> Token { get; set; }

            protected override void Execute(CodeActivityContext context)
            {
                // Throws on every run, so the workflow faults here; with no OnUnhandledException
                // handler set, the host terminates and still raises Completed, which the test
                // waits on.
                throw new InvalidOperationException(context.ToString());
            }
        }

        [Fact]
        public void LeavesExcludedDataOutFollowsTheWorkflowFileAndRemembersTheFault()
        {
            var tracking = new WorkflowTracking(new ExecutionInformationProvider());
            // Fail's record drops Token but keeps Reason, so "token" matches the argument name
            // regardless of case, while "Secret*" matches SecretBlock by its prefix.
            tracking.ExcludedData.UnionWith(new[] { "Secret*", "token" });
            tracking.WorkflowFilePaths.Push("Outer.xaml");
            var records = new List<TrackRecord>();
            tracking.OnTrackReceived += records.Add;

            var root = new Sequence
            {
                DisplayName = "Root",
                Activities =
                {
                    new Sequence
                    {
                        DisplayName = "SecretBlock",
                        Variables = { new Variable<string> { Name = "hidden" } },
                        Activities = { new WriteLine { DisplayName = "Inside", Text = "inside" } }
                    },
                    new Fail { DisplayName = "Fail", Reason = "why", Token = "abc" }
                }
            };
            tracking.SetProfile(root, true);
            var application = new WorkflowApplication(root, new Dictionary<string, object>(), new WorkflowIdentity { Name = "Test.xaml" });
            application.Extensions.Add(tracking);
            var completed = new ManualResetEventSlim();
            application.Completed = args => completed.Set();
            application.Run();
            Assert.True(completed.Wait(TimeSpan.FromSeconds(20)));

            // An excluded activity's children are excluded too; excluded arguments are removed.
            Assert.Contains(records, r => r.ActivityName == "Inside");
            // SecretBlock's hidden variable is left out, and so is everything that Inside inherits
            // from it.
            Assert.All(records.Where(r => r.ActivityName == "SecretBlock" || r.ActivityName == "Inside"), r => Assert.Empty(r.Locals));
            Assert.Equal(new[] { "Reason" }, records.First(r => r.ActivityName == "Fail").Locals.Keys);

            // Records name the running workflow's file, which ends popped off the stack again.
            Assert.All(records, r => Assert.Equal("Test.xaml", r.WorkflowFile));
            Assert.Equal("Outer.xaml", tracking.WorkflowFilePaths.Single());

            // Ids come from the host's numbering, so Fail, the root's second child, is 1.2.
            Assert.Equal(root.Activities[1].Id, tracking.FaultedActivityId);
            Assert.Equal("Test.xaml", tracking.FaultedWorkflow);
        }
    }
}
