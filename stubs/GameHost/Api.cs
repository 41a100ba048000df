/*
 * Stand-in for the game, not the game: the API types that a mod sees, with plain behaviour.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public interface ILogger
    {
        void Notification(string format, params object[] args);

        void Warning(string format, params object[] args);

        void Error(string format, params object[] args);
    }

    /// <summary>
    /// Writes each line to the console, tagged with the side that logged it.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        private readonly string tag;

        public ConsoleLogger(string tag)
        {
            this.tag = tag;
        }

        public void Notification(string format, params object[] args) => Write("Notification", format, args);

        public void Warning(string format, params object[] args) => Write("Warning", format, args);

        public void Error(string format, params object[] args) => Write("Error", format, args);

        private void Write(string level, string format, object[] args)
        {
            var text = args is { Length: > 0 } ? string.Format(format, args) : format;
            Console.WriteLine($"[{tag} {level}] {text}");
        }
    }

    [Flags]
    public enum EnumAppSide
    {
        Server = 1,
        Client = 2,
        Universal = Server | Client
    }

    public enum ModStatus
    {
        Enabled,
        Disabled
    }

    /// <summary>
    /// What a mod's modinfo.json says of it.
    /// </summary>
    public class ModInfo
    {
        public string ModID { get; set; }

        public string Version { get; set; } = "";

        public string Description { get; set; } = "";

        public EnumAppSide Side { get; set; } = EnumAppSide.Universal;

        public bool RequiredOnClient { get; set; } = true;
    }

    public class Mod
    {
        public ModInfo Info { get; set; }

        /// <summary>The zip's or the folder's name.</summary>
        public string FileName { get; set; }

        /// <summary>The zip's or the folder's full path.</summary>
        public string SourcePath { get; set; }
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }

        public virtual bool ShouldLoad(EnumAppSide forSide) => true;

        public virtual void StartServerSide(ICoreServerAPI api)
        {
        }

        public virtual void StartClientSide(ICoreClientAPI api)
        {
        }
    }

    public interface ICoreAPI
    {
        ILogger Logger { get; }

        IModLoader ModLoader { get; }
    }

    public interface IModLoader
    {
        /// <summary>The mods that were loaded, in load order.</summary>
        IEnumerable<Mod> Mods { get; }

        T GetModSystem<T>() where T : ModSystem;
    }
}

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : Vintagestory.API.Common.ICoreAPI
    {
    }
}

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : Vintagestory.API.Common.ICoreAPI
    {
        /// <summary>The client's world, which is the ClientMain.</summary>
        object World { get; }
    }
}
