/*
 * Keeps process-wide executor settings (id, whether it runs as a process, heartbeat timeout)
 * behind a lazily created singleton and performs startup. Initialize stores the settings, forces
 * the invariant culture, hooks assembly resolution, preloads the core activities assembly from the
 * executable's folder, and then hands off to RobotRunner to register with the host. RobotRunner
 * reads Id during registration, so Initialize has to finish storing it first.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UiPath.Executor.Properties;
using UiPath.Project;

namespace UiPath.Executor
{
    public class ExecutorManager
    {
        static ExecutorManager _instance;

        public Guid Id { get; private set; }

        public bool IsProcess { get; private set; }

        public int HeartbeatTimeout { get; private set; }

        public string Role
        {
            get
            {
                // Chooses between two resource strings; IsProcess is only set by Initialize, so
                // before that call this returns the executor role.
                return IsProcess ? Resources.ProcessRole : Resources.ExecutorRole;
            }
        }
        
        public static ExecutorManager Instance
        {
            get
            {
                // Created on first access; the private constructor keeps this accessor as the only
                // way to get an instance.
                if(_instance == null)
                    _instance = new ExecutorManager();
                return _instance;
            }
        }

        ExecutorManager()
        {}

        /// <summary>
        /// Returns false when any setup step throws, after tracing the error, and otherwise returns
        /// the result of RobotRunner.RegisterExecutor.
        /// </summary>
        public bool Initialize(Guid id, bool isProcess, int heartbeatTimeout)
        {
            try
            {
                Id = id;
                IsProcess = isProcess;
                HeartbeatTimeout = heartbeatTimeout;
                SetDefaultCulture();
                // Subscribed before the preload so that dependencies the default probing cannot
                // find are routed to ActivityPackageManager.ResolveAssembly.
                AppDomain.CurrentDomain.AssemblyResolve += ActivityPackageManager.ResolveAssembly;
                Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "UiPath.Core.Activities.dll"));
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return false;
            }

            return RobotRunner.Instance.RegisterExecutor();
        }

        private void SetDefaultCulture()
        {
            // Sets both the current thread and the defaults for new threads, so number and date
            // formatting stays culture-independent on thread-pool threads as well.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        }
    }
}
