// Stand-in for the host service: Host.exe workflowFile [inputArguments.json]. It hosts the
// executor contract on the configured address, starts the executor with the job and ends with
// the executor's exit code.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using UiPath.Models;

namespace Host
{
    static class Program
    {
        static int Main(string[] args)
        {
            var job = new JobModel
            {
                Id = Guid.NewGuid(),
                ProjectName = Path.GetFileNameWithoutExtension(args[0]),
                RobotName = Environment.MachineName,
                LogLevel = LogLevel.Information,
                WorkflowFile = new WorkflowFileInfo { FullPath = Path.GetFullPath(args[0]) },
                InputArguments = args.Length > 1 ? File.ReadAllText(args[1]) : null
            };

            using (new ExecutorService(job).Open(ConfigurationManager.AppSettings["ExecutorAddress"]))
            {
                var executorPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ExecutorPath"]);
                var executor = Process.Start(new ProcessStartInfo(executorPath, $"{Guid.NewGuid()} true 30") { UseShellExecute = false });
                executor.WaitForExit();
                Console.WriteLine("executor exited with " + executor.ExitCode);
                return executor.ExitCode;
            }
        }
    }
}
