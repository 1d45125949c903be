/*
 * At startup, applies the Harmony patch attributes in this assembly once and logs that it did so.
 */
using Verse;
using HarmonyLib;

namespace VPE_Nexus
{
    [StaticConstructorOnStartup]
    public static class VPE_Nexus_Mod
    {
        static VPE_Nexus_Mod()
        {
            new Harmony("com.vpe_nexus.mod").PatchAll();
            Log.Message("VPE-Nexus: Harmony patches applied.");
        }
    }
}
