/*
 * Wire messages for the mod transfer, serialized with protobuf-net through ByteSerializer on both
 * ends. ImplicitFields.AllPublic numbers the public members in alphabetical order, so adding or
 * renaming a property shifts the field numbers, and server and client must carry the same
 * definitions.
 */
using ProtoBuf;

namespace norvirel
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ServerModDownloadInfo
    {
        public required int Index { get; init; }

        public required string Modid { get; init; }

        public required string Filename { get; init; }

        public required string Version { get; init; }

        public required string Description { get; init; }

        public required long SizeBytes { get; init; }

        public required int TotalChunks { get; init; }

        public required string Sha256 { get; init; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ServerModInfoResponse
    {
        public required ServerModDownloadInfo[] mods { get; init; }
    }

    /// <summary>
    /// Sent by the client with message id 2; Index is the mod's position in the server's offered
    /// list.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ModChunkRequest
    {
        public required int Index { get; init; }

        public required int Chunk { get; init; }
    }

    /// <summary>
    /// One slice of a mod zip of at most 2 MiB, sent as message 1, with Data holding the file
    /// bytes.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ModChunkPacket
    {
        public required int Index { get; init; }

        public required int Chunk { get; init; }

        public required int TotalChunks { get; init; }

        public required string FileName { get; init; }

        public required string Sha256 { get; init; }

        public required byte[] Data { get; init; }
    }
}
