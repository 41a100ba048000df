/*
 * Logs each stage of the engine's mod loading by attaching Harmony postfixes to ModLoader from a
 * module initializer, which runs as soon as the assembly loads. The LoadModInfos postfix stores
 * the collected ModContainer list in a shared static field. The disable, dependency-check and
 * LoadMods postfixes then read that list to report what was left disabled, what the check dropped
 * and the final state. Lines go to ModLoader's own logger, read by reflection, or to a file in the
 * temp folder when no logger can be read. Every postfix and helper catches its own exceptions, so
 * a logging failure never escapes into mod loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.Common;

namespace norvirel
{
    public static class DiagPatches
    {
        private const string Prefix = "[norvirel] ";

        /// <summary>
        /// Timestamped fallback log that Write appends to; ReportInstalled tells the normal log
        /// where it lives.
        /// </summary>
        private static readonly string DiagFile = Path.Combine(Path.GetTempPath(), "fenveto-diag.txt");
        /// <summary>
        /// Names of the ModLoader methods patched successfully, filled by Patch and read by
        /// ReportInstalled; an empty list means no loading step is observed.
        /// </summary>
        private static readonly List<string> Installed = new();

        /// <summary>
        /// Reflection handles cached from the type of the first ModLoader instance a postfix
        /// receives, then reused for every later call.
        /// </summary>
        private static FieldInfo loggerField;
        private static FieldInfo sideField;
        /// <summary>
        /// Set only after the ModLoader type is found; every postfix returns at once while it is
        /// false.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// List from the latest LoadModInfos call, read by the later postfixes; null until
        /// LoadModInfos has run under the patch, and volatile so each read sees the newest write.
        /// </summary>
        private static volatile List<ModContainer> collected;

        /// <summary>
        /// Runs once when the runtime loads this assembly; load steps that finished before then are
        /// not seen, which DumpAll reports as a missing collected list.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            try
            {
                Write("assembly loaded, installing diag patches");

                Type loaderType = AccessTools.TypeByName("Vintagestory.Common.ModLoader");
                if (loaderType == null)
                {
                    Write("ERROR ModLoader type not found, no diag patch can be installed");
                    return;
                }

                installed = true;
                Harmony harmony = new("norvirel-diag");
                // Each Patch call succeeds or fails on its own, so one missing engine method costs
                // only its own report; a null parameter array means lookup by name alone.
                Patch(harmony, loaderType, "LoadModInfos", null, nameof(InfosPost));
                Patch(harmony, loaderType, "DisableMods", null, nameof(DisablePost));
                Patch(harmony, loaderType, "CheckAndSortDependencies", null, nameof(CheckPost));
                // Explicit parameter types pick the LoadMods overload taking a List<ModContainer>
                // and an IEnumerable<string>.
                Patch(harmony, loaderType, "LoadMods",
                    new[] { typeof(List<ModContainer>), typeof(IEnumerable<string>) }, nameof(LoadModsPost));
                Write("diag patches installed: " + string.Join(", ", Installed));
            }
            catch (Exception ex)
            {
                Write("ERROR install failed: " + ex);
            }
        }

        /// <summary>
        /// Repeats the install result into a real logger, since Init only has the temp file to
        /// write to.
        /// </summary>
        public static void ReportInstalled(ILogger logger)
        {
            foreach (string name in Installed)
            {
                logger.Notification("{0}", Prefix + "diag patch on ModLoader." + name + " installed");
            }

            if (Installed.Count == 0)
            {
                logger.Error("{0}", Prefix + "no diag patch is installed, the collected mod list stays invisible");
            }

            logger.Notification("{0}", Prefix + "diag lines written before a logger exists go to " + DiagFile);
        }

        /// <summary>
        /// Attaches the named static method of this class as a postfix, and adds the method name to
        /// Installed only after harmony.Patch returns; a missing method or a Harmony exception is
        /// written to the file and swallowed.
        /// </summary>
        private static void Patch(Harmony harmony, Type loaderType, string methodName, Type[] parameters, string postfixName)
        {
            try
            {
                MethodInfo original = parameters == null
                    ? AccessTools.Method(loaderType, methodName)
                    : AccessTools.Method(loaderType, methodName, parameters);
                if (original == null)
                {
                    Write("ERROR ModLoader." + methodName + " not found, the engine shape changed");
                    return;
                }

                harmony.Patch(original, postfix: new HarmonyMethod(typeof(DiagPatches), postfixName));
                Installed.Add(methodName);
                Write("patched ModLoader." + methodName);
            }
            catch (Exception ex)
            {
                Write("ERROR cannot patch ModLoader." + methodName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony binds __instance and __result by name; the list is stored before the dump, so a
        /// dump failure still leaves collected set.
        /// </summary>
        public static void InfosPost(object __instance, List<ModContainer> __result)
        {
            if (!installed)
            {
                return;
            }

            try
            {
                collected = __result;
                DumpAll(__instance, "collected", __result);
            }
            catch (Exception ex)
            {
                Write("infospost failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The parameter names must match the original method's, since Harmony binds them by name.
        /// A null identifier list is reported as zero identifiers. The collected list is preferred
        /// over the mods argument so the report covers every mod found, falling back to mods when
        /// no LoadModInfos call was seen.
        /// </summary>
        public static void DisablePost(object __instance, IEnumerable<ModContainer> mods,
            IEnumerable<string> disabledModsByIdAndVersion)
        {
            if (!installed)
            {
                return;
            }

            try
            {
                ILogger logger = Logger(__instance);
                List<string> ids = disabledModsByIdAndVersion?.ToList() ?? new List<string>();
                Say(logger, Tag(__instance) + $"disable step got {ids.Count} identifier(s): "
                    + string.Join(", ", ids));
                List<ModContainer> containers = collected ?? mods?.ToList();
                DumpNotEnabled(logger, __instance, "disable step", containers);
            }
            catch (Exception ex)
            {
                Write("disablepost failed: " + ex.Message);
            }
        }

        public static void CheckPost(object __instance, IEnumerable<ModContainer> __result)
        {
            if (!installed)
            {
                return;
            }

            try
            {
                ILogger logger = Logger(__instance);
                List<ModContainer> kept = (__result ?? Enumerable.Empty<ModContainer>()).ToList();
                List<ModContainer> all = collected;
                if (all == null)
                {
                    Say(logger, Tag(__instance) + $"verify kept {kept.Count} mod(s), the collected list is not available");
                    return;
                }

                Say(logger, Tag(__instance) + $"verify kept {kept.Count} of {all.Count} collected mod(s)");
                // Mods are compared by Id: if collected holds A, B and C and the result holds A
                // and C, this logs "kept 2 of 3" and one dropped line for B. Because the Ids go
                // into a set, two mods sharing an Id both count as kept if either one is kept.
                HashSet<string> keptIds = kept.Select(Id).ToHashSet();
                foreach (ModContainer mod in all)
                {
                    if (!keptIds.Contains(Id(mod)))
                    {
                        Say(logger, Tag(__instance) + "verify dropped " + Describe(mod));
                    }
                }
            }
            catch (Exception ex)
            {
                Write("checkpost failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Dumps the same collected list again under "final", so statuses changed during loading
        /// can be read next to the first dump.
        /// </summary>
        public static void LoadModsPost(object __instance)
        {
            if (!installed)
            {
                return;
            }

            try
            {
                DumpAll(__instance, "final", collected);
            }
            catch (Exception ex)
            {
                Write("loadmodspost failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a header with the total and the count whose Status is not Enabled, then one
        /// Describe line per mod.
        /// </summary>
        private static void DumpAll(object instance, string stage, List<ModContainer> mods)
        {
            ILogger logger = Logger(instance);
            string tag = Tag(instance);
            if (mods == null)
            {
                Say(logger, tag + stage + ": no collected list, this load cycle ran before the patches were installed");
                return;
            }

            Say(logger, tag + stage + $": {mods.Count} collected mod(s), "
                + $"{mods.Count(m => m.Status != ModStatus.Enabled)} not enabled");
            foreach (ModContainer mod in mods)
            {
                Say(logger, tag + stage + ": " + Describe(mod));
            }
        }

        private static void DumpNotEnabled(ILogger logger, object instance, string stage, List<ModContainer> mods)
        {
            // A null list prints nothing here, unlike DumpAll, which reports it.
            if (mods == null)
            {
                return;
            }

            foreach (ModContainer mod in mods)
            {
                if (mod.Status != ModStatus.Enabled)
                {
                    Say(logger, Tag(instance) + stage + " left not enabled: " + Describe(mod));
                }
            }
        }

        private static string Describe(ModContainer mod)
        {
            ModInfo info = mod.Info;
            // Absent values print as "-", and a null Info gives "-" for both version and side.
            return $"modid={Id(mod)} version={info?.Version ?? "-"} file={mod.FileName ?? "-"} "
                + $"enabled={mod.Enabled} status={mod.Status} error={ErrorOf(mod)} "
                + $"side={info?.Side.ToString() ?? "-"} origin={mod.SourcePath ?? "-"}";
        }

        private static string Id(ModContainer mod)
        {
            // Falls back from ModID to FileName to "?", so every mod gets a key, though all mods
            // with neither share "?".
            return mod.Info?.ModID ?? mod.FileName ?? "?";
        }

        private static string ErrorOf(ModContainer mod)
        {
            return mod.Error?.ToString() ?? "-";
        }

        private static string Tag(object instance)
        {
            try
            {
                // The side field is resolved once from the first instance's type; a read failure
                // gives an empty tag rather than stopping the caller.
                sideField ??= AccessTools.Field(instance.GetType(), "side");
                return "[" + (sideField?.GetValue(instance) ?? "?") + "] ";
            }
            catch (Exception ex)
            {
                Write("cannot read ModLoader.side: " + ex.Message);
                return "";
            }
        }

        private static ILogger Logger(object instance)
        {
            if (loggerField == null)
            {
                loggerField = AccessTools.Field(instance.GetType(), "logger");
                if (loggerField == null)
                {
                    Write("ERROR ModLoader.logger not found, diag lines go to the file only");
                }
            }

            try
            {
                // A null result routes Say's lines to the temp file instead of the game log.
                return loggerField?.GetValue(instance) as ILogger;
            }
            catch (Exception ex)
            {
                Write("cannot read ModLoader.logger: " + ex.Message);
                return null;
            }
        }

        private static void Say(ILogger logger, string line)
        {
            string text = Prefix + line;
            if (logger != null)
            {
                // The text is passed as the argument to "{0}", so braces in mod names or paths are
                // not read as format placeholders.
                logger.Notification("{0}", text);
            }
            else
            {
                Write(text);
            }
        }

        private static void Write(string line)
        {
            try
            {
                // Never throws: a failed append is reported on the console and the line is lost.
                File.AppendAllText(DiagFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[norvirel] cannot write " + DiagFile + ": " + ex.Message);
            }
        }
    }
}
