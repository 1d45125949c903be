/*
 * Rewards kills by an Unstoppable holder. After a pawn dies from damage whose instigator is
 * another pawn carrying the buff, the buff's Disappears timer is set back to 5000 ticks and a
 * positive message points at the killer.
 */
using Verse;
using HarmonyLib;
using RimWorld;

namespace VPE_Nexus
{
    [HarmonyPatch(typeof(Pawn), "Kill")]
    public static class Unstoppable_KillReset_Patch
    {
        public static void Postfix(Pawn __instance, DamageInfo? dinfo)
        {
            // Deaths without damage info have no instigator to reward.
            if (!dinfo.HasValue)
                return;

            Pawn killer = dinfo.Value.Instigator as Pawn;
            if (killer == null)
                return;

            // A pawn killing itself does not refresh its own buff.
            if (killer == __instance)
                return;

            if (killer.health?.hediffSet == null)
                return;

            if (UnstoppableCache.BuffDef == null)
                return;

            Hediff hediff = killer.health.hediffSet.GetFirstHediffOfDef(UnstoppableCache.BuffDef);
            if (hediff == null)
                return;

            var comp = hediff.TryGetComp<HediffComp_Disappears>();
            if (comp != null)
            {
                comp.ticksToDisappear = 5000;
                Messages.Message("¡Imparable! Duración restablecida.", killer, MessageTypeDefOf.PositiveEvent, false);
            }
        }
    }
}
