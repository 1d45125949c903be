/*
 * Lazily looks up the Unstoppable buff def and the melee cooldown stat for the patches. A failed
 * lookup stays null and is retried on each access, and callers skip their work on null.
 */
using Verse;
using RimWorld;

namespace VPE_Nexus
{
    internal static class UnstoppableCache
    {
        private static HediffDef _buffDef;
        private static StatDef _meleeCooldownDef;

        public static HediffDef BuffDef =>
            _buffDef ?? (_buffDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nexus_UnstoppableBuff"));

        public static StatDef MeleeCooldownDef =>
            _meleeCooldownDef ?? (_meleeCooldownDef = DefDatabase<StatDef>.GetNamedSilentFail("MeleeCooldownFactor"));
    }
}
