/*
 * Apply attaches both prefixes at runtime; a method that reflection cannot find is skipped without
 * error, and the other patch still applies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using Vintagestory.Client.NoObf;
using Vintagestory.ModDb;

namespace norvirel
{
    // Keeps the mod browser from opening after a disconnect that names no missing mods,
    // and answers a mod info fetch for no mods with an empty result instead of a request.
    public static class PatchModDbEmptyIds
    {
        public static void Apply(Harmony harmony)
        {
            MethodInfo exitTo = AccessTools.TypeByName("Vintagestory.Client.GuiScreenConnectingToServer")
                ?.GetMethod("exitToDisconnectScreen", BindingFlags.Instance | BindingFlags.NonPublic);
            if (exitTo is not null)
            {
                harmony.Patch(exitTo, prefix: new HarmonyMethod(typeof(PatchModDbEmptyIds), nameof(ExitPrefix)));
            }

            MethodInfo fetch = AccessTools.Method(typeof(ModDbUtil), nameof(ModDbUtil.FetchModInstallInformation));
            if (fetch is not null)
            {
                harmony.Patch(fetch, prefix: new HarmonyMethod(typeof(PatchModDbEmptyIds), nameof(FetchPrefix)));
            }
        }

        public static void ExitPrefix(object __instance)
        {
            object runningGame = __instance.GetType()
                .GetField("runningGame", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(__instance);

            // Only the "trydownloadmods" action is touched; any other action, or a game that
            // cannot be read, leaves the exit unchanged.
            if (runningGame is not ClientMain game || game.disconnectAction != "trydownloadmods")
            {
                return;
            }

            if (game.disconnectMissingMods is { Count: > 0 })
            {
                return; // genuine mod mismatch, the browser is wanted
            }

            // The prefix returns void, so the original exit still runs, now with no follow-up
            // action.
            game.disconnectAction = null;
        }

        public static bool FetchPrefix(List<string> modSpecs, ref Task<ModDbUtil.ModInstallInformationResponse> __result)
        {
            // A null or empty spec list gets an already completed task holding the default value
            // and skips the original; any non-empty list goes to the original.
            if (modSpecs is not null && modSpecs.Count > 0)
            {
                return true;
            }

            __result = Task.FromResult(default(ModDbUtil.ModInstallInformationResponse));
            return false;
        }
    }
}
