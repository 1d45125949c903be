/*
 * A decoy that draws as its caster and pulls hostile attention. After 600 ticks, or when killed,
 * it releases a psychic burst that puts nearby pawns hostile to the caster's faction into a terror
 * or panic mental state. Spawning gives it the caster's faction and interrupts waiting or moving
 * hostiles so they pick targets again. The saved exploded flag makes the burst happen once,
 * whichever path fires first, and a static set records which maps hold a decoy.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;
using RimWorld;
using HarmonyLib;

namespace VPE_Nexus
{
    public class NamelessDecoy : ThingWithComps, IAttackTarget, ILoadReferenceable
    {
        /// <summary>
        /// Added on every spawn and removed only when the last decoy on a map despawns. The set is
        /// static, so it spans all maps.
        /// </summary>
        public static readonly HashSet<Map> mapsWithDecoys = new HashSet<Map>();

        public Pawn pawn;

        // Internal tick counter to explode after exactly 10 seconds:
        // 600 ticks = 10 seconds
        private int ticksLeft = 600;
        private bool exploded = false;

        public Thing Thing => this;

        public LocalTargetInfo TargetCurrentlyAimingAt => LocalTargetInfo.Invalid;

        /// <summary>
        /// The largest possible priority factor for attack target scoring.
        /// </summary>
        public float TargetPriorityFactor => float.MaxValue;

        public bool ThreatDisabled(IAttackTargetSearcher disabledFor)
        {
            return false;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref pawn, "pawn");
            Scribe_Values.Look(ref ticksLeft, "ticksLeft", 600);
            Scribe_Values.Look(ref exploded, "exploded", false);
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            if (!respawningAfterLoad && pawn != null)
            {
                // Faction is set before base.SpawnSetup, so the decoy already belongs to the
                // caster when it registers on the map. After a load the saved faction is kept.
                SetFactionDirect(pawn.Faction);
            }
            base.SpawnSetup(map, respawningAfterLoad);

            mapsWithDecoys.Add(map);

            // Force hostile pawns that are waiting or moving to drop their current job
            // so they reassess the best target and find the decoy.
            if (!respawningAfterLoad && pawn != null)
            {
                foreach (IAttackTarget potentialTarget in this.Map.attackTargetsCache.TargetsHostileToFaction(pawn.Faction))
                {
                    if (potentialTarget.Thing is Pawn potentialEnemy)
                    {
                        // Only pawns waiting in combat or moving
                        if (potentialEnemy.CurJobDef == JobDefOf.Wait_Combat ||
                            potentialEnemy.CurJobDef == JobDefOf.Goto)
                        {
                            // End current job so they evaluate other targets immediately on the next frame!
                            potentialEnemy.jobs.EndCurrentJob(JobCondition.InterruptForced);
                        }
                    }
                }
            }
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // Computed before base.DeSpawn, while Map is still set. Except(this) leaves this decoy
            // out, since it is still listed.
            bool anyOtherDecoy = this.Map.listerThings.AllThings.OfType<NamelessDecoy>().Except(this).Any();
            if (!anyOtherDecoy)
            {
                mapsWithDecoys.Remove(this.Map);
            }
            base.DeSpawn(mode);
        }

        protected override void Tick()
        {
            base.Tick();

            // Decrease tick counter
            ticksLeft--;

            // If 10s are reached, trigger explosion and destroy
            if (ticksLeft <= 0 && !exploded)
            {
                // Example: ticksLeft starts at 600 and reaches 0 on the 600th tick, when the decoy
                // bursts and vanishes. A loaded decoy resumes from its saved count.
                ExplodeAndDestroy();
            }
        }

        private void Explode()
        {
            // Set before anything else, so the timer path and the Kill path can never both burst.
            if (exploded) return;
            exploded = true;

            if (Map != null)
            {
                // Falls back to a second fleck when the first def is absent. The sound is skipped
                // when its def is absent.
                FleckDef fleckDef = DefDatabase<FleckDef>.GetNamedSilentFail("PsycastPsychicEffect") ??
                                     DefDatabase<FleckDef>.GetNamed("PsycastSkipInnerExit");
                FleckMaker.AttachedOverlay(this, fleckDef, Vector3.zero);

                SoundDef soundDef = DefDatabase<SoundDef>.GetNamedSilentFail("Psycast_PsychicPulse");
                if (soundDef != null)
                    soundDef.PlayOneShot(new TargetInfo(Position, Map));

                float explosionRadius = 4.9f;
                // A caster with the range upgrade hediff widens the burst radius from 4.9 to 7.9
                // cells.
                if (pawn != null && pawn.health != null && pawn.health.hediffSet != null && pawn.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_PassiveRangeUpgrade")))
                {
                    explosionRadius = 7.9f;
                }

                IEnumerable<Thing> radialThings = GenRadial.RadialDistinctThingsAround(Position, Map, explosionRadius, true);
                foreach (Thing t in radialThings.ToList())
                {
                    // A caster is needed to judge hostility, so without one nobody is affected.
                    // Dead or downed pawns are skipped.
                    if (t is Pawn p && !p.Dead && !p.Downed && pawn != null && p.HostileTo(pawn.Faction))
                    {
                        MentalStateDef terror = DefDatabase<MentalStateDef>.GetNamedSilentFail("Terror") ??
                                                 MentalStateDefOf.PanicFlee;
                        // Uses a Terror mental state if one is defined, else PanicFlee; forceWake
                        // lets sleeping pawns be affected.
                        p.mindState?.mentalStateHandler?.TryStartMentalState(terror, "Nameless Explosion", forceWake: true);
                    }
                }
            }
        }

        private void ExplodeAndDestroy()
        {
            if (!exploded)
            {
                Explode();
                Destroy(DestroyMode.Vanish);
            }
        }

        // Fallback: explode when the decoy is killed.
        public override void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null)
        {
            // Bursts before base.Kill destroys the decoy, while Map and Position are still valid.
            Explode();
            base.Kill(dinfo, exactCulprit);
        }

        /// <summary>
        /// Renders the caster's pawn at the decoy's location with the overlay flag set,
        /// so the damaged material is swapped for the duplicate overlay material while drawing.
        /// </summary>
        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            if (pawn != null && pawn.Drawer != null && pawn.Drawer.renderer != null)
            {
                // The flag stays on only for this one render call, so the material swap applies to
                // the decoy's drawing and not to the caster's own.
                NamelessDecoyOverlayUtility.DrawOverlay = true;
                pawn.Drawer.renderer.RenderPawnAt(drawLoc, Rot4.South, neverAimWeapon: false);
                NamelessDecoyOverlayUtility.DrawOverlay = false;
            }
        }
    }

    [HarmonyPatch]
    public static class Patch_DamagedMat
    {
        /// <summary>
        /// This prefix runs before GetDamagedMat and replaces the material it receives while the
        /// decoy overlay flag is on.
        /// </summary>
        [HarmonyPatch(typeof(DamageFlasher), "GetDamagedMat")]
        [HarmonyPrefix]
        static void GetDuplicateMat(ref Material baseMat)
        {
            if (NamelessDecoyOverlayUtility.DrawOverlay)
            {
                baseMat = NamelessDecoyOverlayUtility.GetDuplicateMat(baseMat);
            }
        }
    }
}
