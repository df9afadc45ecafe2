/*
 * Round-trips a dictionary with XName keys and InstanceValue values through
 * CompressedDictionaryWorkflowInstancePersistor, using a NetDataContractSerializer whose surrogate
 * writes each XName as its text, and checks that the saved bytes are GZip data and that the loaded
 * value equals the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.DurableInstancing;
using System.Runtime.Serialization;
using System.Xml.Linq;
using UiPath.Executor.Persistence;
using Xunit;

namespace Executor.Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// Mono's XName refuses ISerializable, so the test's serializer writes names as text (and
        /// Mono's serializer reads back no plain values in InstanceValue: the test stores a
        /// dictionary).
        /// </summary>
        class XNameSurrogate : ISerializationSurrogate, ISurrogateSelector
        {
            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                info.AddValue("name", ((XName)obj).ToString());
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return XName.Get(info.GetString("name"));
            }

            public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                // Only XName gets this surrogate; returning null for every other type leaves that
                // type to the serializer's normal handling.
                selector = type == typeof(XName) ? this : null;
                return selector == null ? null : this;
            }

            public void ChainSelector(ISurrogateSelector selector) { }

            public ISurrogateSelector GetNextSelector() => null;
        }

        [Fact]
        public void SavesInstanceDataCompressedAndLoadsItBack()
        {
            var persistor = new CompressedDictionaryWorkflowInstancePersistor();
            var state = XName.Get("state", "urn:test");
            var bookmarks = new Dictionary<string, string> { ["approval"] = "waiting" };
            var data = new Dictionary<XName, InstanceValue> { [state] = new InstanceValue(bookmarks) };
            var saved = new MemoryStream();

            persistor.SaveWorkflowInstance(data, saved, Serializer());
            var bytes = saved.ToArray();
            // A new stream over the copied bytes reads from the start, and ToArray works even if
            // saving closed saved.
            var loaded = persistor.LoadWorkflowInstance(new MemoryStream(bytes), Serializer());

            // 0x1f 0x8b are the GZip signature bytes, so the stored form is compressed.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, bytes.Take(2));
            // Equal compares the dictionaries' entries, so the loaded bookmarks must hold approval
            // = waiting.
            Assert.Equal(bookmarks, loaded[state].Value);
        }

        static NetDataContractSerializer Serializer()
        {
            // A new serializer is made for each call; int.MaxValue lifts the object-graph limit,
            // and Full writes complete assembly names with the types.
            return new NetDataContractSerializer(new StreamingContext(), int.MaxValue, false, System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Full, new XNameSurrogate());
        }
    }
}
