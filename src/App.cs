using System;
using System.Windows;
using UiPath.Shared;

namespace UiPath.Executor
{
    /// <summary>
    /// The executor's start: Executor.exe executorId isProcess heartbeatTimeout. It registers
    /// with the host and runs until the job's end shuts it down with the exit code.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var window = new Window { Title = "Executor", WindowState = WindowState.Minimized };
            RobotRunner.Instance.AttachMainWindow(window);

            if (!ExecutorManager.Instance.Initialize(Guid.Parse(args[0]), bool.Parse(args[1]), int.Parse(args[2])))
                return (int)ExecutionExitCode.SystemError;

            return app.Run(window);
        }
    }
}
