/*
 * Places gravity wells at a target cell and previews the placement while aiming. Cast refuses a
 * target within 1.5 cells of a spawned well, or when the map already holds the limit of 2 wells (4
 * with the expansion hediff). Otherwise it pays through base.Cast, creates the well, binds the
 * caster to its comp, plays a sound and spawns the well. A Harmony postfix on the targeter draws a
 * 9-cell radius around the mouse and turns it red under the same two conditions.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.Sound;
using VEF.Abilities;
using HarmonyLib;

namespace VPE_Nexus
{
    public class Ability_BlackHole : Ability
    {
        private const float effectRadius = 9f;
        private const float overlapRadius = 1.5f;

        private int GetMaxBlackHoles()
        {
            HediffDef expansionDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_BHExpansionHediff");
            if (expansionDef != null && pawn.health.hediffSet.HasHediff(expansionDef))
                return 4;
            return 2;
        }

        public override void Cast(params GlobalTargetInfo[] targets)
        {
            // An empty target list or an off-map cell aborts before any cost.
            if (targets.Length == 0 || !targets[0].Cell.InBounds(pawn.Map)) return;

            ThingDef bhDef = DefDatabase<ThingDef>.GetNamed("VPE_EnigmaBlackHole");
            var bhThings = pawn.Map.listerThings.ThingsOfDef(bhDef);

            foreach (var bh in bhThings)
            {
                if (bh.Spawned && targets[0].Cell.DistanceTo(bh.Position) < overlapRadius)
                {
                    // VEF gasta cooldown y cobra aunque no spawneemos nada — bloqueamos antes
                    return;
                }
            }

            // Counts every spawned well on the map, whoever cast it.
            int spawnedCount = 0;
            foreach (var bh in bhThings)
            {
                if (bh.Spawned) spawnedCount++;
            }
            if (spawnedCount >= GetMaxBlackHoles()) return;

            base.Cast(targets);

            // The caster is set before spawning, so the comp's first tick finds a living caster
            // instead of destroying the well.
            Thing newBlackHole = ThingMaker.MakeThing(bhDef);
            CompBlackHoleEffect comp = newBlackHole.TryGetComp<CompBlackHoleEffect>();
            if (comp != null)
            {
                comp.caster = pawn;
                comp.abilityLevel = 1;
            }

            SoundDef sound = DefDatabase<SoundDef>.GetNamed("VPE_Enigma_Distortion", false);
            if (sound != null)
                sound.PlayOneShot(new TargetInfo(targets[0].Cell, pawn.Map));

            GenSpawn.Spawn(newBlackHole, targets[0].Cell, pawn.Map, pawn.Rotation);
        }
    }

    [HarmonyPatch(typeof(Targeter), nameof(Targeter.TargeterOnGUI))]
    public static class Targeter_OnGUI_BlackHole_Patch
    {
        private const float effectRadius = 9f;
        private const float overlapRadius = 1.5f;

        /// <summary>
        /// Repeats Cast's overlap and limit checks only to colour the preview. The radius 9 matches
        /// the comp's default pullRadius, so changing either value puts the preview out of step.
        /// </summary>
        public static void Postfix(Targeter __instance)
        {
            if (__instance.targetingSource == null) return;

            Ability_BlackHole bhAbility = __instance.targetingSource as Ability_BlackHole;
            if (bhAbility == null) return;

            IntVec3 cell = UI.MouseCell();
            if (!cell.InBounds(bhAbility.pawn.Map)) return;

            // RadialCellsAround includes the centre cell, and out-of-bounds cells are dropped
            // before drawing.
            List<IntVec3> cells = new List<IntVec3>();
            foreach (IntVec3 c in GenRadial.RadialCellsAround(cell, effectRadius, true))
            {
                if (c.InBounds(bhAbility.pawn.Map))
                    cells.Add(c);
            }

            bool valid = true;
            ThingDef bhDef = DefDatabase<ThingDef>.GetNamedSilentFail("VPE_EnigmaBlackHole");
            // If the well def is missing, the preview stays white.
            if (bhDef != null)
            {
                foreach (Thing t in bhAbility.pawn.Map.listerThings.ThingsOfDef(bhDef))
                {
                    if (t.Spawned && cell.DistanceTo(t.Position) < overlapRadius)
                    {
                        valid = false;
                        break;
                    }
                }

                HediffDef expansionDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_BHExpansionHediff");
                int maxBH = (expansionDef != null && bhAbility.pawn.health.hediffSet.HasHediff(expansionDef)) ? 4 : 2;

                int spawned = 0;
                foreach (Thing t in bhAbility.pawn.Map.listerThings.ThingsOfDef(bhDef))
                {
                    if (t.Spawned) spawned++;
                }
                if (spawned >= maxBH)
                    valid = false;
            }

            Color col = valid ? Color.white : Color.red;
            GenDraw.DrawFieldEdges(cells, col);
        }
    }
}
