/*
 * Serves mod files from the server through a prefix on the custom packet handler that takes over
 * channel int.MaxValue. Message id int.MaxValue is answered with the served mod list as message 0.
 * Message id 2 carries a ModChunkRequest, answered with one chunk of a zip file as message 1.
 * Packets on other channels fall through to the game, while any packet on this channel is
 * swallowed, even one that gets no answer.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.Server;

namespace norvirel
{
    [HarmonyPatchCategory("norvirel-server")]
    [HarmonyPatch(typeof(NetworkAPI), "HandleCustomPacket")]
    public class PatchServerNetwork
    {
        /// <summary>2 MiB per chunk packet</summary>
        internal const long ChunkSize = 2097152;

        public static bool Prefix(NetworkAPI __instance, Packet_Client packet, ConnectedClient client)
        {
            Packet_CustomPacket custom = packet.CustomPacket;
            if (custom is null || custom.ChannelId != int.MaxValue)
            {
                return true; // not our channel, let the game handle it
            }

            // The server is read from the private "server" field; when it is unavailable, the
            // packet goes back to the game.
            ServerMain server = ReflectionHelpers.GetField<ServerMain>(__instance, "server");
            if (server is null)
            {
                return true;
            }

            ServerModSyncSystem sync = server.Api.ModLoader.GetModSystem<ServerModSyncSystem>();
            if (sync is null)
            {
                return false; // nothing to serve, swallow
            }

            string who = client.PlayerName;
            if (custom.MessageId == int.MaxValue)
            {
                SendList(server, sync, client, who);
                return false;
            }

            if (custom.MessageId == 2)
            {
                ServerMain.Logger.Notification("[norvirel] {0} asked for a chunk.", who);
                SendChunk(server, sync, client, who, custom.Data);
                return false;
            }

            ServerMain.Logger.Warning("[norvirel] Unknown message id {0} from {1}.", custom.MessageId, who);
            return false;
        }

        private static void SendList(ServerMain server, ServerModSyncSystem sync, ConnectedClient client, string who)
        {
            // Index is the mod's position in ServedMods and is the value a chunk request must send
            // back, so the order of that list defines it.
            ServerModDownloadInfo[] mods = [.. sync.ServedMods.Select((m, i) => new ServerModDownloadInfo
            {
                Index = i,
                Modid = m.Modid,
                Filename = m.Filename,
                Version = m.Version,
                Description = m.Description,
                SizeBytes = m.SizeBytes,
                TotalChunks = m.TotalChunks,
                Sha256 = m.Sha256
            })];

            ServerMain.Logger.Notification("[norvirel] {0} asked for the mod list, offering {1} mod(s).", who, mods.Length);
            Send(server, client, 0, ByteSerializer.ToBytes(new ServerModInfoResponse { mods = mods }));
        }

        private static void SendChunk(ServerMain server, ServerModSyncSystem sync, ConnectedClient client, string who, byte[] data)
        {
            ModChunkRequest request;
            try
            {
                // An empty request body means chunk 0 of mod 0; a body that does not parse is
                // logged and gets no reply.
                request = data is { Length: > 0 } ? ByteSerializer.FromBytes<ModChunkRequest>(data) : new() { Index = 0, Chunk = 0 };
            }
            catch (Exception ex)
            {
                ServerMain.Logger.Warning("[norvirel] Cannot read the chunk request from {0}, {1}.", who, ex.Message);
                return;
            }

            // An out-of-range mod index or chunk number is logged and dropped without any reply to
            // the client.
            if (request.Index < 0 || request.Index >= sync.ServedMods.Count)
            {
                ServerMain.Logger.Warning("[norvirel] {0} asked for mod index {1}, only {2} exist.", who, request.Index, sync.ServedMods.Count);
                return;
            }

            ServerModInfo mod = sync.ServedMods[request.Index];
            if (request.Chunk < 0 || request.Chunk >= mod.TotalChunks)
            {
                ServerMain.Logger.Warning("[norvirel] {0} asked for chunk {1} of {2}, only {3} exist.",
                    who, request.Chunk, mod.Modid, mod.TotalChunks);
                return;
            }

            if (!File.Exists(mod.ZipFilepath))
            {
                ServerMain.Logger.Warning("[norvirel] {0} is gone from {1}, cannot send it.", mod.Modid, mod.ZipFilepath);
                return;
            }

            // Chunk is an int multiplied by a long, so the offset is computed as a long. For a
            // 5,000,000-byte file, chunk 2 starts at 4,194,304 and is 805,696 bytes long; a chunk
            // starting past the recorded size gives a length of zero or less and is refused.
            long offset = request.Chunk * ChunkSize;
            int length = (int)Math.Min(ChunkSize, mod.SizeBytes - offset);
            if (length <= 0)
            {
                ServerMain.Logger.Warning("[norvirel] Chunk {0} of {1} starts past the end of the file.", request.Chunk, mod.Modid);
                return;
            }

            byte[] chunk = new byte[length];
            try
            {
                using FileStream stream = File.OpenRead(mod.ZipFilepath);
                stream.Seek(offset, SeekOrigin.Begin);
                // ReadExactly throws if the file is shorter than SizeBytes claims; the catch below
                // logs that and sends nothing.
                stream.ReadExactly(chunk);
            }
            catch (Exception ex)
            {
                ServerMain.Logger.Error("[norvirel] Cannot read chunk {0} of {1}, {2}.", request.Chunk, mod.Modid, ex.Message);
                return;
            }

            // The reply echoes the requested index, and the client checks that index and the file
            // name against its current download.
            Send(server, client, 1, ByteSerializer.ToBytes(new ModChunkPacket
            {
                Index = request.Index,
                Chunk = request.Chunk,
                TotalChunks = mod.TotalChunks,
                FileName = mod.Filename,
                Sha256 = mod.Sha256,
                Data = chunk
            }));
        }

        private static void Send(ServerMain server, ConnectedClient client, int messageId, byte[] payload)
        {
            // The payload goes out as packet id 55 with a custom packet on channel int.MaxValue,
            // the form the client prefix recognizes, addressed by the player's ClientId.
            server.SendPacket(client.Player.ClientId, new Packet_Server
            {
                Id = 55,
                CustomPacket = new Packet_CustomPacket
                {
                    ChannelId = int.MaxValue,
                    MessageId = messageId,
                    Data = payload
                }
            });
        }
    }
}
