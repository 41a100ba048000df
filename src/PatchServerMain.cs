/*
 * Server-side postfix on building the identification packet: for each mod this server sends
 * itself, it clears RequiredOnClient and logs how many entries changed. It belongs to the
 * norvirel-server category, so it applies only where that category is patched.
 */
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.Server;

namespace norvirel
{
    [HarmonyPatchCategory("norvirel-server")]
    [HarmonyPatch(typeof(ServerMain), nameof(ServerMain.CreatePacketIdentification))]
    public class PatchServerMain
    {
        public static void Postfix(ServerMain __instance, ref Packet_Server __result)
        {
            ServerModSyncSystem sync = __instance.Api.ModLoader.GetModSystem<ServerModSyncSystem>();
            // With no sync system or nothing served, the packet stays untouched and nothing is
            // logged.
            if (sync is null || sync.ServedModids.Count == 0)
            {
                return;
            }

            Packet_ServerIdentification identification = __result?.Identification;
            if (identification is null)
            {
                return;
            }

            Packet_ModId[] mods = identification.GetMods();
            if (mods is null)
            {
                return;
            }

            int cleared = 0;
            foreach (Packet_ModId entry in mods)
            {
                if (entry is not null && entry.RequiredOnClient && sync.ServedModids.Contains(entry.Modid))
                {
                    // Entries already not required are not counted: with two served mods and only
                    // one listed as required, the log reads "1 of 2".
                    entry.RequiredOnClient = false;
                    cleared++;
                }
            }

            ServerMain.Logger.Notification("[norvirel] Cleared RequiredOnClient on {0} of {1} mod(s) in the identification packet, the server sends them itself.",
                cleared, sync.ServedModids.Count);
        }
    }
}
