/*
 * Holds the static state that links packet handling with the download loop during one server join.
 * Reset returns every field to its empty value before a new join. The chunk handshake runs through
 * a manual-reset event: SignalChunk sets it, ResetChunkWait clears it, and WaitForChunk blocks on
 * it. Flags, references and collections are volatile, while the two counters and ModsInstallPath
 * are plain fields.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace norvirel;

/// <summary>
/// State shared between the network thread, which receives packets, and the thread that
/// runs the downloads.
/// </summary>
public static class ClientModState
{
    internal static volatile bool ListReceived;

    /// <summary>
    /// The mod this client is currently downloading in chunks, or null between downloads.
    /// </summary>
    internal static volatile ServerModDownloadInfo CurrentMod;

    /// <summary>
    /// Chunks of the current mod written so far, and the count of mods that finished since
    /// this join began.
    /// </summary>
    internal static int ChunksStored;
    internal static int CompletedCount;

    /// <summary>
    /// Set when the server reports that a download cannot continue; null otherwise.
    /// </summary>
    internal static volatile string Error;

    internal static void Reset()
    {
        ListReceived = false;
        ServerMods = Array.Empty<ServerModDownloadInfo>();
        ServerModVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ModsInstallPath = "";
        CurrentMod = null;
        // Clears a signal left from the previous join, so the first wait cannot return at once.
        ResetChunkWait();
        ChunksStored = 0;
        CompletedCount = 0;
        Error = null;
        HoldIdentification = false;
    }

    internal static void ResetChunkWait()
    {
        // The event stays set until this runs, so the waiter must reset it before asking for the
        // next chunk, or WaitForChunk returns true at once.
        ChunkEvent.Reset();
    }

    internal static void SignalChunk()
    {
        ChunkEvent.Set();
    }

    /// <summary>
    /// Waits for the network thread's signal. False on timeout or when an error was reported.
    /// </summary>
    internal static bool WaitForChunk(int timeoutMs)
    {
        if (!ChunkEvent.Wait(timeoutMs))
        {
            return false;
        }
        // A wake caused by a server error still reports failure, because Error is checked after
        // the signal.
        return Error == null;
    }

    internal static volatile ServerModDownloadInfo[] ServerMods = Array.Empty<ServerModDownloadInfo>();

    internal static volatile HashSet<string> LocalMods = new HashSet<string>();

    /// <summary>
    /// modid -> version the server runs. Empty until the list arrives; cleanup keeps every
    /// archive whose modid is not in here.
    /// </summary>
    internal static volatile Dictionary<string, string> ServerModVersions = new(StringComparer.OrdinalIgnoreCase);

    internal static string ModsInstallPath = "";

    internal static volatile bool HoldIdentification;

    private static readonly ManualResetEventSlim ChunkEvent = new ManualResetEventSlim(false);
}
