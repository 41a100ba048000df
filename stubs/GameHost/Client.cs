/*
 * Stand-in for the game, not the game: a client in this process. It joins a stand-in server,
 * loads its mods from GamePaths.DataPathMods and then reads the server's packets on a network
 * thread of its own. No world, no rendering, no socket. The mod browser is a server that can't
 * be had: it answers with an empty response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Common;
using Vintagestory.ModDb;
using Vintagestory.Server;

namespace Vintagestory.Client.NoObf
{
    public class ClientMain
    {
        public string disconnectAction;
        public List<string> disconnectMissingMods;

        private ServerMain server;
        private ConnectedClient connection;
        private Thread networkThread;
        private volatile bool running;

        public ClientMain()
        {
            Api = new CoreApi { Logger = Logger, World = this };
            NetworkProcess = new SystemNetworkProcess(this);
            if (!Lang.AvailableLanguages.ContainsKey(Lang.CurrentLocale))
            {
                Lang.AvailableLanguages[Lang.CurrentLocale] = new TranslationService(Lang.CurrentLocale, Logger);
            }
        }

        public ILogger Logger { get; } = new ConsoleLogger("Client");

        public ICoreClientAPI Api { get; }

        /// <summary>The address this client joined.</summary>
        public string ServerAddress { get; private set; }

        /// <summary>The server's encoded packets, not yet read.</summary>
        public ConcurrentQueue<byte[]> ReceivedPackets { get; } = new();

        public SystemNetworkProcess NetworkProcess { get; }

        /// <summary>
        /// Joins the server: the identification is queued, the client's mods load and start, and
        /// only then does the network thread read the queue.
        /// </summary>
        public void Connect(ServerMain server, string address = "localhost")
        {
            this.server = server;
            ServerAddress = address;
            connection = server.Connect("player", ReceivedPackets);
            var loader = new ModLoader((CoreApi)Api, EnumAppSide.Client, GamePaths.DataPathMods);
            loader.LoadMods(loader.LoadModInfos(), Array.Empty<string>());
            running = true;
            networkThread = new Thread(() =>
            {
                while (running)
                {
                    NetworkProcess.OnSeperateThreadGameTick(0.001f);
                    Thread.Sleep(1);
                }
            }) { IsBackground = true, Name = "client network" };
            networkThread.Start();
        }

        public void Disconnect()
        {
            running = false;
            networkThread?.Join();
        }

        public void SendPacketClient(Packet_Client packet)
        {
            server.HandleClientPacket(connection, packet);
        }
    }

    public class SystemNetworkProcess
    {
        private readonly ClientMain game;

        public SystemNetworkProcess(ClientMain game)
        {
            this.game = game;
        }

        /// <summary>
        /// Reads one queued packet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSeperateThreadGameTick(float dt)
        {
            if (game.ReceivedPackets.TryDequeue(out var data))
            {
                TryReadPacket(data, data.Length);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryReadPacket(byte[] data, int dataLength)
        {
            var packet = new Packet_Server();
            Packet_ServerSerializer.DeserializeBuffer(data, dataLength, packet);
            game.Logger.Notification("Got packet {0} from the server.", packet.Id);
        }
    }
}

namespace Vintagestory.Client
{
    using Vintagestory.Client.NoObf;

    public class GuiScreenConnectingToServer
    {
        private readonly ClientMain runningGame;

        public GuiScreenConnectingToServer(ClientMain runningGame)
        {
            this.runningGame = runningGame;
        }

        /// <summary>
        /// After a "trydownloadmods" disconnect, opens the mod browser for the missing mods.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void exitToDisconnectScreen()
        {
            if (runningGame.disconnectAction == "trydownloadmods")
            {
                runningGame.Logger.Notification("Opening the mod browser.");
                ModDbUtil.FetchModInstallInformation(runningGame.disconnectMissingMods);
                return;
            }
            runningGame.Logger.Notification("Disconnected.");
        }
    }
}

namespace Vintagestory.ModDb
{
    public static class ModDbUtil
    {
        public class ModInstallInformationResponse
        {
        }

        /// <summary>
        /// The mod database can't be had: logs what it was asked for and answers with an empty
        /// response.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task<ModInstallInformationResponse> FetchModInstallInformation(List<string> modSpecs)
        {
            Console.WriteLine("[ModDb] asked for: " + string.Join(", ", modSpecs));
            return Task.FromResult(new ModInstallInformationResponse());
        }
    }
}
