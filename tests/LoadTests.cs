/*
 * The host loads the mod folder, binds its defs and starts it, which applies its Harmony patches.
 */
using System.Linq;
using HarmonyLib;
using Verse;
using Xunit;

namespace VPE_Nexus.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ModLoadsBindsDefsAndAppliesPatches()
        {
            TestHost.Start();
            Assert.Contains("VPE-Nexus: Harmony patches applied.", TestHost.Loaded);
            Assert.DoesNotContain("[Error]", TestHost.Loaded);
            Assert.Same(DefDatabase<FleckDef>.GetNamed("VPE_EnigmaBlackHoleFleck"), VPE_FleckDefOf.VPE_EnigmaBlackHoleFleck);
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Pawn), nameof(Pawn.PreApplyDamage)));
            Assert.Contains(patches.Prefixes.Concat(patches.Postfixes), p => p.owner == "com.vpe_nexus.mod");
        }
    }
}
