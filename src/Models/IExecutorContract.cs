using System;
using System.ServiceModel;

namespace UiPath.Models
{
    /// <summary>
    /// The host service's side of the duplex channel: an executor registers, asks for its job and
    /// reports tracking records, log lines and the result back.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IExecutorContractCallback))]
    public interface IExecutorContract
    {
        [OperationContract]
        bool IsAlive();

        /// <summary>
        /// Registers the executor and returns the job it has to run.
        /// </summary>
        [OperationContract]
        JobModel Available(Guid executorId, int processId, int sessionId);

        /// <summary>
        /// Returns true when the workflow has to wait until the host calls OnResumeJob.
        /// </summary>
        [OperationContract]
        bool TrackReceived(string json);

        [OperationContract]
        void JobCompleted(string json);

        [OperationContract]
        void OnLogMessage(Guid executorId, string message);

        /// <summary>
        /// Opens a file of the job's installed package for the executor and returns its handle.
        /// </summary>
        [OperationContract]
        IntPtr OpenFile(Guid jobId, string path);
    }

    /// <summary>
    /// The executor's side of the duplex channel: notices from the host, which waits for no reply.
    /// </summary>
    public interface IExecutorContractCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnStopInstance(bool kill);

        [OperationContract(IsOneWay = true)]
        void OnResumeJob();
    }
}
