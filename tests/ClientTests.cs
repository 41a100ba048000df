/*
 * The client's jobs, each through a join of a stand-in client to a stand-in server in one
 * process, with this mod installed on both.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Vintagestory.API.Config;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.ModDb;
using Xunit;

namespace norvirel.Tests
{
    /// <summary>
    /// Each test builds a Game: fresh temp folders with this build installed on both sides. It then
    /// reads the client's results from the shared console log and from files. ClientModState is
    /// process-wide, so a test that sets it resets it before it ends.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// A client whose sync found nothing to download, with its network thread stopped so that
        /// a test can tick it.
        /// </summary>
        private static ClientMain JoinedWithNothingToServe(Game game)
        {
            // Until a test adds zips, the server's mods folder holds only this build, which the
            // client already has. The sync therefore ends without a download.
            game.StartServer();
            var client = game.Join();
            // Waiting for the sync's last line ensures the join's work is over before Disconnect
            // stops the network thread. The caller can then tick the client by hand.
            Log.WaitFor("All of the server's mods are installed already.");
            client.Disconnect();
            return client;
        }

        [Fact]
        public void JoinDownloadsTheNeededModsInChunksOnceAndRecordsThem()
        {
            using var cdn = new CdnServer();
            using var game = new Game();
            var small = Game.Zip(game.ServerMods, "small.zip", "small", "1.0.0");
            // 2,500,000 stored bytes plus the zip's own overhead needs (size + 2,097,151) /
            // 2,097,152 = 2 chunks, so this mod crosses a chunk boundary.
            var large = Game.Zip(game.ServerMods, "large.zip", "large", "2.0.0", 2_500_000);
            game.StartServer();

            game.Join();
            Log.WaitFor("2 mod(s) installed. Rejoin the server to load them.");
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(game.InstallPath, "small.zip")));
            Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(Path.Combine(game.InstallPath, "large.zip")));
            // The record of installed archives lives under the client data folder, one JSON file
            // per server, here localhost.
            var record = File.ReadAllText(Path.Combine(game.ClientData, "norvirel", "localhost.json"));
            Assert.Contains("\"large.zip\"", record);
            Assert.Contains("\"small.zip\"", record);

            // The log is cleared so the check below sees only the second join. Join disconnects
            // the first client itself.
            Log.Clear();
            game.Join();
            Log.WaitFor("All of the server's mods are installed already.");
            // The record from the first join makes both mods count as installed, so nothing is
            // fetched again.
            Assert.DoesNotContain("Downloading", Log.Text);
        }

        [Fact]
        public void ModThatTheCdnManifestMatchesComesOverHttpTheOtherInChunks()
        {
            using var cdn = new CdnServer();
            using var game = new Game();
            var viaCdn = Game.Zip(game.ServerMods, "cdn.zip", "cdnmod", "1.0.0");
            Game.Zip(game.ServerMods, "chunked.zip", "chunked", "1.0.0");
            var bytes = File.ReadAllBytes(viaCdn);
            // The manifest entry agrees with the zip in modid, version, size and hash and has a
            // key, so the manifest matches it. The other mod has no entry and falls back to
            // chunks.
            cdn.Files["objects/cdn.zip"] = bytes;
            cdn.Files["manifest.json"] = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new CdnManifest
            {
                Mods =
                [
                    new CdnModEntry
                    {
                        Modid = "cdnmod", Version = "1.0.0", FileName = "cdn.zip", Size = bytes.Length, FileKey = "objects/cdn.zip",
                        Sha256 = Game.Sha256(bytes)
                    }
                ]
            }));
            game.StartServer();

            game.Join();
            Log.WaitFor("2 mod(s) installed.");
            // The CdnServer notes each path asked for, which shows that the object was fetched
            // over HTTP.
            Assert.Contains("objects/cdn.zip", cdn.Requests);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(game.InstallPath, "cdn.zip")));
            Assert.True(File.Exists(Path.Combine(game.InstallPath, "chunked.zip")));
            // Only the chunked mod was asked of the server, in its one chunk.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(Log.Text, "asked for a chunk"));
        }

        [Fact]
        public void AfterTheDownloadsOutdatedArchivesAndPartFilesAreSwept()
        {
            using var cdn = new CdnServer();
            using var game = new Game();
            Game.Zip(game.ServerMods, "small.zip", "small", "1.0.0");
            // The identification lists this mod, norvirel, at 1.1.0.
            var outdated = Game.Zip(game.InstallPath, "norvirel-old.zip", "norvirel", "1.0.0");
            // The server does not serve this modid, so the sweep leaves the archive alone.
            var kept = Game.Zip(game.InstallPath, "other.zip", "other", "1.0.0");
            // A part file is swept whatever its name.
            var part = Path.Combine(game.InstallPath, "gone.zip.part");
            File.WriteAllText(part, "half");
            game.StartServer();

            game.Join();
            Log.WaitFor("1 mod(s) installed.");
            Assert.False(File.Exists(outdated));
            Assert.False(File.Exists(part));
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void IdentificationIsCapturedAlwaysAndWithheldFromTheGameWhileHeld()
        {
            using var game = new Game();
            var client = JoinedWithNothingToServe(game);
            // The identification is encoded as the server would queue it, so it can be fed to the
            // client again.
            var identification = Game.Encode(game.Server.CreatePacketIdentification());

            Log.Clear();
            // Emptying the map before each tick shows that this tick alone filled it.
            ClientModState.ServerModVersions = new Dictionary<string, string>();
            // While held, the packet is read for its mod versions but not passed on. The game's
            // "Got packet 1" line then stays absent.
            ClientModState.HoldIdentification = true;
            client.ReceivedPackets.Enqueue(identification);
            // With the network thread stopped, this tick runs on the test thread and reads from
            // ReceivedPackets.
            client.NetworkProcess.OnSeperateThreadGameTick(0);
            Assert.DoesNotContain("Got packet 1", Log.Text);
            Assert.Equal("1.1.0", ClientModState.ServerModVersions["norvirel"]);

            ClientModState.ServerModVersions = new Dictionary<string, string>();
            ClientModState.HoldIdentification = false;
            client.ReceivedPackets.Enqueue(identification);
            client.NetworkProcess.OnSeperateThreadGameTick(0);
            Assert.Contains("Got packet 1", Log.Text);
            Assert.Equal("1.1.0", ClientModState.ServerModVersions["norvirel"]);
        }

        [Fact]
        public void NetworkTickReadsManyPacketsOnlyWhileAModDownloads()
        {
            using var game = new Game();
            var client = JoinedWithNothingToServe(game);
            // The packet carries no data; only the number of packets read per tick is measured.
            var packet = Game.Encode(new Packet_Server { Id = 4 });

            for (var i = 0; i < 3; i++)
            {
                client.ReceivedPackets.Enqueue(packet);
            }
            client.NetworkProcess.OnSeperateThreadGameTick(0);
            // With no download running, one tick reads one packet, so 2 of 3 remain.
            Assert.Equal(2, client.ReceivedPackets.Count);

            // A mod in progress makes one tick drain the whole queue. CurrentMod goes back to null
            // at once so that later ticks read one packet again.
            ClientModState.CurrentMod = Game.Mod("x.zip", [1]);
            client.NetworkProcess.OnSeperateThreadGameTick(0);
            ClientModState.CurrentMod = null;
            Assert.Empty(client.ReceivedPackets);
        }

        [Fact]
        public void ModLangStringsAreLoadedAtTheStart()
        {
            using var game = new Game();
            JoinedWithNothingToServe(game);

            // The mod's lang file is loaded at the start, so the key formats its count argument.
            Assert.Equal("3 mod(s) installed. Rejoin the server to load them.", Lang.Get("norvirel:sync-done", 3));
        }

        [Fact]
        public async Task ModBrowserOpensOnlyForMissingModsAndNoModsAreNotFetched()
        {
            using var game = new Game();
            var client = JoinedWithNothingToServe(game);
            // The screen's exit path is private, so it is reached by reflection.
            var exit = typeof(GuiScreenConnectingToServer).GetMethod("exitToDisconnectScreen", BindingFlags.Instance | BindingFlags.NonPublic);

            Log.Clear();
            client.disconnectAction = "trydownloadmods";
            client.disconnectMissingMods = [];
            exit.Invoke(new GuiScreenConnectingToServer(client), null);
            // An empty missing-mods list does not open the mod browser.
            Assert.DoesNotContain("mod browser", Log.Text);

            client.disconnectAction = "trydownloadmods";
            client.disconnectMissingMods = ["missing@1.0.0"];
            exit.Invoke(new GuiScreenConnectingToServer(client), null);
            Assert.Contains("mod browser", Log.Text);
            Assert.Contains("[ModDb] asked for: missing@1.0.0", Log.Text);

            Log.Clear();
            // An empty list completes at once with null and makes no ModDb request.
            var answer = ModDbUtil.FetchModInstallInformation([]);
            Assert.True(answer.IsCompletedSuccessfully);
            Assert.Null(await answer);
            Assert.DoesNotContain("[ModDb]", Log.Text);
        }

        [Fact]
        public void StrayChunkSetsErrorAndEndsTheSync()
        {
            using var game = new Game();
            Game.Zip(game.ServerMods, "small.zip", "small", "1.0.0");
            game.StartServer();
            // This chunk belongs to no download the client started.
            var stray = ByteSerializer.ToBytes(new ModChunkPacket
            {
                Index = 0, Chunk = 0, TotalChunks = 1, FileName = "small.zip", Sha256 = "", Data = [1]
            });

            // Read before the list: no download is running yet.
            var client = game.Join(Game.Encode(1, stray));
            // The sync stops with this error before any download begins.
            Log.WaitFor("The mod download stopped: a chunk of small.zip arrived with no download in progress.");
            Assert.DoesNotContain("Downloading", Log.Text);
            client.Disconnect();

            // The error is cleared and another mod is set in progress, so the second case reaches
            // the name check.
            ClientModState.Error = null;
            ClientModState.CurrentMod = Game.Mod("other.zip", [1]);
            client.ReceivedPackets.Enqueue(Game.Encode(1, stray));
            client.NetworkProcess.OnSeperateThreadGameTick(0);
            ClientModState.CurrentMod = null;
            // A chunk whose file name differs from the mod in progress sets an error that names
            // both files.
            Assert.Equal("a chunk of small.zip arrived while other.zip was downloading.", ClientModState.Error);
        }
    }
}
