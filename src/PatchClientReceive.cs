/*
 * While a mod download is in progress, runs the network system's separate-thread tick 128 times
 * per call instead of once, so queued chunk packets are read sooner.
 */
using HarmonyLib;
using Vintagestory.Client.NoObf;

namespace norvirel
{
    [HarmonyPatch(typeof(SystemNetworkProcess), "OnSeperateThreadGameTick")]
    public class PatchClientReceive
    {
        private const int DrainCalls = 128;

        /// <summary>
        /// The reverse patch is a copy of the unpatched method, so calling it from Prefix does not
        /// enter Prefix again.
        /// </summary>
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(SystemNetworkProcess), "OnSeperateThreadGameTick")]
        public static void OriginalTick(object instance, float dt)
        {
            // Harmony replaces this body with the original method.
        }

        public static bool Prefix(SystemNetworkProcess __instance, float dt)
        {
            if (ClientModState.CurrentMod is null)
            {
                return true; // no download in progress, the game reads normally
            }

            for (int i = 0; i < DrainCalls; i++)
            {
                OriginalTick(__instance, dt);
            }

            return false;
        }
    }
}
