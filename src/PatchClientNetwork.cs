/*
 * Client side of the mod transfer: a prefix on the network system's packet reader sees every
 * server packet before the game does. Identification packets give up their client-required mod
 * list to ClientModState, and are withheld from the game while HoldIdentification is set. Custom
 * packets on channel int.MaxValue are taken over: message 0 carries the offered mod list and
 * message 1 carries one file chunk, the ids PatchServerNetwork sends. Everything else returns true
 * and reaches the game unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace norvirel
{
    [HarmonyPatch(typeof(SystemNetworkProcess), "TryReadPacket")]
    public class PatchClientNetwork
    {
        public static bool Prefix(SystemNetworkProcess __instance, byte[] data, int dataLength)
        {
            // The raw buffer is decoded into a separate packet here only to read its id and
            // contents; when the prefix returns true, the game decodes the same bytes again
            // itself.
            Packet_Server packet = new();
            Packet_ServerSerializer.DeserializeBuffer(data, dataLength, packet);

            // Capture the mod list the server announces in its identification packet (packet id 1)
            if (packet.Id == 1)
            {
                CaptureServerMods(packet);
                if (ClientModState.HoldIdentification)
                {
                    return false; // consume it
                }
            }

            if (packet.Id != 55 || packet.CustomPacket is null)
            {
                return true; // this packet is not for us, let the game handle it.
            }

            if (packet.CustomPacket.ChannelId != int.MaxValue)
            {
                return true; // not our channel
            }

            // ClientMain is read from the private "game" field and may be null, which is why every
            // logger call below is null-conditional.
            ClientMain game = ReflectionHelpers.GetField<ClientMain>(__instance, "game");
            byte[] payload = packet.CustomPacket.Data;

            switch (packet.CustomPacket.MessageId)
            {
                case 0:
                    HandleList(game, payload);
                    break;

                case 1:
                    HandleChunk(game, payload);
                    break;

                default:
                    game?.Logger.Error("[norvirel] Unknown message id {0} from the server.", packet.CustomPacket.MessageId);
                    break;
            }

            return false; // consume the packet ourselves
        }

        // Remember the mods the server requires on the client, from its identification packet.
        private static void CaptureServerMods(Packet_Server packet)
        {
            Packet_ModId[] entries = packet.Identification?.Mods;
            if (entries is null)
            {
                return;
            }

            // Keys compare case-insensitively, a repeated mod id keeps the last version seen, and
            // a null version becomes an empty string. Entries whose RequiredOnClient the
            // server-side postfix cleared fail this filter.
            Dictionary<string, string> found = new(StringComparer.OrdinalIgnoreCase);
            foreach (Packet_ModId entry in entries)
            {
                if (entry is not null && !string.IsNullOrEmpty(entry.Modid) && entry.RequiredOnClient)
                {
                    found[entry.Modid] = entry.Version ?? "";
                }
            }

            // An identification with no client-required mods keeps the earlier ServerModVersions
            // rather than emptying them.
            if (found.Count == 0)
            {
                return; // leave the previous data alone
            }

            ClientModState.ServerModVersions = found;
        }

        private static void HandleList(ClientMain game, byte[] payload)
        {
            try
            {
                // A null or empty payload counts as an offer of no mods, not as an error.
                ServerModDownloadInfo[] mods = payload is null || payload.Length == 0
                    ? []
                    : ByteSerializer.FromBytes<ServerModInfoResponse>(payload).mods;

                ClientModState.ServerMods = mods;
                game?.Logger.Notification("[norvirel] The server offers {0} mod(s).", ClientModState.ServerMods.Length);
                foreach (ServerModDownloadInfo mod in ClientModState.ServerMods)
                {
                    game?.Logger.Notification("[norvirel] - {0} v{1}, {2:N1} MiB in {3} chunks",
                        mod.Modid, string.IsNullOrEmpty(mod.Version) ? "unknown" : mod.Version,
                        mod.SizeBytes / 1048576.0, mod.TotalChunks);
                }
            }
            catch (Exception ex)
            {
                ClientModState.ServerMods = [];
                ClientModState.Error = "the mod list from the server could not be read: " + ex.Message;
                game?.Logger.Error("[norvirel] {0}", ClientModState.Error);
            }
            finally
            {
                // Set in finally, so it turns true even when the list could not be read; Error and
                // an empty ServerMods tell that case apart.
                ClientModState.ListReceived = true;
            }
        }

        private static void HandleChunk(ClientMain game, byte[] payload)
        {
            try
            {
                if (payload is null || payload.Length == 0)
                {
                    ClientModState.Error = "the server sent an empty chunk.";
                    return;
                }

                ModChunkPacket chunk = ByteSerializer.FromBytes<ModChunkPacket>(payload);
                ServerModDownloadInfo current = ClientModState.CurrentMod;
                if (current is null)
                {
                    ClientModState.Error = "a chunk of " + chunk.FileName + " arrived with no download in progress.";
                    return;
                }

                // A chunk is accepted only if its mod index and file name both match CurrentMod;
                // the chunk number is passed on to StoreChunk unchecked here.
                if (chunk.Index != current.Index || chunk.FileName != current.Filename)
                {
                    ClientModState.Error = $"a chunk of {chunk.FileName} arrived while {current.Filename} was downloading.";
                    return;
                }

                ClientModDownloader.StoreChunk(current, chunk.Chunk, chunk.Data);
                // The count rises only after StoreChunk returns, so a chunk that throws while
                // storing is not counted, and the signal follows the new count.
                ClientModState.ChunksStored++;
                ClientModState.SignalChunk();

                // For example, a 5 MiB file sent in 3 chunks logs its rate when the third chunk is
                // stored; over 2.5 s that shows 2.0 MiB/s.
                if (ClientModState.ChunksStored >= current.TotalChunks)
                {
                    double seconds = ClientModDownloader.ElapsedSeconds;
                    game?.Logger.Notification("[norvirel] {0}: {1} chunks in {2:F2} s, {3:F1} MiB/s",
                        current.Filename, current.TotalChunks, seconds, current.SizeBytes / 1048576.0 / seconds);
                }
            }
            catch (Exception ex)
            {
                ClientModState.Error = "a chunk could not be stored: " + ex.Message;
                game?.Logger.Error("[norvirel] {0}", ex.Message);
            }
        }
    }
}
