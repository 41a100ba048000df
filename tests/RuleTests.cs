/*
 * The rules that the jobs rest on, each called as the mod calls it, with no mod system running.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Common;
using Xunit;

namespace norvirel.Tests
{
    /// <summary>
    /// Each test gets its own temp folder as the data path and a reset ClientModState, and Dispose
    /// deletes the folder. The tests run one at a time because both are process-wide.
    /// </summary>
    public sealed class RuleTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("norvirel-").FullName;

        public RuleTests()
        {
            GamePaths.DataPath = dir;
            ClientModState.Reset();
            // Downloads for a server go into one folder per server under the data path. Here that
            // folder is named host.
            ClientModState.ModsInstallPath = Path.Combine(dir, "ModsByServer", "host");
            Log.Clear();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// One chunk at index 0 covers any data up to one chunk in size. Finalize returns null when
        /// the install succeeds and an error text when it fails.
        /// </summary>
        private static string Install(ServerModDownloadInfo mod, byte[] data)
        {
            ClientModDownloader.Begin(mod);
            ClientModDownloader.StoreChunk(mod, 0, data);
            return ClientModDownloader.Finalize(mod);
        }

        [Fact]
        public void CdnUrlsJoinTheBaseFromTheEnvironmentWithOneSlash()
        {
            Environment.SetEnvironmentVariable(Cdn.BaseUrlEnvVar, null);
            // With the variable unset, the default base URL is used.
            Assert.Equal(Cdn.DefaultBaseUrl, Cdn.BaseUrl);

            // Spaces and extra trailing slashes are trimmed from the base. Leading slashes on the
            // key are dropped, so exactly one slash joins them.
            Environment.SetEnvironmentVariable(Cdn.BaseUrlEnvVar, " http://cdn.test/mods// ");
            Assert.Equal("http://cdn.test/mods/manifest.json", Cdn.ManifestUrl);
            Assert.Equal("http://cdn.test/mods/a.zip", Cdn.ObjectUrl("//a.zip"));
            Assert.Equal("http://cdn.test/mods/a.zip", Cdn.ObjectUrl("a.zip"));
            Environment.SetEnvironmentVariable(Cdn.BaseUrlEnvVar, null);
        }

        [Fact]
        public void ManifestMatchesOnlyAnEntryThatAgreesInEveryFieldAndHasAKey()
        {
            var mod = Game.Mod("a.zip", [1, 2, 3], "moda", "1.0");
            // By default each field agrees with the mod. Modid and hash are upper-cased, which
            // shows the match ignores case in both.
            CdnModEntry Entry(string modid = "MODA", string version = "1.0", long size = 3, string sha = null, string key = "k/a.zip") => new()
            {
                Modid = modid, Version = version, Size = size, Sha256 = sha ?? mod.Sha256.ToUpperInvariant(), FileKey = key
            };

            // Each entry differs in one field: modid, version, size, hash, or an empty key.
            // Version 1.0.0 does not match 1.0, so versions are compared as strings.
            Assert.Null(new CdnManifest { Mods = [Entry(modid: "modb"), Entry(version: "1.0.0"), Entry(size: 4), Entry(sha: "00"), Entry(key: "")] }.Match(mod));
            var right = Entry();
            // A null entry and an entry with an empty key are skipped. The first full match is
            // returned, not the equal one after it.
            Assert.Same(right, new CdnManifest { Mods = [null, Entry(key: ""), right, Entry()] }.Match(mod));
        }

        [Fact]
        public void DownloaderRefusesNamesWithAFolderAndChunksOutsideTheFile()
        {
            // A name with a folder part, or a name that is only "..", throws before any path is
            // built.
            foreach (var name in new[] { "sub/a.zip", "../a.zip", ".." })
            {
                Assert.Throws<ArgumentException>(() => ClientModDownloader.FinalPath(Game.Mod(name, [1])));
            }

            // 3,000,000 bytes gives (3,000,000 + 2,097,151) / 2,097,152 = 2 chunks, so the valid
            // indexes are 0 and 1.
            var mod = Game.Mod("a.zip", new byte[3_000_000]);
            ClientModDownloader.Begin(mod);
            Assert.Throws<ArgumentOutOfRangeException>(() => ClientModDownloader.StoreChunk(mod, -1, [1]));
            Assert.Throws<ArgumentOutOfRangeException>(() => ClientModDownloader.StoreChunk(mod, 2, [1]));
            // Chunk 1 starts at byte 2,097,152. Adding 1,000,000 bytes would end at 3,097,152,
            // past the 3,000,000-byte file.
            Assert.Throws<ArgumentOutOfRangeException>(() => ClientModDownloader.StoreChunk(mod, 1, new byte[1_000_000]));
        }

        [Fact]
        public void FinalizeChecksSizeAndHashThenRecordsAndReplacesTheEarlierArchive()
        {
            byte[] data = [1, 2, 3, 4];
            var mod = Game.Mod("m-2.zip", data, version: "2");
            // Finalize without Begin returns an error instead of throwing.
            Assert.Contains("never started", ClientModDownloader.Finalize(mod));

            ClientModDownloader.Begin(mod);
            ClientModDownloader.StoreChunk(mod, 0, [1, 2, 3]);
            // 3 of 4 bytes fails the size check, and the part file is deleted on that failure.
            Assert.Contains("got 3 bytes", ClientModDownloader.Finalize(mod));
            Assert.False(File.Exists(ClientModDownloader.PartialPath(mod)));

            ClientModDownloader.Begin(mod);
            ClientModDownloader.StoreChunk(mod, 0, [1, 2, 3, 5]);
            // The right size with a wrong byte fails the hash check, and the part file is deleted
            // here too.
            Assert.Contains("SHA-256", ClientModDownloader.Finalize(mod));
            Assert.False(File.Exists(ClientModDownloader.PartialPath(mod)));

            var earlier = Game.Mod("m-1.zip", [9], version: "1");
            // m-1 and m-2 share modid m, so installing m-2 deletes m-1.zip.
            Assert.Null(Install(earlier, [9]));
            Assert.Null(Install(mod, data));
            Assert.Null(ClientModState.CurrentMod);
            Assert.Equal(data, File.ReadAllBytes(ClientModDownloader.FinalPath(mod)));
            Assert.False(File.Exists(ClientModDownloader.FinalPath(earlier)));
            // The record is written under the data path's norvirel folder and lists the new file
            // name.
            Assert.Contains("\"m-2.zip\"", File.ReadAllText(Path.Combine(dir, "norvirel", "host.json")));
        }

        [Fact]
        public void ModsNeededLeavesOutLoadedRecordedAndSameVersionGlobalMods()
        {
            var loaded = Game.Mod("loaded.zip", [1], "loaded", "1");
            // A mod counts as loaded when its modid@version is in LocalMods.
            ClientModState.LocalMods = ["loaded@1"];
            var recorded = Game.Mod("recorded.zip", [2], "recorded");
            Assert.Null(Install(recorded, [2]));
            // The global mods folder holds global at 1 and older at 0.9.
            Game.Zip(GamePaths.DataPathMods, "global.zip", "global", "1");
            Game.Zip(GamePaths.DataPathMods, "older.zip", "older", "0.9");
            var global = Game.Mod("global.zip", [3], "global", "1");
            var older = Game.Mod("older.zip", [4], "older", "1");
            var fresh = Game.Mod("fresh.zip", [5], "fresh");
            Game.Zip(dir, "outside.zip", "outside", "1");
            // A name that climbs out of the install folder is still returned as needed. A zip of
            // that modid and version sits at the data path's root.
            var outside = Game.Mod("../outside.zip", [6], "outside", "1");

            var needed = ClientModDownloader.ModsNeeded(ClientModState.ModsInstallPath, [loaded, recorded, global, older, fresh, outside]);
            // Only mods found in none of the three places remain, in the order given.
            Assert.Equal([older, fresh, outside], needed);
        }

        [Fact]
        public void CleanerDeletesPartFilesAndOtherVersionsOfTheServersMods()
        {
            var folder = Path.Combine(dir, "install");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "a.zip.part"), "half");
            var other = Game.Zip(folder, "old.zip", "served", "1.0");
            var same = Game.Zip(folder, "same.zip", "kept", "2.0");
            var unknown = Game.Zip(folder, "unknown.zip", "unknown", "1.0");
            var broken = Path.Combine(folder, "broken.zip");
            File.WriteAllText(broken, "not a zip");

            // old.zip holds served at 1.0 while 1.0.0 is served. The strings differ, so the
            // archive is deleted along with the part file, giving 2. same.zip matches its served
            // version. unknown.zip's modid is not served. broken.zip cannot be read. All three are
            // kept, giving 3.
            var result = OldModCleaner.Run(folder, new System.Collections.Generic.Dictionary<string, string> { ["served"] = "1.0.0", ["kept"] = "2.0" }, null);
            Assert.Equal(2, result.Deleted);
            Assert.Equal(3, result.Kept);
            Assert.False(File.Exists(other));
            Assert.True(File.Exists(same) && File.Exists(unknown) && File.Exists(broken));
            Assert.False(File.Exists(Path.Combine(folder, "a.zip.part")));
        }

        [Fact]
        public async Task HttpDownloadVerifiesAndLeavesNoPartFileOnFailure()
        {
            using var cdn = new CdnServer();
            byte[] data = [1, 2, 3, 4, 5];
            cdn.Files["a.zip"] = data;
            var part = Path.Combine(dir, "a.zip.part");

            // Success returns null and leaves the verified bytes at the part path.
            Assert.Null(await HttpModDownloader.DownloadAsync(cdn.BaseUrl + "a.zip", part, 5, Game.Sha256(data), null, CancellationToken.None));
            Assert.Equal(data, File.ReadAllBytes(part));

            // A 404 returns an error naming the status and leaves no part file.
            Assert.Contains("HTTP 404", await HttpModDownloader.DownloadAsync(cdn.BaseUrl + "b.zip", part, 5, Game.Sha256(data), null, CancellationToken.None));
            Assert.False(File.Exists(part));
            // A stale part file from earlier is removed when the size check fails.
            File.WriteAllText(part, "stale");
            // The server announces 5 bytes against the 6 expected, so the download fails.
            Assert.Contains("announces 5 bytes", await HttpModDownloader.DownloadAsync(cdn.BaseUrl + "a.zip", part, 6, Game.Sha256(data), null, CancellationToken.None));
            Assert.False(File.Exists(part));
            // The right size with a wrong hash fails and the part file is removed.
            Assert.Contains("SHA-256", await HttpModDownloader.DownloadAsync(cdn.BaseUrl + "a.zip", part, 5, Game.Sha256([1]), null, CancellationToken.None));
            Assert.False(File.Exists(part));
        }

        [Fact]
        public void DiagLinesFollowOneModLoaderCycle()
        {
            // Running the mod's module constructor puts its diagnostic patches in place before
            // this ModLoader runs.
            RuntimeHelpers.RunModuleConstructor(typeof(DiagPatches).Module.ModuleHandle);
            var folder = Path.Combine(dir, "mods");
            Game.Zip(folder, "a.zip", "a", "1.0");
            Game.Zip(folder, "b.zip", "b", "1.0");

            var loader = new ModLoader(new CoreApi { Logger = new ConsoleLogger("Server") }, EnumAppSide.Server, folder);
            loader.LoadMods(loader.LoadModInfos(), ["b@1.0"]);
            Assert.Contains("[norvirel] [Server] collected: 2 collected mod(s), 0 not enabled", Log.Text);
            Assert.Contains("[norvirel] [Server] disable step got 1 identifier(s): b@1.0", Log.Text);
            Assert.Contains("[norvirel] [Server] disable step left not enabled: modid=b version=1.0", Log.Text);
            Assert.Contains("[norvirel] [Server] verify kept 1 of 2 collected mod(s)", Log.Text);
            Assert.Contains("[norvirel] [Server] verify dropped modid=b", Log.Text);
            Assert.Contains("[norvirel] [Server] final: 2 collected mod(s), 1 not enabled", Log.Text);
        }
    }
}
