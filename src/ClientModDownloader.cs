/*
 * Installs mods into the per-server install folder and decides which of the server's mods still
 * have to be fetched. ModsNeeded filters the server list against loaded mods, a per-folder JSON
 * record and copies in the global mods folder. A chunked download runs Begin, then StoreChunk per
 * chunk into the .part file, then Finalize. An HTTPS download runs BeginHttp, leaves the writing
 * to another routine, then runs Finalize. Finalize verifies the file, moves it into place, updates
 * the record under ManifestLock and removes the older archive of the same mod;
 * ClientModState.ModsInstallPath must be set before any of this.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace norvirel;

/// <summary>
/// Writes downloaded mods into the install folder, checks them against what the server
/// announced, and keeps a per-folder record of which file carries which mod version.
/// </summary>
public static class ClientModDownloader
{
    private const string ManifestFolder = "norvirel";

    public const string PartSuffix = ".part";

    private static readonly object ManifestLock = new object();

    /// <summary>
    /// Shared by all downloads; Begin and BeginHttp both restart it, so ElapsedSeconds counts from
    /// the most recent start.
    /// </summary>
    private static readonly Stopwatch Clock = new Stopwatch();

    public static string FinalPath(ServerModDownloadInfo mod)
    {
        // A name with any directory part, such as "sub/x.zip" or "../x.zip", throws here instead
        // of being combined with the install folder.
        if (!IsPlainFileName(mod.Filename))
        {
            throw new ArgumentException($"{mod.Filename} is not a plain file name", nameof(mod));
        }
        return Path.Combine(ClientModState.ModsInstallPath, mod.Filename);
    }

    private static bool IsPlainFileName(string name)
    {
        // Path.GetFileName strips everything up to the last separator, so equality holds only for
        // a bare name. "." and ".." pass that test and are refused separately.
        return !string.IsNullOrEmpty(name)
            && name != "."
            && name != ".."
            && Path.GetFileName(name) == name;
    }

    public static string PartialPath(ServerModDownloadInfo mod)
    {
        return FinalPath(mod) + PartSuffix;
    }

    /// <summary>
    /// The server's mods that are neither loaded, nor recorded as installed in this folder,
    /// nor present at the same version in the global mods folder.
    /// </summary>
    public static List<ServerModDownloadInfo> ModsNeeded(string installPath, ServerModDownloadInfo[] serverMods, ILogger logger = null)
    {
        var manifest = LoadManifest(installPath);
        var needed = new List<ServerModDownloadInfo>();
        foreach (var mod in serverMods)
        {
            // LocalMods holds "modid@version" keys, so a loaded mod at another version does not
            // count.
            if (ClientModState.LocalMods.Contains(mod.Modid + "@" + mod.Version))
            {
                continue;
            }

            // A recorded install is accepted only if its file name and version both match and the
            // file still exists, so a deleted archive is fetched again.
            if (manifest.TryGetValue(mod.Modid, out var entry)
                && entry.Filename == mod.Filename
                && entry.Version == mod.Version
                && File.Exists(Path.Combine(installPath, entry.Filename)))
            {
                continue;
            }

            // The global copy is looked up under the server's file name, if it is a plain name.
            if (IsPlainFileName(mod.Filename) && GlobalCopyCarriesVersion(Path.Combine(GamePaths.DataPathMods, mod.Filename), mod, logger))
            {
                continue;
            }

            needed.Add(mod);
        }
        return needed;
    }

    private static bool GlobalCopyCarriesVersion(string path, ServerModDownloadInfo mod, ILogger logger)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        string version;
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry("modinfo.json");
            if (entry == null)
            {
                Unreadable(logger, path);
                return false;
            }
            using var reader = new StreamReader(entry.Open());
            version = JsonConvert.DeserializeObject<ModinfoJson>(reader.ReadToEnd())?.Version;
        }
        catch (Exception ex)
        {
            Unreadable(logger, path);
            logger?.Warning("[norvirel] reason: {0}", ex.Message);
            return false;
        }

        // A missing modinfo.json, an unreadable zip or an empty version all count as missing, so
        // the mod gets downloaded.
        if (string.IsNullOrEmpty(version))
        {
            Unreadable(logger, path);
            return false;
        }

        if (version == mod.Version)
        {
            return true;
        }

        logger?.Notification("[norvirel] global copy {0} is v{1}, server offers v{2}, will download", path, version, mod.Version);
        return false;
    }

    private static void Unreadable(ILogger logger, string path)
    {
        logger?.Warning("[norvirel] could not read version from global copy {0}, treating as missing", path);
    }

    public static void Begin(ServerModDownloadInfo mod)
    {
        // Deletes a stale .part file from an earlier attempt, so chunk writes start from an empty
        // file. The chunk count and CurrentMod are then set for the network thread.
        Directory.CreateDirectory(ClientModState.ModsInstallPath);
        var partial = PartialPath(mod);
        if (File.Exists(partial))
        {
            File.Delete(partial);
        }
        ClientModState.ChunksStored = 0;
        ClientModState.CurrentMod = mod;
        Clock.Restart();
    }

    public static void BeginHttp(ServerModDownloadInfo mod)
    {
        // Does the same cleanup as Begin but leaves the chunk state in ClientModState alone.
        Directory.CreateDirectory(ClientModState.ModsInstallPath);
        var partial = PartialPath(mod);
        if (File.Exists(partial))
        {
            File.Delete(partial);
        }
        Clock.Restart();
    }

    public static double ElapsedSeconds => Clock.Elapsed.TotalSeconds;

    public static void StoreChunk(ServerModDownloadInfo mod, int chunk, byte[] data)
    {
        // With TotalChunks 4, only chunks 0 to 3 are accepted.
        if (chunk < 0 || chunk >= mod.TotalChunks)
        {
            throw new ArgumentOutOfRangeException(nameof(chunk), $"chunk {chunk} outside 0..{mod.TotalChunks - 1}");
        }

        // Chunks are 2 MiB each.
        var offset = chunk * PatchServerNetwork.ChunkSize;
        // Chunk 3 starts at 3 × 2097152 = 6291456; with SizeBytes 7000000, its data may be at most
        // 708544 bytes.
        if (offset + data.Length > mod.SizeBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(data), $"chunk {chunk} runs past the end of {mod.Filename}");
        }

        // OpenOrCreate keeps bytes already written, so chunks may arrive in any order and each
        // lands at its own offset; a repeated chunk overwrites the same range.
        using var stream = new FileStream(PartialPath(mod), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        stream.Seek(offset, SeekOrigin.Begin);
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Checks the .part file against the announced size and hash, moves it into place and
    /// records it. Returns null on success, or a short reason on failure.
    /// </summary>
    public static string Finalize(ServerModDownloadInfo mod)
    {
        var partial = PartialPath(mod);
        var finalPath = FinalPath(mod);
        var installPath = ClientModState.ModsInstallPath;
        if (!File.Exists(partial))
        {
            return mod.Filename + ": the download never started.";
        }

        // Size is checked before the hash, so a short file is rejected without being read. Either
        // failure deletes the .part file so the next attempt starts clean.
        var size = new FileInfo(partial).Length;
        if (size != mod.SizeBytes)
        {
            TryDelete(partial);
            return $"{mod.Filename}: got {size} bytes, the server announced {mod.SizeBytes}.";
        }

        // The whole file is read into memory once to be hashed.
        var digest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(partial))).ToLowerInvariant();
        if (!string.Equals(digest, mod.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(partial);
            return $"{mod.Filename}: SHA-256 is {digest}, the server announced {mod.Sha256}.";
        }

        // The record read, the move and the record write share one lock, so parallel finalizations
        // cannot drop each other's entries. The entry read here is the one this install replaces.
        lock (ManifestLock)
        {
            var manifest = LoadManifestUnlocked(installPath);
            manifest.TryGetValue(mod.Modid, out var previous);
            try
            {
                if (File.Exists(finalPath))
                {
                    // File.Move without the overwrite flag throws on an existing target, so a file
                    // of the same name is deleted first.
                    File.Delete(finalPath);
                }
                File.Move(partial, finalPath);
            }
            catch (Exception ex)
            {
                // On this path the .part file stays where it is and the record is not changed.
                return mod.Filename + ": cannot put the file in place, " + ex.Message;
            }

            manifest[mod.Modid] = new ManifestEntry
            {
                Filename = mod.Filename,
                Version = mod.Version,
                Sha256 = mod.Sha256
            };
            SaveManifestUnlocked(installPath, manifest);

            // An earlier version of the same mod under another file name is no longer needed.
            if (previous != null && previous.Filename != mod.Filename && IsPlainFileName(previous.Filename))
            {
                var stale = Path.Combine(installPath, previous.Filename);
                if (File.Exists(stale))
                {
                    TryDelete(stale);
                    TryDelete(stale + PartSuffix);
                }
            }
        }

        ClientModState.CurrentMod = null;
        return null;
    }

    /// <summary>
    /// Delete failures are ignored and callers carry on either way.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static string ManifestPath(string installPath)
    {
        // Each install folder gets its own record named after its last segment: ".../serverA/"
        // trims to "serverA" and maps to serverA.json.
        var folderName = Path.GetFileName(installPath.TrimEnd(Path.DirectorySeparatorChar));
        return Path.Combine(GamePaths.DataPath, ManifestFolder, GamePaths.ReplaceInvalidChars(folderName) + ".json");
    }

    private static Dictionary<string, ManifestEntry> LoadManifest(string installPath)
    {
        lock (ManifestLock)
        {
            return LoadManifestUnlocked(installPath);
        }
    }

    private static Dictionary<string, ManifestEntry> LoadManifestUnlocked(string installPath)
    {
        var path = ManifestPath(installPath);
        if (!File.Exists(path))
        {
            return new Dictionary<string, ManifestEntry>();
        }

        try
        {
            // A missing, empty or corrupt record reads as empty, so every mod is checked again
            // against loaded mods and the global folder.
            return JsonConvert.DeserializeObject<Dictionary<string, ManifestEntry>>(File.ReadAllText(path))
                ?? new Dictionary<string, ManifestEntry>();
        }
        catch
        {
            return new Dictionary<string, ManifestEntry>();
        }
    }

    private static void SaveManifest(string installPath, Dictionary<string, ManifestEntry> manifest)
    {
        lock (ManifestLock)
        {
            SaveManifestUnlocked(installPath, manifest);
        }
    }

    /// <summary>
    /// Callers must hold ManifestLock. The whole dictionary is rewritten on each save.
    /// </summary>
    private static void SaveManifestUnlocked(string installPath, Dictionary<string, ManifestEntry> manifest)
    {
        var path = ManifestPath(installPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonConvert.SerializeObject(manifest, Formatting.Indented));
    }

    private sealed class ManifestEntry
    {
        public string Filename { get; set; } = "";
        public string Version { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }
}
