/*
 * Runs a workflow job inside the WPF application's dispatcher. Before the run starts, it applies
 * any display resolution that the session settings ask for and starts screen capture unless the
 * job disables it. The base workflow then runs at background priority, and a hidden window is
 * shown afterwards. Closing that window cancels the job. Finishing the job disposes the capture.
 * When persistence is requested, an instance store keyed on the job id is attached, and a
 * bookmarks extension is added whose serialized triggers become the resume triggers.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.DurableInstancing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using UiPath.Executor.Persistence;
using UiPath.Executor.Tracking;
using UiPath.Models;
using UiPath.Shared;
using UiPath.Executor.Core.Properties;
#pragma warning disable CS1591

namespace UiPath.Executor
{
    public class NetFrameworkRobotRunner : RobotRunner
    {
        public override IDebuggerPlugin CreateDebugger()
        {
            return new DebuggerPlugin(this);
        }

        protected override void CloseApplication(ExecutorExitCode exitCode)
        {
            try
            {
                // Shutdown has to run on the UI thread, so it is marshalled through the
                // dispatcher, and the enum value becomes the process exit code. A failure is only
                // traced, never rethrown.
                Dispatcher.Invoke(() => Application.Current.Shutdown((int)exitCode));
            }
            catch (Exception e)
            {
                e.Trace();
            }
        }

        protected override async Task RunWorkflow()
        {
            SetResolution();
            StartScreenCapture();
            // InvokeAsync with an async lambda yields an operation wrapping a Task. The first
            // await gets that inner Task and the second waits for it, so this method finishes only
            // after the base run and ShowWindow are done.
            await await Dispatcher.InvokeAsync(async () =>
            {
                await base.RunWorkflow();
                ShowWindow();
            }, DispatcherPriority.Background);
        }

        public void ShowWindow()
        {
            //This code is meant to display the process in the taskbar & "Alt+Tab" list
            if (Job.IsChildWorkflow || !Job.Project.RuntimeOptions.RequiresUserInteraction)
                return;

            // Zero size, transparency, no border and the minimized state keep anything from being
            // visible. The title falls back to the resource string when ProjectName is null.
            Window window = new Window
            {
                WindowState = WindowState.Minimized,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = true,
                Width = 0,
                Height = 0,
                Title = Job.ProjectName ?? Resources.Executor_WindowTitle
            };

            window.Closing += (s, e) =>
            {
                // The window is kept open, and the close request is turned into a job
                // cancellation.
                e.Cancel = true;
                Cancel();
            };

            Application.Current.MainWindow = window;
            window.Show();
        }

        protected override Task NotifyJobCompleted(ActivityInstanceState state, IDictionary<string, object> output = null, Exception exception = null, Guid instanceId = default(Guid))
        {
            // Null-conditional because StartScreenCapture never creates the capture when the job
            // disables it.
            _screenCapture?.Dispose();
            return base.NotifyJobCompleted(state, output, exception, instanceId);
        }

        private void StartScreenCapture()
        {
            if (Job.ScreenCaptureDisabled)
            {
                return;
            }

            _screenCapture = new ScreenCapture(Job.ScreenCaptureParameters);
        }

        private void SetResolution()
        {
            if (Job.IsChildWorkflow)
            {
                return;
            }
            var sessionSettings = Job.Settings.SessionSettings;

            int width = sessionSettings.ResolutionWidth;
            int height = sessionSettings.ResolutionHeight;
            int depth = sessionSettings.ResolutionDepth;
            // All three at zero means no change was requested. Otherwise each positive value is
            // applied on its own: width 1920 with height 0 and depth 0 sets only DM_PELSWIDTH, so
            // height and depth stay as they are.
            if (width == 0 && height == 0 && depth == 0)
            {
                return;
            }

            Trace.TraceInformation(String.Format("SetResolution: Setting screen resolution to ({0}/{1}/{2})", width, height, depth));

            var devMode = new DEVMODE();
            // dmSize must hold the structure's size so the display call reads the right layout.
            devMode.dmSize = (ushort)Marshal.SizeOf(devMode);

            if (width > 0)
            {
                devMode.dmPelsWidth = (uint) width;
                devMode.dmFields |= Constants.DM_PELSWIDTH;
            }
            if (height > 0)
            {
                devMode.dmPelsHeight = (uint) height;
                devMode.dmFields |= Constants.DM_PELSHEIGHT;
            }
            if (depth > 0)
            {
                devMode.dmBitsPerPel = (uint) depth;
                devMode.dmFields |= Constants.DM_BITSPERPEL;
            }

            int res = Win32DisplaySettingsWrapper.ChangeDisplaySettings(ref devMode, 0);
            // A non-zero result is only traced, and the job runs on at the current resolution.
            if (res != 0)
            {
                Trace.TraceError(String.Format("SetResolution: Error updating screen resolution: {0}", res));
            }
        }

        protected override void RequestPersistence()
        {
            // The same bookmarks object is registered as a workflow extension and later read by
            // ResumeTriggers.
            _persistenceBookmarks = new PersistenceBookmarks();
            _wfApplication.InstanceStore = new RobotInstanceStore(Job.Id, Service);
            _wfApplication.Extensions.Add(_persistenceBookmarks);
        }
        
        /// <summary>
        /// Stays null until RequestPersistence has been called.
        /// </summary>
        protected override IReadOnlyCollection<string> ResumeTriggers => _persistenceBookmarks?.GetSerializedTriggers();

        /// <summary>
        /// Runs the base workflow directly, without the resolution, capture, dispatcher and window
        /// steps of the override.
        /// </summary>
        protected Task RunWorkflowBase()
        {
            return base.RunWorkflow();
        }

        /// <summary>
        /// Reads Application.Current on each access, so a running WPF Application is required.
        /// </summary>
        private static Dispatcher Dispatcher => Application.Current.Dispatcher;

        private ScreenCapture _screenCapture;
        private PersistenceBookmarks _persistenceBookmarks;
    }
}
