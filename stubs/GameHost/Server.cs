/*
 * Stand-in for the game, not the game: a server in this process, built over a mods folder. It has
 * no world and no socket: a client's packets reach its handler directly, and its packets go,
 * encoded, into the client's queue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class ServerPlayer
    {
        public int ClientId { get; init; }
    }

    public class ConnectedClient
    {
        public string PlayerName { get; init; }

        public ServerPlayer Player { get; init; }

        /// <summary>The encoded packets sent to this client, in order.</summary>
        public ConcurrentQueue<byte[]> Outbox { get; init; }
    }

    public class NetworkAPI
    {
        private readonly ServerMain server;

        public NetworkAPI(ServerMain server)
        {
            this.server = server;
        }

        /// <summary>
        /// The stand-in registers no channel, so no custom packet finds a handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleCustomPacket(Packet_Client packet, ConnectedClient client)
        {
            server.Api.Logger.Warning("No handler for custom packet channel {0} from {1}.", packet.CustomPacket.ChannelId, client.PlayerName);
        }
    }

    public class ServerMain
    {
        private readonly NetworkAPI network;
        private readonly ConcurrentDictionary<int, ConnectedClient> clients = new();
        private int lastClientId;

        /// <summary>
        /// Loads the mods in the folder and starts their server systems.
        /// </summary>
        public ServerMain(string modsFolder)
        {
            Logger = new ConsoleLogger("Server");
            var api = new CoreApi { Logger = Logger };
            Api = api;
            network = new NetworkAPI(this);
            var loader = new ModLoader(api, EnumAppSide.Server, modsFolder);
            loader.LoadMods(loader.LoadModInfos(), Array.Empty<string>());
        }

        public static ILogger Logger { get; private set; }

        public ICoreServerAPI Api { get; }

        /// <summary>
        /// Packet 1, listing the loaded mods.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Packet_Server CreatePacketIdentification()
        {
            return new Packet_Server
            {
                Id = 1,
                Identification = new Packet_ServerIdentification
                {
                    Mods = Api.ModLoader.Mods
                        .Select(m => new Packet_ModId { Modid = m.Info.ModID, Version = m.Info.Version, RequiredOnClient = m.Info.RequiredOnClient })
                        .ToArray()
                }
            };
        }

        public void SendPacket(int clientId, Packet_Server packet)
        {
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, packet);
            clients[clientId].Outbox.Enqueue(stream.ToArray());
        }

        /// <summary>
        /// A client joins: its identification goes into its queue first.
        /// </summary>
        public ConnectedClient Connect(string playerName, ConcurrentQueue<byte[]> outbox)
        {
            var client = new ConnectedClient
            {
                PlayerName = playerName,
                Player = new ServerPlayer { ClientId = Interlocked.Increment(ref lastClientId) },
                Outbox = outbox
            };
            clients[client.Player.ClientId] = client;
            Logger.Notification("{0} joins.", playerName);
            SendPacket(client.Player.ClientId, CreatePacketIdentification());
            return client;
        }

        public void HandleClientPacket(ConnectedClient client, Packet_Client packet)
        {
            if (packet.CustomPacket != null)
            {
                network.HandleCustomPacket(packet, client);
            }
        }
    }
}
