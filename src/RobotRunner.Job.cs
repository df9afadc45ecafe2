using System;
using System.Windows;
using UiPath.Models;

namespace UiPath.Executor
{
    partial class RobotRunner
    {
        /// <summary>
        /// Runs the job that the host handed over in Available. Activities are logged when the job
        /// asks for verbose logging.
        /// </summary>
        void OnInvokeJob(JobModel job)
        {
            ConfigureLogging(job.LogLevel);
            InitWorkflowApplication(job, job.LogLevel == LogLevel.Verbose);

            // The workflow holds the soft-stop flag and the stop token as extensions.
            _wfApplication.Extensions.Add(_softStopRequired);
            _wfApplication.Extensions.Add(_ctsStop);

            _startTime = DateTime.Now;
            _keepAlive.Start();
            _wfRunning = true;
            _wfApplication.Run();
        }

        /// <summary>
        /// Closing the main window becomes a hard stop.
        /// </summary>
        internal void AttachMainWindow(Window window)
        {
            window.Closing += MainWindow_Closing;
        }
    }
}
