/*
 * Stand-in for the game, not the game: it finds the mods in its folders, reads their modinfo.json,
 * loads the DLLs of mod folders and starts the mod systems of its side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Common
{
    public class ModContainer : Mod
    {
        public ModStatus Status { get; set; } = ModStatus.Enabled;

        public bool Enabled => Status == ModStatus.Enabled;

        public string Error { get; set; }
    }

    /// <summary>
    /// What a mod system is handed on either side.
    /// </summary>
    public class CoreApi : ICoreServerAPI, ICoreClientAPI
    {
        public ILogger Logger { get; init; }

        public IModLoader ModLoader { get; set; }

        public object World { get; init; }
    }

    public class ModLoader : IModLoader
    {
        private readonly ILogger logger;
        private readonly EnumAppSide side;
        private readonly CoreApi api;
        private readonly string[] folders;
        private readonly List<ModContainer> loaded = new();
        private readonly List<ModSystem> systems = new();

        public ModLoader(CoreApi api, EnumAppSide side, params string[] folders)
        {
            this.api = api;
            logger = api.Logger;
            this.side = side;
            this.folders = folders;
            api.ModLoader = this;
        }

        public IEnumerable<Mod> Mods => loaded;

        public T GetModSystem<T>() where T : ModSystem
        {
            return systems.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// One container for each .zip and each mod folder that holds a readable modinfo.json.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<ModContainer> LoadModInfos()
        {
            var mods = new List<ModContainer>();
            foreach (var folder in folders.Where(Directory.Exists))
            {
                foreach (var path in Directory.GetFileSystemEntries(folder).Order())
                {
                    try
                    {
                        string json = null;
                        if (Directory.Exists(path) && File.Exists(Path.Combine(path, "modinfo.json")))
                        {
                            json = File.ReadAllText(Path.Combine(path, "modinfo.json"));
                        }
                        else if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            using var zip = ZipFile.OpenRead(path);
                            using var reader = new StreamReader(zip.GetEntry("modinfo.json").Open());
                            json = reader.ReadToEnd();
                        }

                        if (json != null)
                        {
                            mods.Add(new ModContainer { Info = JsonConvert.DeserializeObject<ModInfo>(json), FileName = Path.GetFileName(path), SourcePath = path });
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warning("Cannot read the mod {0}: {1}", path, ex.Message);
                    }
                }
            }
            return mods;
        }

        /// <summary>
        /// Disables each mod named by "modid" or "modid@version".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisableMods(IEnumerable<ModContainer> mods, IEnumerable<string> disabledModsByIdAndVersion)
        {
            var ids = disabledModsByIdAndVersion.ToHashSet();
            foreach (var mod in mods.Where(m => ids.Contains(m.Info.ModID) || ids.Contains(m.Info.ModID + "@" + m.Info.Version)))
            {
                mod.Status = ModStatus.Disabled;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<ModContainer> CheckAndSortDependencies(IEnumerable<ModContainer> mods)
        {
            // In this stub the check only drops disabled mods; the game's ModLoader also resolves
            // each mod's dependencies and sorts the mods by them.
            return mods.Where(m => m.Enabled).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadMods(List<ModContainer> mods, IEnumerable<string> disabledModsByIdAndVersion)
        {
            DisableMods(mods, disabledModsByIdAndVersion);
            loaded.AddRange(CheckAndSortDependencies(mods));
            // Only mod folders have their DLLs loaded in this stub; the game also loads the code
            // that a zipped mod carries.
            foreach (var mod in loaded.Where(m => Directory.Exists(m.SourcePath)))
            {
                foreach (var dll in Directory.GetFiles(mod.SourcePath, "*.dll"))
                {
                    foreach (var type in Load(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
                    {
                        var system = (ModSystem)Activator.CreateInstance(type);
                        system.Mod = mod;
                        if (system.ShouldLoad(side))
                        {
                            systems.Add(system);
                        }
                    }
                }
            }

            // In this stub each system gets only its side's start call, in the order it was found;
            // the game also calls Start and StartPre on each system and orders the systems by
            // their execute order.
            foreach (var system in systems)
            {
                if (side == EnumAppSide.Server)
                {
                    system.StartServerSide(api);
                }
                else
                {
                    system.StartClientSide(api);
                }
            }
        }

        /// <summary>
        /// An assembly is loaded once per process, so a server and a client in one process share it.
        /// </summary>
        private static Assembly Load(string dll)
        {
            var name = AssemblyName.GetAssemblyName(dll).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(dll);
        }
    }
}
