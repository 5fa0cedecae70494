/*
 * Reads or writes JSON as UTF-8 from the stream's current position with default serializer
 * settings, and leaves the stream open for the caller, who keeps ownership of it.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace TaskMining.Common.Extensions
{
    public static class StreamExtensions
    {
        public static T JsonDeserialize<T>(this Stream stream)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
            using var jsonReader = new JsonTextReader(reader);
            return JsonSerializer.CreateDefault().Deserialize<T>(jsonReader);
        }

        public static void JsonSerialize<T>(this Stream stream, T value, JsonSerializerSettings settings = null)
        {
            // Writes UTF-8 without a byte order mark; reading accepts a mark and follows it if one
            // is present.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true);
            JsonSerializer.CreateDefault(settings).Serialize(writer, value);
            writer.Flush();
        }
    }
}
