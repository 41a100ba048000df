/*
 * Turns the packet classes into protobuf-net bytes and back, wrapping a MemoryStream around each
 * call.
 */
using System.IO;
using ProtoBuf;

namespace norvirel
{
    public static class ByteSerializer
    {
        public static byte[] ToBytes<T>(T obj)
        {
            using MemoryStream stream = new();
            Serializer.Serialize(stream, obj);
            return stream.ToArray();
        }

        /// <summary>
        /// Reads the whole array as one message; callers check for null or empty payloads first.
        /// </summary>
        public static T FromBytes<T>(byte[] data)
        {
            using MemoryStream stream = new(data);
            return Serializer.Deserialize<T>(stream);
        }
    }
}
