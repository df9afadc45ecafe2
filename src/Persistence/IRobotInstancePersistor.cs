/*
 * Declares the pair of operations that turn a workflow instance's state dictionary into bytes on a
 * stream and back, with the caller choosing the serializer.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.DurableInstancing;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace UiPath.Executor.Persistence
{
    public interface IRobotInstancePersistor
    {
        IDictionary<XName, InstanceValue> LoadWorkflowInstance(Stream sourceStream, NetDataContractSerializer serializer);
        void SaveWorkflowInstance(IDictionary<XName, InstanceValue> workflowInstanceState, Stream destinationStream, NetDataContractSerializer serializer);
    }
}
