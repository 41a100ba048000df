/*
 * What the tests share: the console log that the stand-in's loggers write to, a stand-in server
 * and client joined in one process with this build installed on both as a mod folder, mod zips
 * made on the spot, and a small HTTP server on 127.0.0.1 in the CDN's place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Server;
using Xunit;

// GamePaths, ClientModState and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace norvirel.Tests
{
    internal static class Log
    {
        private static readonly StringWriter Writer = new();

        /// <summary>
        /// As in the game, the host is loaded before the mod's module initializer looks for it.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            _ = typeof(ModLoader).Assembly;
            Console.SetOut(Writer);
        }

        public static string Text
        {
            get
            {
                lock (Console.Out)
                {
                    return Writer.ToString();
                }
            }
        }

        public static void Clear()
        {
            lock (Console.Out)
            {
                Writer.GetStringBuilder().Clear();
            }
        }

        public static void WaitFor(string fragment)
        {
            SpinWait.SpinUntil(() => Text.Contains(fragment), 60_000);
            Assert.Contains(fragment, Text);
        }
    }

    /// <summary>
    /// A server mods folder and a client data folder, each with this build installed as the mod
    /// folder norvirel.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("norvirel-").FullName;

        public Game()
        {
            Install(Path.Combine(ServerMods, "norvirel"));
            Install(Path.Combine(ClientData, "Mods", "norvirel"));
            GamePaths.DataPath = ClientData;
            Log.Clear();
        }

        public string ServerMods => Path.Combine(Root, "server-mods");

        public string ClientData => Path.Combine(Root, "client-data");

        public string InstallPath => Path.Combine(GamePaths.DataPathServerMods, "localhost");

        public ServerMain Server { get; private set; }

        public ClientMain Client { get; private set; }

        public ServerMain StartServer()
        {
            return Server = new ServerMain(ServerMods);
        }

        public ClientMain Join(params byte[][] queuedFirst)
        {
            Client?.Disconnect();
            Client = new ClientMain();
            foreach (var packet in queuedFirst)
            {
                Client.ReceivedPackets.Enqueue(packet);
            }
            Client.Connect(Server);
            return Client;
        }

        public void Dispose()
        {
            Client?.Disconnect();
            Directory.Delete(Root, true);
        }

        public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        /// <summary>
        /// What the server would offer for a zip holding these bytes.
        /// </summary>
        public static ServerModDownloadInfo Mod(string filename, byte[] data, string modid = "m", string version = "1") => new()
        {
            Index = 0, Modid = modid, Filename = filename, Version = version, Description = "",
            SizeBytes = data.Length, TotalChunks = (int)((data.Length + 2097151) / 2097152), Sha256 = Sha256(data)
        };

        /// <summary>
        /// A packet in the stand-in's wire form, as the server queues it for a client.
        /// </summary>
        public static byte[] Encode(Packet_Server packet)
        {
            using var stream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, packet);
            return stream.ToArray();
        }

        public static byte[] Encode(int messageId, byte[] data)
        {
            return Encode(new Packet_Server
            {
                Id = 55,
                CustomPacket = new Packet_CustomPacket { ChannelId = int.MaxValue, MessageId = messageId, Data = data }
            });
        }

        private static void Install(string folder)
        {
            var build = AppContext.BaseDirectory;
            foreach (var file in new[] { "modinfo.json", "norvirel.dll" })
            {
                Directory.CreateDirectory(folder);
                File.Copy(Path.Combine(build, file), Path.Combine(folder, file));
            }
            var lang = Path.Combine(folder, "assets", "norvirel", "lang");
            Directory.CreateDirectory(lang);
            File.Copy(Path.Combine(build, "assets", "norvirel", "lang", "en.json"), Path.Combine(lang, "en.json"));
        }

        /// <summary>
        /// A mod zip holding its modinfo.json and, stored as it is, size bytes of data.
        /// </summary>
        public static string Zip(string folder, string name, string modid, string version, int size = 1000, bool requiredOnClient = true)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("modinfo.json").Open()))
                {
                    writer.Write($"{{\"type\":\"content\",\"modid\":\"{modid}\",\"version\":\"{version}\",\"requiredOnClient\":{(requiredOnClient ? "true" : "false")}}}");
                }
                var data = new byte[size];
                new Random(size).NextBytes(data);
                using var stream = zip.CreateEntry("data.bin", CompressionLevel.NoCompression).Open();
                stream.Write(data);
            }
            return path;
        }
    }

    /// <summary>
    /// Serves Files by name on 127.0.0.1, 404 for any other, and notes each path asked for.
    /// </summary>
    internal sealed class CdnServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public CdnServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable(Cdn.BaseUrlEnvVar, BaseUrl);
        }

        public string BaseUrl { get; }

        public Dictionary<string, byte[]> Files { get; } = new();

        public List<string> Requests { get; } = new();

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Cdn.BaseUrlEnvVar, null);
            listener.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    var name = context.Request.Url.AbsolutePath.TrimStart('/');
                    lock (Requests)
                    {
                        Requests.Add(name);
                    }
                    if (Files.TryGetValue(name, out var data))
                    {
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }
    }
}
