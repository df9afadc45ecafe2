/*
 * Stores a workflow instance's state dictionary as a GZip-compressed serialization on a stream and
 * reads it back by decompressing and deserializing with the serializer the caller supplies.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.DurableInstancing;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace UiPath.Executor.Persistence
{
    public class CompressedDictionaryWorkflowInstancePersistor : IRobotInstancePersistor
    {
        public IDictionary<XName, InstanceValue> LoadWorkflowInstance(Stream sourceStream,
            NetDataContractSerializer serializer)
        {
            using (var gZipStream = new GZipStream(sourceStream, CompressionMode.Decompress))
            {
                // The "as" cast returns null when the stream holds some other type, so callers get
                // null instead of an exception.
                return serializer.Deserialize(gZipStream) as IDictionary<XName, InstanceValue>;
            }
        }

        public void SaveWorkflowInstance(IDictionary<XName, InstanceValue> workflowInstanceState,
            Stream destinationStream,
            NetDataContractSerializer serializer)
        {
            // GZipStream's default constructor disposes the destination stream with itself, and
            // disposing it writes the final compressed block.
            using (var gZipStream = new GZipStream(destinationStream, CompressionMode.Compress))
            {
                serializer.Serialize(gZipStream, workflowInstanceState);
            }
        }
    }
}
