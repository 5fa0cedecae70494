// Stand-in for the maker's IPC library that 004 calls: turns call arguments and results into bytes and frames them on the pipe.
// BinaryFormatter keeps the CLR type of every value (a ulong in an object stays a ulong) and honours ISerializable.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace UiPath.CoreIpc
{
    internal class IpcSerializer
    {
        private static readonly StreamingContext Context = new StreamingContext(StreamingContextStates.CrossProcess);

        public byte[] Serialize(object value)
        {
            using var stream = new MemoryStream();
            CreateFormatter().Serialize(stream, value);
            return stream.ToArray();
        }

        public object Deserialize(byte[] data)
        {
            using var stream = new MemoryStream(data);
            return CreateFormatter().Deserialize(stream);
        }

        public async Task WriteFrame(Stream stream, byte[] frame)
        {
            var buffer = new byte[4 + frame.Length];
            BitConverter.GetBytes(frame.Length).CopyTo(buffer, 0);
            frame.CopyTo(buffer, 4);
            await stream.WriteAsync(buffer, 0, buffer.Length);
            await stream.FlushAsync();
        }

        // null when the other side closed the pipe
        public async Task<byte[]> ReadFrame(Stream stream)
        {
            var length = await ReadExactly(stream, 4);
            if (length == null)
                return null;

            return await ReadExactly(stream, BitConverter.ToInt32(length, 0)) ?? throw new EndOfStreamException();
        }

        private static async Task<byte[]> ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = await stream.ReadAsync(buffer, offset, count - offset);
                if (read == 0)
                    return offset == 0 ? null : throw new EndOfStreamException();
                offset += read;
            }

            return buffer;
        }

        private static BinaryFormatter CreateFormatter()
        {
            var selector = new SurrogateSelector();
            selector.AddSurrogate(typeof(EventId), Context, new EventIdSurrogate());
            return new BinaryFormatter(selector, Context) { Binder = new LoadedAssembliesBinder() };
        }

        // EventId (a log call argument) is not marked serializable
        private sealed class EventIdSurrogate : ISerializationSurrogate
        {
            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                var eventId = (EventId)obj;
                info.AddValue(nameof(EventId.Id), eventId.Id);
                info.AddValue(nameof(EventId.Name), eventId.Name);
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
                => new EventId(info.GetInt32(nameof(EventId.Id)), info.GetString(nameof(EventId.Name)));
        }

        // finds types of assemblies loaded from a path (LoadFrom), which the default lookup by name misses
        private sealed class LoadedAssembliesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var name = new AssemblyName(assemblyName).Name;
                return AppDomain.CurrentDomain.GetAssemblies()
                    .Where(assembly => assembly.GetName().Name == name)
                    .Select(assembly => assembly.GetType(typeName, throwOnError: false))
                    .FirstOrDefault(type => type != null);
            }
        }
    }
}
