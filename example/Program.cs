/*
 * The start: does the game's part. It installs this build of the mod on a stand-in server and a
 * stand-in client, as a server owner and a player would, starts both and joins the client to the
 * server; what it shows is what their loggers print.
 */
using System;
using System.IO;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using Vintagestory.Server;

namespace norvirel.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: example <server-mods-folder> <client-data-folder>");
                return 1;
            }

            var serverMods = Path.GetFullPath(args[0]);
            var clientData = Path.GetFullPath(args[1]);
            Install(Path.Combine(serverMods, "norvirel"));
            Install(Path.Combine(clientData, "Mods", "norvirel"));

            GamePaths.DataPath = clientData;
            var server = new ServerMain(serverMods);
            var client = new ClientMain();
            client.Connect(server);

            Console.ReadLine();
            client.Disconnect();
            return 0;
        }

        /// <summary>
        /// Copies the mod folder of this build: modinfo.json, norvirel.dll and assets/.
        /// </summary>
        private static void Install(string folder)
        {
            var build = AppContext.BaseDirectory;
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(build, "modinfo.json"), Path.Combine(folder, "modinfo.json"), true);
            File.Copy(Path.Combine(build, "norvirel.dll"), Path.Combine(folder, "norvirel.dll"), true);
            foreach (var file in Directory.GetFiles(Path.Combine(build, "assets"), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, Path.GetRelativePath(build, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
