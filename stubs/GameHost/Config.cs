/*
 * Stand-in for the game, not the game: its data folders and its translations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Config
{
    public static class GamePaths
    {
        public static string DataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GameData");

        public static string DataPathMods => Path.Combine(DataPath, "Mods");

        /// <summary>Where mods that a server hands over are kept, one folder a server.</summary>
        public static string DataPathServerMods => Path.Combine(DataPath, "ModsByServer");

        public static string Cache => Path.Combine(DataPath, "Cache");

        public static string ReplaceInvalidChars(string name)
        {
            return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }
    }

    public static class Lang
    {
        public static Dictionary<string, TranslationService> AvailableLanguages { get; } = new();

        public static string CurrentLocale { get; set; } = "en";

        /// <summary>
        /// The text of a "domain:key" in the current language, or the key itself when there is none.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            return AvailableLanguages.TryGetValue(CurrentLocale, out var service) ? service.Get(key, args) : key;
        }
    }

    public class TranslationService
    {
        private Dictionary<string, string> entryCache = new();
        private Dictionary<string, KeyValuePair<Regex, string>> regexCache = new();
        private Dictionary<string, string> wildcardCache = new();
        private readonly ILogger logger;

        public TranslationService(string languageCode, ILogger logger)
        {
            LanguageCode = languageCode;
            this.logger = logger;
        }

        public string LanguageCode { get; }

        public string Get(string key, params object[] args)
        {
            if (!entryCache.TryGetValue(key, out var text))
            {
                return key;
            }
            return args is { Length: > 0 } ? string.Format(text, args) : text;
        }

        /// <summary>
        /// Stores each entry of a lang file under "domain:key".
        /// </summary>
        private void LoadEntries(Dictionary<string, string> entryCache, Dictionary<string, KeyValuePair<Regex, string>> regexCache,
            Dictionary<string, string> wildcardCache, Dictionary<string, string> entries, string domain)
        {
            foreach (var entry in entries)
            {
                entryCache[domain + ":" + entry.Key] = entry.Value;
            }
        }
    }
}
