/*
 * The client's half of the mod transfer, run once a join: it applies the client patches, loads
 * this mod's lang strings, asks the server for its list, downloads the mods still needed (over
 * HTTPS where the CDN manifest matches them, else in chunks from the server), sweeps the install
 * folder and tells the player what happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;

namespace norvirel
{
    public class ClientModSyncSystem : ModSystem
    {
        private const string HarmonyId = "norvirel";

        /// <summary>
        /// The longest wait for the list or for one chunk.
        /// </summary>
        private const int WaitMs = 30_000;

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Client;
        }

        /// <summary>
        /// Runs before the network thread reads its first packet, so the patches and the state are
        /// in place for the identification.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            DiagPatches.ReportInstalled(api.Logger);

            // The patches outlive a join; patching again would run each prefix twice.
            if (!Harmony.HasAnyPatches(HarmonyId))
            {
                var harmony = new Harmony(HarmonyId);
                harmony.PatchAllUncategorized();
                PatchModDbEmptyIds.Apply(harmony);
            }

            var game = (ClientMain)api.World;
            LangPreloader.PreLoadForThisMod(game);

            ClientModState.Reset();
            ClientModState.ModsInstallPath = Path.Combine(GamePaths.DataPathServerMods, GamePaths.ReplaceInvalidChars(game.ServerAddress));
            ClientModState.LocalMods = api.ModLoader.Mods.Select(m => m.Info.ModID + "@" + m.Info.Version).ToHashSet();

            // The network thread must stay free to read the chunks.
            new Thread(() => Sync(game, api.Logger)) { IsBackground = true, Name = "norvirel sync" }.Start();
        }

        private static void Sync(ClientMain game, ILogger logger)
        {
            try
            {
                var reason = RequestList(game);
                if (reason == null)
                {
                    reason = DownloadAndClean(game, logger);
                }
                if (reason != null)
                {
                    Say(logger, "sync-failed", reason);
                }
            }
            catch (Exception ex)
            {
                Say(logger, "sync-failed", ex.Message);
            }
        }

        private static string RequestList(ClientMain game)
        {
            Send(game, int.MaxValue, null);
            if (!SpinWait.SpinUntil(() => ClientModState.ListReceived, WaitMs))
            {
                return $"the server sent no mod list within {WaitMs / 1000} s.";
            }
            return ClientModState.Error;
        }

        private static string DownloadAndClean(ClientMain game, ILogger logger)
        {
            var needed = ClientModDownloader.ModsNeeded(ClientModState.ModsInstallPath, ClientModState.ServerMods, logger);
            string failure = null;
            if (needed.Count == 0)
            {
                Say(logger, "sync-none");
            }
            else
            {
                Say(logger, "sync-needed", needed.Count, ClientModState.ServerMods.Length);
                ClientModState.HoldIdentification = true;
                try
                {
                    failure = Download(game, logger, needed);
                }
                finally
                {
                    // A chunked download that failed is no longer current either, so the network
                    // tick goes back to one packet a call.
                    ClientModState.HoldIdentification = false;
                    ClientModState.CurrentMod = null;
                }
            }

            // Every download has ended here, so none is writing a .part file that this deletes.
            OldModCleaner.Run(ClientModState.ModsInstallPath, ClientModState.ServerModVersions, line => logger.Notification("[norvirel] {0}", line));
            if (failure == null && needed.Count > 0)
            {
                Say(logger, "sync-done", ClientModState.CompletedCount);
            }
            return failure;
        }

        /// <summary>
        /// The mods that the CDN has go over HTTPS first, a few at once; the rest come in chunks,
        /// one after another. The first failure ends the downloads and is returned.
        /// </summary>
        private static string Download(ClientMain game, ILogger logger, List<ServerModDownloadInfo> needed)
        {
            var manifest = CdnManifest.Fetch(line => logger.Notification("[norvirel] {0}", line));
            var viaHttp = needed.Where(m => manifest?.Match(m) != null).ToList();
            var started = 0;
            string failure = null;
            using var stop = new CancellationTokenSource();

            Parallel.ForEachAsync(viaHttp, new ParallelOptions { MaxDegreeOfParallelism = HttpModDownloader.ParallelDownloads }, async (mod, _) =>
            {
                if (stop.IsCancellationRequested)
                {
                    return;
                }

                string reason;
                try
                {
                    Say(logger, "sync-start", mod.Filename, Interlocked.Increment(ref started), needed.Count);
                    ClientModDownloader.BeginHttp(mod);
                    reason = await HttpModDownloader.DownloadAsync(Cdn.ObjectUrl(manifest.Match(mod).FileKey),
                        ClientModDownloader.PartialPath(mod), mod.SizeBytes, mod.Sha256, null, stop.Token);
                    reason ??= ClientModDownloader.Finalize(mod);
                }
                catch (Exception ex)
                {
                    reason = mod.Filename + ": " + ex.Message;
                }

                if (reason == null)
                {
                    Interlocked.Increment(ref ClientModState.CompletedCount);
                }
                else if (Interlocked.CompareExchange(ref failure, reason, null) == null)
                {
                    stop.Cancel();
                }
            }).GetAwaiter().GetResult();

            if (failure != null)
            {
                return failure;
            }

            foreach (var mod in needed.Except(viaHttp))
            {
                Say(logger, "sync-start", mod.Filename, ++started, needed.Count);
                var reason = DownloadInChunks(game, mod);
                if (reason != null)
                {
                    return reason;
                }
                ClientModState.CompletedCount++;
            }
            return null;
        }

        private static string DownloadInChunks(ClientMain game, ServerModDownloadInfo mod)
        {
            try
            {
                ClientModDownloader.Begin(mod);
                for (var chunk = 0; chunk < mod.TotalChunks; chunk++)
                {
                    ClientModState.ResetChunkWait();
                    Send(game, 2, ByteSerializer.ToBytes(new ModChunkRequest { Index = mod.Index, Chunk = chunk }));
                    if (!ClientModState.WaitForChunk(WaitMs))
                    {
                        return ClientModState.Error ?? $"{mod.Filename}: chunk {chunk} did not come within {WaitMs / 1000} s.";
                    }
                }
                return ClientModDownloader.Finalize(mod);
            }
            catch (Exception ex)
            {
                return mod.Filename + ": " + ex.Message;
            }
        }

        private static void Send(ClientMain game, int messageId, byte[] data)
        {
            game.SendPacketClient(new Packet_Client
            {
                CustomPacket = new Packet_CustomPacket { ChannelId = int.MaxValue, MessageId = messageId, Data = data }
            });
        }

        private static void Say(ILogger logger, string key, params object[] args)
        {
            logger.Notification("[norvirel] {0}", Lang.Get("norvirel:" + key, args));
        }
    }
}
