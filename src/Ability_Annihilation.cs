/*
 * Detonates every spawned gravity well on the caster's map at once. For each well it sums the
 * Enemistad severity of that well's trapped pawns. It turns the sum into damage using the caster's
 * melee skill, the primary weapon's melee damage multiplier and the reflection multiplier. It then
 * explodes in a 9-cell radius with the caster as instigator and destroys the well. base.Cast runs
 * only once wells were found, so a missing def or an empty map costs nothing.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using VEF.Abilities;

namespace VPE_Nexus
{
    public class Ability_Annihilation : Ability
    {
        private const float explosionRadius = 9f;

        public override void Cast(params GlobalTargetInfo[] targets)
        {
            if (pawn.Map == null) return;

            ThingDef bhDef = DefDatabase<ThingDef>.GetNamedSilentFail("VPE_EnigmaBlackHole");
            HediffDef enemistadDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_Enemistad");
            DamageDef annDef = DefDatabase<DamageDef>.GetNamedSilentFail("VPE_Enigma_Annihilation");

            if (bhDef == null || enemistadDef == null || annDef == null) return;

            var bhThings = pawn.Map.listerThings.ThingsOfDef(bhDef);
            var activeBHs = new List<Thing>();
            foreach (var bh in bhThings)
            {
                if (bh.Spawned) activeBHs.Add(bh);
            }
            if (activeBHs.Count == 0) return;

            // Falls back to melee level 1 without skills and to a multiplier of 1 without a
            // primary weapon.
            float meleeSkill = pawn.skills?.GetSkill(SkillDefOf.Melee)?.Level ?? 1;
            float meleeMultiplier = pawn.equipment?.Primary?.GetStatValue(StatDefOf.MeleeWeapon_DamageMultiplier) ?? 1f;
            float reflectionMultiplier = GetReflectionMultiplier();

            foreach (Thing blackHole in activeBHs)
            {
                if (!blackHole.Spawned) continue;

                float sumEnemistadStacks = 0f;
                CompBlackHoleEffect comp = blackHole.TryGetComp<CompBlackHoleEffect>();
                if (comp != null)
                {
                    // Only trapped pawns count; hostiles still being pulled add nothing to this
                    // well's damage.
                    foreach (Pawn victim in new List<Pawn>(comp.trappedPawns))
                    {
                        if (victim?.health?.hediffSet != null)
                        {
                            Hediff enemistad = victim.health.hediffSet.GetFirstHediffOfDef(enemistadDef);
                            if (enemistad != null)
                                sumEnemistadStacks += enemistad.Severity;
                        }
                    }
                }

                // Example: trapped stacks of 10 and 20, melee 8, multiplier 1 and reflection 1.5
                // give (1.5*30*8 + 1)*1.5 = 541.5, which rounds to 542. A well with no stacks
                // deals the multiplier times reflection, at least 1.
                int annihilationDmg = Mathf.RoundToInt(
                    Mathf.Max((1.5f * sumEnemistadStacks * meleeSkill + meleeMultiplier) * reflectionMultiplier, 1f)
                );

                SoundDef explosionSound = DefDatabase<SoundDef>.GetNamed("Explosion_Bomb", false);
                GenExplosion.DoExplosion(
                    blackHole.Position,
                    blackHole.Map,
                    explosionRadius,
                    annDef,
                    pawn,
                    annihilationDmg,
                    0f,
                    explosionSound,
                    null,
                    null,
                    null,
                    null,
                    0f,
                    1,
                    null,
                    null,
                    255,
                    false,
                    null,
                    0f,
                    1,
                    0f,
                    false,
                    null,
                    null
                );

                blackHole.Destroy(DestroyMode.KillFinalize);
            }

            base.Cast(targets);
        }

        /// <summary>
        /// Same formula as the comp's: 1 plus 0.005 per severity point of the caster's negative
        /// reflection hediff.
        /// </summary>
        private float GetReflectionMultiplier()
        {
            HediffDef negRefDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_NegativeReflection");
            if (negRefDef == null) return 1f;

            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(negRefDef);
            if (existing == null) return 1f;

            return 1f + (existing.Severity * 0.005f);
        }
    }
}
