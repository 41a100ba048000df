/*
 * The server's jobs, through a stand-in server started over a mods folder that holds this mod as
 * a mod folder and zips made here, with a stand-in client's connection reading what it sends.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Vintagestory.Server;
using Xunit;

namespace norvirel.Tests
{
    /// <summary>
    /// Checks how the server offers mod zips to a joining client, through the message ids on its
    /// custom channel. The constructor builds three zips, starts the server and connects one client
    /// whose outgoing packets collect in a queue. Tests read that queue with Next and send requests
    /// with Ask. The identification packet arrives first on connect, so each test reads or drops it
    /// before anything else.
    /// </summary>
    public sealed class ServerTests : IDisposable
    {
        private readonly Game game = new();
        private readonly string small;
        private readonly string large;
        private readonly ServerMain server;
        /// <summary>
        /// Holds one byte array per packet the server sent to the client, oldest first.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> received = new();
        private readonly ConnectedClient client;

        public ServerTests()
        {
            small = Game.Zip(game.ServerMods, "a-small.zip", "small", "1.0.0");
            large = Game.Zip(game.ServerMods, "b-large.zip", "large", "2.0.0", 2_500_000);
            // This zip is not required on clients, so it is left out of the served list. That is
            // why only two mods are counted and listed.
            Game.Zip(game.ServerMods, "c-optional.zip", "optional", "1.0.0", requiredOnClient: false);
            server = game.StartServer();
            client = server.Connect("tester", received);
        }

        public void Dispose()
        {
            game.Dispose();
        }

        /// <summary>
        /// Fails the test if the server sent nothing, and otherwise parses the oldest packet.
        /// </summary>
        private Packet_Server Next()
        {
            Assert.True(received.TryDequeue(out var data));
            var packet = new Packet_Server();
            Packet_ServerSerializer.DeserializeBuffer(data, data.Length, packet);
            return packet;
        }

        /// <summary>
        /// The default channel, int.MaxValue, is the one the mod answers on. Passing any other
        /// channel sends the packet to the game's own handling.
        /// </summary>
        private void Ask(int messageId, byte[] data, int channel = int.MaxValue)
        {
            server.HandleClientPacket(client, new Packet_Client
            {
                CustomPacket = new Packet_CustomPacket { ChannelId = channel, MessageId = messageId, Data = data }
            });
        }

        [Fact]
        public void ListRequestIsAnsweredWithTheServedZips()
        {
            Log.WaitFor("[norvirel] Serving 2 mod(s) to joining clients.");
            Next();

            // Message id int.MaxValue with no data asks for the list of served zips.
            Ask(int.MaxValue, null);
            var answer = Next().CustomPacket;
            Assert.Equal(0, answer.MessageId);
            var mods = ByteSerializer.FromBytes<ServerModInfoResponse>(answer.Data).mods;
            Assert.Equal(["small", "large"], mods.Select(m => m.Modid));
            Assert.Equal([0, 1], mods.Select(m => m.Index));
            Assert.Equal(["a-small.zip", "b-large.zip"], mods.Select(m => m.Filename));
            Assert.Equal([new FileInfo(small).Length, new FileInfo(large).Length], mods.Select(m => m.SizeBytes));
            // The small zip fits in one 2,097,152-byte chunk, while the large one needs a second.
            Assert.Equal([1, 2], mods.Select(m => m.TotalChunks));
            Assert.Equal([Game.Sha256(File.ReadAllBytes(small)), Game.Sha256(File.ReadAllBytes(large))], mods.Select(m => m.Sha256));
        }

        [Fact]
        public void ChunkRequestIsAnsweredWithThatSliceOfTheZip()
        {
            Next();

            Ask(2, ByteSerializer.ToBytes(new ModChunkRequest { Index = 1, Chunk = 1 }));
            var answer = Next().CustomPacket;
            Assert.Equal(1, answer.MessageId);
            var chunk = ByteSerializer.FromBytes<ModChunkPacket>(answer.Data);
            Assert.Equal("b-large.zip", chunk.FileName);
            // Chunk 1 starts at byte 2097152 and runs to the end of the file, since it is the last
            // chunk.
            Assert.Equal(File.ReadAllBytes(large)[2097152..], chunk.Data);
        }

        [Fact]
        public void IdentificationNoLongerRequiresTheServedMods()
        {
            var mods = Next().Identification.Mods.ToDictionary(m => m.Modid, m => m.RequiredOnClient);

            Assert.False(mods["small"]);
            Assert.False(mods["large"]);
            Assert.True(mods["norvirel"]);
        }

        [Fact]
        public void BadChunkRequestsGetNoReplyAndOtherChannelsReachTheGame()
        {
            Next();

            // Index 2 is past the two served zips, and chunk 2 is past the large zip's two chunks.
            // Deleting the small zip makes its read fail, and none of the three gets a reply.
            Ask(2, ByteSerializer.ToBytes(new ModChunkRequest { Index = 2, Chunk = 0 }));
            Ask(2, ByteSerializer.ToBytes(new ModChunkRequest { Index = 1, Chunk = 2 }));
            File.Delete(small);
            Ask(2, ByteSerializer.ToBytes(new ModChunkRequest { Index = 0, Chunk = 0 }));
            Assert.Empty(received);

            // Channel 7 does not belong to the mod, so the game handles the packet and logs that
            // it has no handler.
            Ask(2, null, channel: 7);
            Assert.Contains("No handler for custom packet channel 7 from tester.", Log.Text);
        }
    }
}
