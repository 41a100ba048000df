/*
 * The server's half of the mod transfer: on start it lists the mods it serves, the zips it loaded
 * that a client must have, and applies the patches of the norvirel-server category, which answer
 * the client's requests from that list and keep the identification packet from demanding them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace norvirel
{
    /// <summary>
    /// One mod zip that this server hands to its clients.
    /// </summary>
    public class ServerModInfo
    {
        public string Modid { get; init; }

        public string Filename { get; init; }

        public string Version { get; init; }

        public string Description { get; init; }

        public long SizeBytes { get; init; }

        public int TotalChunks { get; init; }

        /// <summary>Lower-case hex of the whole file.</summary>
        public string Sha256 { get; init; }

        public string ZipFilepath { get; init; }
    }

    public class ServerModSyncSystem : ModSystem
    {
        private const string HarmonyId = "norvirel-server";

        /// <summary>
        /// In the loader's order: a mod's position here is the Index that a client sends back.
        /// </summary>
        public List<ServerModInfo> ServedMods { get; } = new();

        public HashSet<string> ServedModids { get; } = new();

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Server;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            foreach (var mod in api.ModLoader.Mods)
            {
                // A mod folder is not one file, so only zips are served.
                if (mod.Info is not { RequiredOnClient: true }
                    || !mod.SourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(mod.SourcePath))
                {
                    continue;
                }

                using var stream = File.OpenRead(mod.SourcePath);
                ServedMods.Add(new ServerModInfo
                {
                    Modid = mod.Info.ModID,
                    Filename = Path.GetFileName(mod.SourcePath),
                    Version = mod.Info.Version,
                    Description = mod.Info.Description,
                    SizeBytes = stream.Length,
                    TotalChunks = (int)((stream.Length + PatchServerNetwork.ChunkSize - 1) / PatchServerNetwork.ChunkSize),
                    Sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                    ZipFilepath = Path.GetFullPath(mod.SourcePath)
                });
                ServedModids.Add(mod.Info.ModID);
            }

            // Harmony's patches are process-wide: a second server in the same process must not add
            // each prefix again.
            if (!Harmony.HasAnyPatches(HarmonyId))
            {
                new Harmony(HarmonyId).PatchCategory(HarmonyId);
            }

            DiagPatches.ReportInstalled(api.Logger);
            api.Logger.Notification("[norvirel] Serving {0} mod(s) to joining clients.", ServedMods.Count);
        }
    }
}
