/*
 * Runs one workflow job inside this process and reports its lifecycle to a host over a WCF duplex
 * channel. RegisterExecutor opens the channel, announces availability, receives a job and starts
 * OnInvokeJob on a background task. InitWorkflowApplication resolves the project, loads the XAML
 * through WorkflowReader, and wires up the completion, abort, unhandled-exception and tracking
 * handlers. Every tracking record is sent to the host, and the host can make the workflow thread
 * block on _resumeRuntimeFromHost until OnResumeJob or completion signals it. The completion,
 * abort and fault paths all go through NotifyJobCompleted and then CloseApplication, which shuts
 * down the WPF application with an exit code.
 */
using System;
using System.Activities;
using System.Activities.Expressions;
using System.Activities.XamlIntegration;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Xaml;
using UiPath.Core;
using UiPath.Core.Workflow;
using UiPath.Executor.Logging;
using UiPath.Executor.Properties;
using UiPath.Models;
using UiPath.Project;
using UiPath.Shared;
using UiPath.Shared.Activities;

namespace UiPath.Executor
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    partial class RobotRunner : IExecutorContractCallback
    {
        #region Private Fields

        static RobotRunner instance;
        private DuplexChannelFactory<IExecutorContract> _channelFactory;
        private WorkflowApplication _wfApplication;
        /// <summary>
        /// Set by a kill stop; from then on tracking records are dropped instead of being sent, so
        /// cancellation never waits on the host.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Auto-reset: each Set releases one waiting tracking callback, and a Set with no waiter
        /// stays signalled so that the next WaitOne returns at once.
        /// </summary>
        private AutoResetEvent _resumeRuntimeFromHost = new AutoResetEvent(false);
        /// <summary>
        /// Serializes TrackReceived sends with the Set in OnResumeJob.
        /// </summary>
        private object _syncObj = new object();
        /// <summary>
        /// Taken from the first project loaded; later InitWorkflowApplication calls keep this name.
        /// </summary>
        private string _projectName;
        private DateTime _startTime;
        /// <summary>
        /// 60 000 ms, which is the keep-alive ping interval.
        /// </summary>
        private const int _wcfAliveTimeout = 60 * 1000;
        /// <summary>
        /// Always holds exactly one flag; a soft stop replaces it with true.
        /// </summary>
        private List<bool> _softStopRequired = new List<bool>() {false};
        private System.Timers.Timer _keepAlive = new System.Timers.Timer(_wcfAliveTimeout);
        /// <summary>
        /// Cancelled by every OnStopInstance call, whether it kills or soft-stops.
        /// </summary>
        private CancellationTokenSource _ctsStop = new CancellationTokenSource();
        private ConsoleStreamWriter _consoleStreamWriter;
        private bool _wfRunning;

        #endregion

        public static RobotRunner Instance
        {
            get
            {
                if (instance == null)
                    instance = new RobotRunner();
                return instance;
            }
        }

        public IExecutorContract Channel { get; private set; }
        public ExecutionTraceListener ExecutionTracing { get; private set; }
        internal ExecutionInformationProvider ExecutionSpecificData { get; private set; } = new ExecutionInformationProvider();
        internal PublicInformationProvider WorkflowSpecifiedData { get; private set; } = new PublicInformationProvider();
        internal WorkflowTracking WorkflowTracking { get; private set; }

        RobotRunner()
        {
            // Subscribed once at construction, so records from every job loaded later reach the
            // host.
            WorkflowTracking = new WorkflowTracking(ExecutionSpecificData);
            WorkflowTracking.OnTrackReceived += WorkflowTracking_OnTrackReceived;
            _keepAlive.Elapsed += KeepAlive_Elapsed;
        }

        private void KeepAlive_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A missing channel skips the ping, and ping failures are ignored so that the timer
            // keeps firing.
            try
            {
                Channel?.IsAlive();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false only when building the channel or calling Available throws; failures while
        /// running the job surface later through OnTaskFaulted.
        /// </summary>
        public bool RegisterExecutor()
        {
            var ret = true;
            try
            {
                CreateDuplexFactory();
                var job = Channel.Available(ExecutorManager.Instance.Id, Process.GetCurrentProcess().Id, Process.GetCurrentProcess().SessionId);
                // A faulted job task is reported as a failed job, and the application then exits
                // with SystemError.
                Task.Factory.StartNew(() => OnInvokeJob(job)).ContinueWith((t) => { if (t.IsFaulted) OnTaskFaulted(t); });
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// First retrieves the endpoint with false and checks it with IsAlive; on any failure it
        /// retrieves the endpoint again with true and builds a new factory, and that second channel
        /// is used without a check.
        /// </summary>
        private void CreateDuplexFactory()
        {
            var serviceEndpoint = ServiceFactory.Instance.RetrieveServiceEndpoint(false, typeof(IExecutorContract), Resources.DefaultExecutorEndpointName, Resources.DefaultServiceName);

            // InstanceContext(this) routes host callbacks to this object; the CallbackBehavior
            // attribute lets them run concurrently and off any synchronization context.
            _channelFactory = new DuplexChannelFactory<IExecutorContract>(new InstanceContext(this), serviceEndpoint.Binding, serviceEndpoint.Address);
            _channelFactory.Endpoint.Name = serviceEndpoint.Name;
            Channel = _channelFactory.CreateChannel(new InstanceContext(this));
            try
            {
                Channel.IsAlive();
            }
            catch
            {
                serviceEndpoint = ServiceFactory.Instance.RetrieveServiceEndpoint(true, typeof(IExecutorContract), Resources.DefaultExecutorEndpointName, Resources.DefaultServiceName);

                _channelFactory = new DuplexChannelFactory<IExecutorContract>(new InstanceContext(this), serviceEndpoint.Binding, serviceEndpoint.Address);
                _channelFactory.Endpoint.Name = serviceEndpoint.Name;
                Channel = _channelFactory.CreateChannel(new InstanceContext(this));
            }
        }

        /// <summary>
        /// Builds and configures the WorkflowApplication for the job and returns the loaded
        /// definition; the current directory is changed before loading so relative paths resolve
        /// against the project.
        /// </summary>
        Activity InitWorkflowApplication(JobModel job, bool logActivities)
        {
            var workflowFile = job.WorkflowFile;

            var project = GetProject(workflowFile);
            if(project == null)
            {
                project = new WorkflowProject(workflowFile.Directory, null);
                project.MainWorkflow = workflowFile.FileName;
            }

            if (_projectName == null)
                _projectName = project.Name;

            Environment.CurrentDirectory = project.ProjectDirectory;

            // A XAML job runs the given file; otherwise the project's MainWorkflow under the
            // project directory is used, e.g. folder dir with MainWorkflow Main.xaml gives
            // dir\Main.xaml.
            string wfPath = workflowFile.IsXaml ? workflowFile.FullPath : Path.Combine(project.ProjectDirectory, project.MainWorkflow);
            // Pushed here and popped by NotifyJobCompleted into the completion message.
            this.WorkflowTracking.WorkflowFilePaths.Push(wfPath);

            this.WorkflowTracking.ExcludedData.UnionWith(project.ExcludedData);
            var reader = new WorkflowReader(job, Channel);
            var wfDefinition = reader.Load(wfPath);
            var inArgs = GetInputArguments(job, wfDefinition);
            _wfApplication = new WorkflowApplication(wfDefinition, inArgs, new WorkflowIdentity { Name = wfPath });
            _wfApplication.OnUnhandledException = WFApplication_UnhandledException;
            _wfApplication.Completed = WFApplication_Completed;
            _wfApplication.Aborted = WFApplication_Aborted;
            // Registers the reader as a workflow extension so that running activities can reach
            // it.
            _wfApplication.Extensions.Add(reader);

            Trace.WriteLine("Loading native library from: " + Setup.NativeLibrariesFolder);

            // Only assigned when debugging or logging is requested; otherwise the previous value
            // stays.
            if (job.Debug || logActivities)
            {
                this.WorkflowTracking.LogTrackingEvents = logActivities;
            }

            this.WorkflowTracking.SetProfile(wfDefinition, job.Debug);
            _wfApplication.Extensions.Add(this.WorkflowTracking);

            ExecutionSpecificData.ProcessName = job.ProjectName;
            ExecutionSpecificData.ProcessVersion = project.ProjectVersion.ToString();
            ExecutionSpecificData.FileName = wfDefinition.DisplayName;
            // A child job reports its parent's id; Guid.Empty means the job has no parent.
            ExecutionSpecificData.JobId = job.ParentId == Guid.Empty ? job.Id : job.ParentId;
            ExecutionSpecificData.RobotName = job.RobotName;
            return wfDefinition;
        }

        Dictionary<string, object> GetInputArguments(JobModel job, Activity workflow)
        {
            return JsonParser.DeserializeArguments(workflow as DynamicActivity, job.InputArguments);
        }

        /// <summary>
        /// XAML and JSON files return the project as found, possibly null; any other file must
        /// belong to a project, whose dependencies are installed and whose version is replaced by
        /// the package version.
        /// </summary>
        WorkflowProject GetProject(WorkflowFileInfo workflowFile)
        {
            var project = ProjectManager.GetProject(workflowFile.Directory);

            if (workflowFile.IsXaml || workflowFile.IsJson)
                return project;

            if (project == null)
                throw new Exception(Resources.InvalidProjectPackage);

            ActivityPackageManager.Instance.InstallProjectDependencies(project.Dependencies);

            project.ProjectVersion = workflowFile.PackageVersion; // always use process version

            return project;
        }

        void WFApplication_Aborted(WorkflowApplicationAbortedEventArgs obj)
        {
            // The abort reason is reported as a Faulted job, and the finally block makes the exit
            // with SystemError happen even if reporting throws.
            try
            {
                NotifyJobCompleted(obj.Reason, null, ActivityInstanceState.Faulted);
            }
            finally
            {
                CloseApplication(ExecutionExitCode.SystemError);
            }
        }

        UnhandledExceptionAction WFApplication_UnhandledException(WorkflowApplicationUnhandledExceptionEventArgs arg)
        {
            // For invoke activities the display name is put in front of the existing source,
            // giving chains like "Invoke A: Inner"; for other activities the source is replaced.
            // Returning Terminate makes the runtime call Completed with the exception as
            // TerminationException.
            if (arg.ExceptionSource.GetType().Name == "InvokeWorkflowFile" || arg.ExceptionSource.GetType().Name == "InvokeWorkflowInteractive")
                arg.UnhandledException.Source = arg.ExceptionSource.DisplayName + ": " + arg.UnhandledException.Source;
            else
                arg.UnhandledException.Source = arg.ExceptionSource.DisplayName;

            Instance.ExecutionTracing.TraceError(arg.UnhandledException.Source + " : " + arg.UnhandledException.Message);
            return UnhandledExceptionAction.Terminate;
        }
        
        void WFApplication_Completed(WorkflowApplicationCompletedEventArgs arg)
        {
            // Fire and forget so as not to wait until NotifyJobCompleted returns (it awaits for a signal from Orchestrator)
            // This allows other queued invocations to start running, otherwise they wait until NotifyJobCompleted returns
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Trace.WriteLine("RobotRunner.WFApplication_Completed");
                    NotifyJobCompleted(arg.TerminationException, arg.Outputs, arg.CompletionState);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("RobotRunner.WFApplication_Completed exception " + ex.ToString());
                }
                finally
                {
                    try { CloseApplication(ExecutionExitCode.Success); }
                    catch { }
                }
            })
            .ContinueWith((t) => { if (t.IsFaulted) OnTaskFaulted(t); });
        }

        /// <summary>
        /// Closes the main window, stops the keep-alive timer, records the duration, releases any
        /// blocked tracking wait and then sends the result. An exception forces the Faulted state,
        /// and send errors are traced rather than thrown, so callers always go on to
        /// CloseApplication.
        /// </summary>
        void NotifyJobCompleted(Exception exception, IDictionary<string, object> outputs = null, ActivityInstanceState state = ActivityInstanceState.Closed)
        {
            Trace.WriteLine("RobotRunner.NotifyJobCompleted");

            try
            {
                if (Application.Current.MainWindow != null)
                    Application.Current.MainWindow.Close();
            }
            catch { }

            _keepAlive.Stop();
            _keepAlive.Enabled = false;

            // A default start time means execution never started, so no duration is recorded; a
            // start at 10:00:00 and an end at 10:01:30.9 give 90 seconds.
            if (_startTime != default(DateTime))
            {
                ExecutionSpecificData.ExecutionTimeSeconds = (int)(DateTime.Now - _startTime).TotalSeconds;
                Instance.ExecutionTracing.TraceInformation(_projectName + " execution ended");
            }

            try
            {
                if(Channel != null)
                {
                    // Signalled before the send so that a workflow thread blocked in
                    // WorkflowTracking_OnTrackReceived is released.
                    _resumeRuntimeFromHost.Set();

                    var activityId = WorkflowTracking?.FaultedActivityId;
                    var workflowFile = WorkflowTracking?.FaultedWorkflow;

                    if(exception != null)
                    {
                        // Ids the exception carries in its Data take precedence over those
                        // captured by tracking.
                        if (exception.Data.Contains("WorkflowFile"))
                            workflowFile = exception.Data["WorkflowFile"].ToString();

                        if (exception.Data.Contains("ActivityId"))
                            activityId = exception.Data["ActivityId"].ToString();
                    }

                    InvokeCompletedArgs args = new InvokeCompletedArgs
                    {
                        State = exception == null ? state : ActivityInstanceState.Faulted,
                        Error = exception,
                        WorkflowFile = WorkflowTracking != null ? StackMethods.TryPop(WorkflowTracking.WorkflowFilePaths) : string.Empty,
                        Output = outputs,
                        Token = ExecutorManager.Instance.Id,
                        ProcessName = _projectName,
                        FaultedActivityId = activityId,
                        FaultedWorkflowFile = workflowFile
                    };

                    Channel.JobCompleted(JsonParser.SerializeObject(args));
                    // Cleared only after JobCompleted returns; if the send throws, the reference
                    // is kept.
                    _wfApplication = null;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("RobotRunner.NotifyJobCompleted error " + ex.ToString());
            }
            Trace.WriteLine("RobotRunner.NotifyJobCompleted End");
        }

        /// <summary>
        /// Disposes the console redirect, then shuts down on the dispatcher thread with the exit
        /// code as the process result; all errors are swallowed.
        /// </summary>
        private void CloseApplication(ExecutionExitCode exitCode)
        {
            try
            {
                if(_consoleStreamWriter != null)
                    _consoleStreamWriter.Dispose();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown((int)exitCode);
                });
            }
            catch
            { }
        }

        // wait for orchestrator to tell us its alright to continue running
        void WorkflowTracking_OnTrackReceived(TrackRecord trackingRecord)
        {
            Trace.WriteLine("RobotRunner.WorkflowTracking_OnTrackReceived Send track received");

            // After a cancel request, records are neither sent nor waited on.
            if(_cancelRequested)
                return;

            trackingRecord.TrackingInstaceId = ExecutorManager.Instance.Id;

            if (Channel != null)
            {
                var synchronous = false;
                // The lock makes OnResumeJob's Set wait for an in-flight send to return; because
                // the event stays signalled until consumed, a resume that arrives before WaitOne
                // still releases this thread.
                lock (_syncObj)
                {
                    synchronous = Channel.TrackReceived(JsonParser.SerializeObject(trackingRecord));
                }

                // The host's reply decides whether the workflow thread blocks here until resumed.
                if (synchronous)
                {
                    Trace.WriteLine("RobotRunner.WorkflowTracking_OnTrackReceived Wait one");
                    _resumeRuntimeFromHost.WaitOne();
                }
            }
        }

        string[] GetImports(Activity workflow)
        {
            var namespaces = TextExpression.GetNamespacesForImplementation(workflow);
            // Workflows with no namespaces give an empty array rather than null.
            return namespaces == null ? new string[0] : namespaces.ToArray();
        }

        void OnTaskFaulted(Task task)
        {
            // The task's inner exception is reported as the job failure before the application
            // exits with SystemError.
            Trace.TraceError(task.Exception.InnerException.ToString());
            NotifyJobCompleted(task.Exception.InnerException);
            CloseApplication(ExecutionExitCode.SystemError);
        }

        public void OnStopInstance(bool kill = true)
        {
            Trace.WriteLine("RobotRunner.OnStopInstance");

            // Cancelled on both paths, before the kill or soft-stop branch is chosen.
            _ctsStop.Cancel();

            if(kill)
            {
                try
                {
                    // Returns early when no workflow exists or none is running.
                    if (_wfApplication == null || !_wfRunning)
                        return;

                    // Set before BeginCancel so that tracking records produced during cancellation
                    // are not sent and cannot block on the host.
                    _cancelRequested = true;
                    // we don't need to wait for abort to be completed
                    _wfApplication.BeginCancel((ar) => { }, ExecutorManager.Instance.Id);
                }
                catch
                { }
            }
            else // on orchestrator, a new request to start an instance means kill & create a new run; this continues the current run
            {
                // Clear followed by Add replaces the single flag with true while keeping the list
                // at one element.
                _softStopRequired.Clear();
                _softStopRequired.Add(true);
            }
        }

        public void OnResumeJob()
        {
            // The Set runs on a worker task and takes _syncObj, so the callback returns at once
            // even while a tracking send holds the lock.
            Task.Factory.StartNew(() =>
            {
                lock(_syncObj)
                {
                    Trace.WriteLine("RobbotRunner.OnResumeJob: set");
                    _resumeRuntimeFromHost.Set();
                }
            });
        }

        void ConfigureLogging(LogLevel tracingLevel)
        {
            // init info about workflow events
            try
            {
                // First throws when the WorkflowDefault source has no ExecutionTraceListener, and
                // the catch then falls back to a fresh listener, so ExecutionTracing is never left
                // null.
                this.ExecutionTracing = new TraceSource(TraceSourceNames.WorkflowDefault).Listeners.OfType<ExecutionTraceListener>().First();
            }
            catch(Exception ex)
            {
                Trace.TraceError($"ConfigureLogging, init WorkflowDefault: {ex}");
                this.ExecutionTracing = new ExecutionTraceListener();
            }
            ExecutionTracing.SetTraceFilter(tracingLevel);

            // init console output redefine
            try
            {
                // If this fails, only console redirection is lost; ExecutionTracing stays
                // configured.
                var userTracing = new TraceSource(TraceSourceNames.WorkflowUser).Listeners.OfType<ExecutionTraceListener>().First();
                userTracing.SetTraceFilter(tracingLevel);

                _consoleStreamWriter = new ConsoleStreamWriter();
                // Each console write is forwarded to the user trace source tagged as console
                // output.
                _consoleStreamWriter.WriteMessage += (message) => userTracing.WriteLineWithSource(message, TraceSourceNames.ConsoleOutput);
                Console.SetOut(_consoleStreamWriter);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"ConfigureLogging, WorkflowUser: {ex}");
            }
        }

        void MainWindow_Closing(object s, CancelEventArgs e)
        {
            // The close is cancelled and turned into a kill stop of the running workflow.
            e.Cancel = true;
            OnStopInstance(true);
        }
       
        #region WorkflowReader

        /// <summary>
        /// Loads workflow XAML, reading the file directly unless the job reports it as installed,
        /// in which case the host opens it and passes back a handle.
        /// </summary>
        class WorkflowReader : IWorkflowReader
        {
            readonly JobModel _job;
            readonly IExecutorContract _service;
            readonly XamlResolver _resolver = new XamlResolver();

            public WorkflowReader(JobModel job, IExecutorContract service)
            {
                _job = job;
                _service = service;
            }

            public Activity Load(string workflowFile)
            {
                using(Stream stream = GetWorkflowFileStream(workflowFile))
                using(XamlXmlReader xamlReader = new XamlXmlReader(stream, _resolver))
                {
                    var activity = ActivityXamlServices.Load(ActivityXamlServices.CreateReader(xamlReader));
                    // The file name without extension becomes the display name, which
                    // InitWorkflowApplication records as FileName.
                    activity.DisplayName = Path.GetFileNameWithoutExtension(workflowFile);
                    return activity;
                }
            }

            private Stream GetWorkflowFileStream(string workflowFile)
            {
                workflowFile = Path.GetFullPath(workflowFile);

                if(!_job.Installed(workflowFile))
                    return File.OpenRead(workflowFile);

                // ownsHandle is true, so disposing the stream also closes the handle the host
                // returned.
                var localHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(_service.OpenFile(_job.Id, workflowFile), true);
                return new FileStream(localHandle, FileAccess.Read);
            }
        }
        #endregion
    }
}
