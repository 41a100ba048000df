/*
 * Stand-in for the game, not the game: the network packets that the mod reads and writes. The
 * stand-in's wire form is protobuf-net; the server encodes in SendPacket and the client decodes in
 * DeserializeBuffer.
 */
using System.IO;
using ProtoBuf;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class Packet_Server
{
    public int Id { get; set; }

    public Packet_ServerIdentification Identification { get; set; }

    public Packet_CustomPacket CustomPacket { get; set; }
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class Packet_ServerIdentification
{
    public Packet_ModId[] Mods { get; set; }

    public Packet_ModId[] GetMods()
    {
        return Mods;
    }
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class Packet_ModId
{
    public string Modid { get; set; }

    public string Version { get; set; }

    public bool RequiredOnClient { get; set; }
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class Packet_CustomPacket
{
    public int ChannelId { get; set; }

    public int MessageId { get; set; }

    public byte[] Data { get; set; }
}

public class Packet_Client
{
    public Packet_CustomPacket CustomPacket { get; set; }
}

public static class Packet_ServerSerializer
{
    public static void DeserializeBuffer(byte[] buffer, int length, Packet_Server into)
    {
        using var stream = new MemoryStream(buffer, 0, length);
        Serializer.Merge(stream, into);
    }
}
