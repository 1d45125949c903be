/*
 * Postfix on Projectile.Impact. When a living, spawned pawn launcher carries
 * VPE_Enigma_InfusionHediff, the projectile's intended target gains one Enemistad stack if it is a
 * living, spawned hostile pawn.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using VEF.Abilities;

namespace VPE_Nexus
{
    [HarmonyPatch(typeof(Projectile), "Impact")]
    public static class Patch_InfusionRanged
    {
        [HarmonyPostfix]
        public static void Postfix(Projectile __instance)
        {
            if (__instance == null || __instance.Launcher == null) return;

            Pawn caster = __instance.Launcher as Pawn;
            if (caster == null || caster.Dead || !caster.Spawned) return;

            HediffDef infusionDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_InfusionHediff");
            if (infusionDef == null || !caster.health.hediffSet.HasHediff(infusionDef)) return;

            HediffDef enemistadDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_Enemistad");
            if (enemistadDef == null) return;

            // Uses intendedTarget, not whatever the projectile actually hit, so a shot that lands
            // elsewhere still marks the aimed-at pawn.
            Pawn victim = __instance.intendedTarget.Thing as Pawn;
            if (victim == null || victim.Dead || !victim.Spawned) return;
            if (!victim.HostileTo(caster.Faction)) return;

            Hediff existing = victim.health.hediffSet.GetFirstHediffOfDef(enemistadDef);
            if (existing != null)
            {
                // Capped at 100 here, below the wells' limit of 200.
                if (existing.Severity < 100f)
                    existing.Severity += 1f;
            }
            else
            {
                victim.health.AddHediff(enemistadDef);
            }
        }
    }
}
