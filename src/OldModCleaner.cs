/*
 * Sweeps one install folder once. It deletes every .part file and every zip whose modinfo.json
 * names a mod the server runs at a different version, and it counts the outcomes in Result. Each
 * decision rests on the modid and version inside the archive and on the modid-to-version map the
 * caller passes. With an empty map, only .part files go. Because every .part file is deleted, the
 * sweep must not overlap a download that is writing one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Newtonsoft.Json;

namespace norvirel;

/// <summary>
/// Deletion of mod archives left behind by old installs.
///
/// Archives are identified by the modid in their modinfo.json, not by file name. A zip whose
/// modid the server runs at another version is deleted; a zip that cannot be read, names no
/// modid, or names a mod the server does not run is kept. Leftover .part files are deleted
/// unconditionally.
/// </summary>
public static class OldModCleaner
{
    public sealed class Result
    {
        public int Deleted { get; set; }
        public int Failed { get; set; }
        public int Kept { get; set; }
    }

    /// Pause before the second delete attempt.
    private const int RetryDelayMs = 250;

    public static Result Run(string installPath, IReadOnlyDictionary<string, string> serverVersions, Action<string> log)
    {
        var result = new Result();
        // A missing folder is not an error; all counts stay zero.
        if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
        {
            return result;
        }

        string[] files;
        try
        {
            // Only the top level is listed, so subfolders are left alone.
            files = Directory.GetFiles(installPath);
        }
        catch (Exception ex)
        {
            log?.Invoke("cleanup: cannot list " + installPath + ": " + ex.Message);
            result.Failed++;
            return result;
        }

        foreach (var path in files)
        {
            var name = Path.GetFileName(path);
            // Tested before the .zip check, so "x.zip.part" counts as a leftover download and is
            // deleted.
            if (name.EndsWith(ClientModDownloader.PartSuffix, StringComparison.OrdinalIgnoreCase))
            {
                if (Remove(path, log))
                {
                    result.Deleted++;
                }
                else
                {
                    result.Failed++;
                }
                continue;
            }

            if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var info = ReadModinfo(path, log);
            // A zip is kept when it is unreadable, names no modid, names a mod the server does not
            // run, or carries exactly the server's version. Versions compare ordinally, so "1.0"
            // against "1.0.0" deletes the archive, and so does a zip with a modid but no version.
            if (info == null
                || string.IsNullOrEmpty(info.Modid)
                || !serverVersions.TryGetValue(info.Modid, out var serverVersion)
                || string.Equals(info.Version, serverVersion, StringComparison.Ordinal))
            {
                result.Kept++;
                continue;
            }

            if (Remove(path, log))
            {
                result.Deleted++;
                log?.Invoke($"cleanup: deleted {name} (v{info.Version}); the server runs v{serverVersion}");
            }
            else
            {
                result.Failed++;
            }
        }

        return result;
    }

    private static ModinfoJson ReadModinfo(string zipPath, Action<string> log)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var entry = zip.GetEntry("modinfo.json");
            if (entry == null)
            {
                log?.Invoke("cleanup: " + Path.GetFileName(zipPath) + " has no modinfo.json, kept");
                return null;
            }
            using var reader = new StreamReader(entry.Open());
            // Malformed JSON throws into the catch below and a literal null returns null; both
            // keep the file.
            return JsonConvert.DeserializeObject<ModinfoJson>(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            log?.Invoke("cleanup: cannot read " + Path.GetFileName(zipPath) + ", kept: " + ex.Message);
            return null;
        }
    }

    private static bool Remove(string path, Action<string> log)
    {
        // Two attempts with a 250 ms pause between them; only the second failure is logged, and
        // the caller counts it as Failed.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                if (attempt == 0)
                {
                    Thread.Sleep(RetryDelayMs);
                    continue;
                }
                log?.Invoke("cleanup: cannot delete " + Path.GetFileName(path) + ", left in place: " + ex.Message);
                return false;
            }
        }
        return false;
    }
}
