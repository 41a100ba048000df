/*
 * Puts this mod's dialog strings into the game's current translation service. PreLoadForThisMod
 * finds the assets folder, from the game cache or the mods folder. It passes that folder on only
 * when the current locale's translator is a TranslationService. PreLoad takes the service's
 * private caches and logger by reflection, feeds the parsed lang file to its LoadEntries method,
 * and writes the same cache references back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;

namespace norvirel;

/// <summary>
/// Gets this mod's own dialog text into the active client's translation cache by calling
/// <see cref="TranslationService.LoadEntries"/> on it through reflection.
/// </summary>
public static class LangPreloader
{
    public static void PreLoad(TranslationService lang, string assetsPath)
    {
        // These private fields go to LoadEntries and are written back at the end, so the entries
        // land in the dictionaries the service reads.
        var entryCache = ReflectionHelpers.GetField<Dictionary<string, string>>(lang, "entryCache");
        var regexCache = ReflectionHelpers.GetField<Dictionary<string, KeyValuePair<Regex, string>>>(lang, "regexCache");
        var wildcardCache = ReflectionHelpers.GetField<Dictionary<string, string>>(lang, "wildcardCache");
        var logger = ReflectionHelpers.GetField<ILogger>(lang, "logger");

        var langDir = Path.Combine(assetsPath, "lang");
        if (!Directory.Exists(langDir))
        {
            logger.Error("[norvirel] No lang folder at {0}.", langDir);
            return;
        }

        // The client's own language first, English as the fallback.
        string[] candidates = [lang.LanguageCode + ".json", "en.json"];
        // With locale "de", de.json loads and the loop stops; if de.json is missing, empty or
        // fails to parse, en.json is tried. With locale "en", both candidates are en.json and the
        // first success ends the loop.
        var loaded = false;
        foreach (var file in candidates)
        {
            var langFile = Path.Combine(langDir, file);
            if (!File.Exists(langFile))
            {
                continue;
            }

            try
            {
                var entries = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(langFile));
                // An empty object is skipped like a missing file and does not set loaded.
                if (entries == null || entries.Count == 0)
                {
                    continue;
                }

                ReflectionHelpers.CallMethod<TranslationService>(
                    lang, "LoadEntries", entryCache, regexCache, wildcardCache, entries, "norvirel");
                loaded = true;
                if (file == lang.LanguageCode + ".json")
                {
                    break;      // The player's own locale loaded cleanly, no need for en.json.
                }
            }
            catch (Exception ex)
            {
                // An exception moves on to the next candidate, so a broken locale file still falls
                // back to English.
                logger.Error("[norvirel] Cannot load {0}: {1}", langFile, ex.Message);
            }
        }

        if (!loaded)
        {
            logger.Error("[norvirel] No usable lang file in {0}.", langDir);
        }

        ReflectionHelpers.SetField(lang, "entryCache", entryCache);
        ReflectionHelpers.SetField(lang, "regexCache", regexCache);
        ReflectionHelpers.SetField(lang, "wildcardCache", wildcardCache);
    }

    /// <summary>
    /// This mod's assets folder: searched for through the modinfo.json files in the game's
    /// cache, with the copy in the mods folder as the fallback. Null when neither exists.
    /// </summary>
    private static string FindAssetPath()
    {
        try
        {
            // Searches the whole cache tree, and the first modinfo.json naming this modid that has
            // an assets folder wins. An error while enumerating ends the search and goes to the
            // fallback.
            foreach (var modinfo in Directory.EnumerateFiles(GamePaths.Cache, "modinfo.json", SearchOption.AllDirectories))
            {
                ModinfoJson info;
                try
                {
                    info = JsonConvert.DeserializeObject<ModinfoJson>(File.ReadAllText(modinfo));
                }
                catch
                {
                    // A modinfo.json that fails to parse is skipped.
                    continue;
                }

                if (info?.Modid != "norvirel")
                {
                    continue;
                }

                var root = Path.GetDirectoryName(modinfo);

                var assets = Path.Combine(root, "assets", "norvirel");
                if (Directory.Exists(assets))
                {
                    return assets;
                }
            }
        }
        catch (Exception)
        {
            // The fallback below covers the normal layout.
        }

        var fallback = Path.Combine(GamePaths.DataPathMods, "norvirel", "assets", "norvirel");
        return Directory.Exists(fallback) ? fallback : null;
    }

    /// <summary>
    /// Load this mod's dialog text into the current language's translation service.
    /// </summary>
    public static void PreLoadForThisMod(ClientMain game)
    {
        var path = FindAssetPath();
        if (path == null)
        {
            game.Api?.Logger.Error("[norvirel] Cannot find this mod's assets, so the dialog text stays untranslated.");
            return;
        }

        // If the current locale has no entry or uses another translator type, nothing is loaded
        // and nothing is logged.
        if (Lang.AvailableLanguages.TryGetValue(Lang.CurrentLocale, out var translations) &&
            translations is TranslationService service)
        {
            PreLoad(service, path);
        }
    }
}
