// Stand-in for the host service that starts executors: it hands out one job and records what the
// executor reports back.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.ServiceModel;
using UiPath.Models;

namespace Host
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ExecutorService : IExecutorContract
    {
        // Captured at the start: an executor in the same process redirects the console.
        readonly TextWriter _output = Console.Out;
        readonly ConcurrentBag<FileStream> _openFiles = new ConcurrentBag<FileStream>();

        public ExecutorService(JobModel job)
        {
            Job = job;
        }

        /// <summary>
        /// Hosts the service at the address, such as net.tcp://localhost:8734/Executor.
        /// </summary>
        public ServiceHost Open(string address)
        {
            var host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IExecutorContract), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            return host;
        }

        public JobModel Job { get; }

        /// <summary>
        /// Tells from a tracking record whether the workflow has to wait for OnResumeJob.
        /// </summary>
        public Func<string, bool> PauseWhen { get; set; } = record => false;

        /// <summary>
        /// The registered executor, to stop or resume its job.
        /// </summary>
        public IExecutorContractCallback Executor { get; private set; }

        public ConcurrentQueue<string> TrackRecords { get; } = new ConcurrentQueue<string>();

        public ConcurrentQueue<string> LogMessages { get; } = new ConcurrentQueue<string>();

        public string Completion { get; private set; }

        public bool IsAlive() => true;

        public JobModel Available(Guid executorId, int processId, int sessionId)
        {
            _output.WriteLine($"executor {executorId} (process {processId}) registered");
            Executor = OperationContext.Current.GetCallbackChannel<IExecutorContractCallback>();
            return Job;
        }

        public bool TrackReceived(string json)
        {
            _output.WriteLine("track: " + json);
            TrackRecords.Enqueue(json);
            return PauseWhen(json);
        }

        public void JobCompleted(string json)
        {
            _output.WriteLine("completed: " + json);
            Completion = json;
        }

        public void OnLogMessage(Guid executorId, string message)
        {
            _output.WriteLine("log: " + message);
            LogMessages.Enqueue(message);
        }

        /// <summary>
        /// The handle is good in this process only: the stand-in does not pass it to another one.
        /// </summary>
        public IntPtr OpenFile(Guid jobId, string path)
        {
            var stream = File.OpenRead(path);
            _openFiles.Add(stream);
            return stream.SafeFileHandle.DangerousGetHandle();
        }
    }
}
