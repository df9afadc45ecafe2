/*
 * Implements a workflow instance store that keeps each instance's state in a file opened through
 * the executor channel for the job, written and read by the GZip persistor. Every command runs
 * synchronously in TryCommand, even when it arrives through BeginTryCommand. Owner creation binds
 * a fixed owner and lock id, save writes the instance data, load reads it back into the context,
 * deleting the owner does nothing, and any other command is reported as unsupported.
 */
using System;
using System.Activities.DurableInstancing;
using System.Linq;
using System.Runtime.DurableInstancing;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.Shared.Threading;
using TimeoutException = System.TimeoutException;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace UiPath.Executor.Persistence
{
    public class RobotInstanceStore : InstanceStore
    {
        private readonly Guid _jobId;

        private IExecutorContract _channel;

        /// <summary>
        /// Generated once per store and reused for every owner command, together with _lockId.
        /// </summary>
        private Guid _storageInstanceId = Guid.NewGuid();

        private Guid _lockId = Guid.NewGuid();

        private readonly IRobotInstancePersistor _instancePersistor = new CompressedDictionaryWorkflowInstancePersistor();

        public RobotInstanceStore(Guid jobId, IExecutorContract channel)
        {
            _channel = channel;
            _jobId = jobId;
        }
        
        private Stream GetStream(Guid instanceId, bool create)
        {
            // The channel returns a raw OS file handle, and GetResult blocks until it arrives.
            // Passing true to SafeFileHandle lets disposing the FileStream close the handle. The
            // create flag also picks write or read access.
            var handle = _channel.OpenPersistenceFile(_jobId, instanceId, create).GetResult();
            var fileStream = new FileStream(new SafeFileHandle(handle, true), create ? FileAccess.Write : FileAccess.Read);

            return fileStream;
        }

        /// <summary>
        /// The stream is disposed after the action finishes, even if the action throws.
        /// </summary>
        protected void WithPersistenceStream(Guid instanceId, bool create, Action<Stream> action)
        {
            using (var stream = GetStream(instanceId, create))
            {
                action(stream);
            }
        }

        protected override IAsyncResult BeginTryCommand(InstancePersistenceContext context,
            InstancePersistenceCommand command, TimeSpan timeout,
            AsyncCallback callback, object state)
        {
            // The command has already run before any IAsyncResult exists, so an exception from
            // TryCommand escapes from BeginTryCommand rather than from EndTryCommand.
            return WrapAsync(TryCommand(context, command, timeout), callback, state);
        }

        private IAsyncResult WrapAsync(bool result, AsyncCallback callback, object state)
        {
            // The state object becomes the task's AsyncState. The callback runs on the thread pool
            // after the result is set, so EndTryCommand called from it finds the task already
            // completed.
            var tcs = new TaskCompletionSource<bool>(state);
            Task.Run(() =>
            {
                tcs.SetResult(result);
                callback?.Invoke(tcs.Task);
            });
            return tcs.Task;
        }

        protected override bool EndTryCommand(IAsyncResult asyncResult)
        {
            // The cast only holds for results produced by WrapAsync.
            return ((Task<bool>)asyncResult).Result;
        }

        protected override bool TryCommand(InstancePersistenceContext context, InstancePersistenceCommand command,
            TimeSpan timeout)
        {
            switch (command)
            {
                case CreateWorkflowOwnerCommand createWorkflowOwnerCommand:
                    CreateWorkflowOwner(context, createWorkflowOwnerCommand, timeout);
                    break;
                case CreateWorkflowOwnerWithIdentityCommand createWorkflowOwnerWithIdentityCommand:
                    CreateWorkflowOwnerWithIdentity(context, createWorkflowOwnerWithIdentityCommand, timeout);
                    break;
                case SaveWorkflowCommand saveWorkflowCommand:
                    SaveWorkflow(context, saveWorkflowCommand, timeout);
                    break;
                case LoadWorkflowCommand loadWorkflowCommand:
                    LoadWorkflow(context, loadWorkflowCommand, timeout);
                    break;
                // Deleting the owner needs no cleanup here and is reported as handled.
                case DeleteWorkflowOwnerCommand _:
                    break;
                default:
                    Trace.TraceInformation(
                        $"Persistence command {command.Name}: " +
                        $"{command.GetType().Name} is not supported.");
                    // Returning false tells the runtime that this store did not handle the
                    // command.
                    return false;
            }

            return true;
        }



        private void LoadWorkflow(InstancePersistenceContext context, LoadWorkflowCommand command, TimeSpan timeout)
        {
            var ndcs = new NetDataContractSerializer();
            // Load and save use the same surrogate selector, so data written by SaveWorkflow can
            // be read back here.
            ndcs.SurrogateSelector = new CompletionHandlerSurrogateSelector();

            WithPersistenceStream(context.InstanceView.InstanceId, false, stream =>
            {
                var loadedData = _instancePersistor.LoadWorkflowInstance(stream, ndcs);
                // Entries flagged WriteOnly are dropped before the data goes back to the runtime.
                // For example, a saved dictionary with three entries, one of them WriteOnly, loads
                // as two.
                var data = loadedData.Where(kv => !kv.Value.Options.HasFlag(InstanceValueOptions.WriteOnly)).ToDictionary
                    (kv => kv.Key, kv => kv.Value);
                // The instance is always reported as Initialized, with no metadata, ownership or
                // keys supplied.
                context.LoadedInstance(InstanceState.Initialized, data, null, null, null);
            });
        }

        protected virtual void SaveWorkflow(InstancePersistenceContext context, SaveWorkflowCommand command, TimeSpan timeout)
        {
            var ndcs = new NetDataContractSerializer();
            ndcs.SurrogateSelector = new CompletionHandlerSurrogateSelector();

            WithPersistenceStream(context.InstanceView.InstanceId, true, stream =>
            {
                // The whole InstanceData dictionary is written, WriteOnly entries included;
                // LoadWorkflow filters them out on the way back.
                _instancePersistor.SaveWorkflowInstance(command.InstanceData, stream, ndcs);
            });
        }

        private void CreateWorkflowOwner(InstancePersistenceContext context, CreateWorkflowOwnerCommand command,
            TimeSpan timeout)
        {
            // Every owner command binds the same owner id and lock id from construction, so
            // repeated owner creation on one store gives the same binding.
            context.BindInstanceOwner(_storageInstanceId, _lockId);
        }

        private void CreateWorkflowOwnerWithIdentity(InstancePersistenceContext context,
            CreateWorkflowOwnerWithIdentityCommand command, TimeSpan timeout)
        {
            context.BindInstanceOwner(_storageInstanceId, _lockId);
        }
    }
}
