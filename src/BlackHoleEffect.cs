/*
 * Runs a summoned gravity well as a ticking comp that destroys itself once it has no map or living
 * caster, or once maxTicks have passed. On separate hash-staggered intervals it refreshes a cached
 * list of pawns within pullRadius, steps hostile pawns one cell toward its centre, damages pawns
 * held at the centre and adds Enemistad stacks to hostiles in range. Pawns that reach the centre
 * cell join trappedPawns. The pull keeps that set pinned in place, the damage step reads it and
 * Ability_Annihilation sums it for its detonation. Both destroy paths release the set first.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace VPE_Nexus
{
    /// <summary>
    /// Defaults are a 9-cell radius, Enemistad every 180 ticks and a 3600-tick lifetime. The
    /// constructor binds these props to CompBlackHoleEffect.
    /// </summary>
    public class CompProperties_BlackHoleEffect : CompProperties
    {
        public float pullRadius = 9f;
        public int enemistadInterval = 180;
        public int maxTicks = 3600;

        public CompProperties_BlackHoleEffect()
        {
            compClass = typeof(CompBlackHoleEffect);
        }
    }

    public class CompBlackHoleEffect : ThingComp
    {
        /// <summary>
        /// Set by Ability_BlackHole before spawning. While it is null, the next tick destroys the
        /// parent. Its Faction decides who counts as hostile.
        /// </summary>
        public Pawn caster;
        public int abilityLevel = 1;
        private int currentTicks;

        /// <summary>
        /// Snapshot refreshed every 20 ticks, so the pull and Enemistad steps can see pawns that
        /// have since died or left; both recheck pawn state for that reason.
        /// </summary>
        private List<Pawn> tmpPawns = new List<Pawn>();
        /// <summary>
        /// Pawns standing on the centre cell. The stepwise pull skips them, and each pull tick
        /// teleports them back to the centre instead.
        /// </summary>
        public HashSet<Pawn> trappedPawns = new HashSet<Pawn>();

        public CompProperties_BlackHoleEffect Props => (CompProperties_BlackHoleEffect)props;

        public override void CompTick()
        {
            base.CompTick();

            if (parent.Map == null || caster == null || caster.Dead)
            {
                ReleaseTrappedPawns();
                parent.Destroy(DestroyMode.Vanish);
                return;
            }

            currentTicks++;
            if (currentTicks >= Props.maxTicks)
            {
                ReleaseTrappedPawns();
                parent.Destroy(DestroyMode.Vanish);
                return;
            }

            if (parent.IsHashIntervalTick(20))
            {
                CollectPawnsInRadius();
            }

            int pullInterval = GetPullInterval();
            if (parent.IsHashIntervalTick(pullInterval))
            {
                PullEnemies();
            }

            if (parent.IsHashIntervalTick(60))
            {
                ApplyChaosDamage();
            }

            if (parent.IsHashIntervalTick(Props.enemistadInterval))
            {
                ApplyEnemistad();
            }
        }

        public override void PostPostMake()
        {
            base.PostPostMake();
            trappedPawns = new HashSet<Pawn>();
            tmpPawns = new List<Pawn>();
        }

        private void CollectPawnsInRadius()
        {
            tmpPawns.Clear();
            foreach (Pawn pawn in parent.Map.mapPawns.AllPawnsSpawned)
            {
                if (pawn.Position.DistanceTo(parent.Position) <= Props.pullRadius)
                {
                    tmpPawns.Add(pawn);
                }
            }
        }

        private void PullEnemies()
        {
            for (int i = tmpPawns.Count - 1; i >= 0; i--)
            {
                Pawn pawn = tmpPawns[i];
                if (pawn.DestroyedOrNull() || !pawn.Spawned || pawn.Dead || pawn.Downed) continue;
                if (!pawn.HostileTo(caster.Faction)) continue;
                if (trappedPawns.Contains(pawn)) continue;

                // A pawn on the centre is trapped and has its path and jobs stopped; it is not
                // moved this tick.
                if (pawn.Position == parent.Position)
                {
                    trappedPawns.Add(pawn);
                    HoldPawnInPlace(pawn);
                    continue;
                }

                // Moves the pawn at most one cell per pull tick by setting Position directly.
                // Notify_Teleported(false, true) keeps the current job and resets the tweened draw
                // position.
                IntVec3 nextCell = GetNextCellTowardCenter(pawn.Position, parent.Map);
                if (nextCell.InBounds(parent.Map) && nextCell.Standable(parent.Map) && !nextCell.Filled(parent.Map))
                {
                    pawn.Position = nextCell;
                    pawn.Notify_Teleported(false, true);
                }
            }

            // Dead, destroyed or despawned pawns are collected and removed afterwards, because a
            // HashSet cannot change while it is enumerated. Survivors knocked off the centre are
            // snapped back.
            List<Pawn> toRemove = new List<Pawn>();
            foreach (Pawn pawn in trappedPawns)
            {
                if (pawn == null || pawn.Dead || pawn.Destroyed || !pawn.Spawned)
                {
                    toRemove.Add(pawn);
                    continue;
                }
                if (pawn.Position != parent.Position)
                {
                    pawn.Position = parent.Position;
                    pawn.Notify_Teleported(false, true);
                }
            }
            foreach (Pawn pawn in toRemove)
                trappedPawns.Remove(pawn);
        }

        /// <summary>
        /// Greedy one-step search: it tries the horizontal, vertical and diagonal neighbour toward
        /// the centre and keeps whichever usable cell is strictly closer by squared distance,
        /// otherwise the pawn's own cell. Mathf.Sign returns 1 for zero, so a pawn in the centre's
        /// column gets a sideways candidate, which the distance test rejects. Example: pawn (5,8),
        /// centre (10,10); the candidates score 20, 26 and 17 against 29, so the diagonal (6,9)
        /// wins.
        /// </summary>
        private IntVec3 GetNextCellTowardCenter(IntVec3 pawnPos, Map map)
        {
            int stepX = (int)Mathf.Sign(parent.Position.x - pawnPos.x);
            int stepZ = (int)Mathf.Sign(parent.Position.z - pawnPos.z);

            IntVec3 bestCell = pawnPos;
            float bestDist = pawnPos.DistanceToSquared(parent.Position);

            IntVec3[] candidates = new IntVec3[]
            {
                new IntVec3(pawnPos.x + stepX, 0, pawnPos.z),
                new IntVec3(pawnPos.x, 0, pawnPos.z + stepZ),
                new IntVec3(pawnPos.x + stepX, 0, pawnPos.z + stepZ)
            };

            foreach (IntVec3 cell in candidates)
            {
                if (!cell.InBounds(map) || !cell.Standable(map) || cell.Filled(map)) continue;
                float dist = cell.DistanceToSquared(parent.Position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestCell = cell;
                }
            }

            return bestCell;
        }

        /// <summary>
        /// Every 60 ticks, each trapped hostile non-mechanoid takes 2 blunt damage times the
        /// caster's reflection multiplier, credited to the caster; with severity 100 that is 3 per
        /// hit. Mechanoids stay trapped but take no damage here.
        /// </summary>
        private void ApplyChaosDamage()
        {
            float reflectionMultiplier = GetReflectionMultiplier();

            var toReleaseByDamage = new List<Pawn>();
            foreach (Pawn pawn in trappedPawns)
            {
                if (pawn.DestroyedOrNull() || !pawn.Spawned || pawn.Dead)
                {
                    toReleaseByDamage.Add(pawn);
                    continue;
                }
                if (!pawn.HostileTo(caster.Faction)) continue;
                if (pawn.RaceProps.IsMechanoid) continue;

                DamageInfo dinfo = new DamageInfo(DamageDefOf.Blunt, 2f * reflectionMultiplier, 0f, -1f, caster);
                pawn.TakeDamage(dinfo);
            }
            foreach (Pawn pawn in toReleaseByDamage)
                trappedPawns.Remove(pawn);
        }

        private void HoldPawnInPlace(Pawn pawn)
        {
            if (pawn.pather != null)
                pawn.pather.StopDead();
            if (pawn.jobs != null)
                pawn.jobs.StopAll(false);
        }

        private void ReleaseTrappedPawns()
        {
            foreach (Pawn pawn in trappedPawns)
            {
                if (pawn == null || !pawn.Spawned || pawn.Dead) continue;

                if (pawn.pather != null)
                    pawn.pather.StopDead();
                if (pawn.jobs != null)
                    pawn.jobs.StopAll(false);
            }
            trappedPawns.Clear();
        }

        /// <summary>
        /// Marks every live, non-downed hostile in the snapshot, trapped or not, with 4 stacks for
        /// mechanoids and 1 otherwise. A new hediff starts at the def's initial severity. Stacking
        /// stops once severity reaches 200, but the last add can pass it, so 199 plus 4 gives 203.
        /// </summary>
        private void ApplyEnemistad()
        {
            HediffDef enemistadDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_Enemistad");
            if (enemistadDef == null) return;

            foreach (Pawn pawn in tmpPawns)
            {
                if (pawn.DestroyedOrNull() || !pawn.Spawned || pawn.Dead || pawn.Downed) continue;
                if (!pawn.HostileTo(caster.Faction)) continue;

                int stacksToAdd = pawn.RaceProps.IsMechanoid ? 4 : 1;
                Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(enemistadDef);
                if (existing != null)
                {
                    if (existing.Severity < 200f)
                        existing.Severity += stacksToAdd;
                }
                else
                {
                    pawn.health.AddHediff(enemistadDef);
                }
            }
        }

        /// <summary>
        /// Returns 1 plus 0.005 per severity point of the caster's VPE_Enigma_NegativeReflection,
        /// or 1 when the def or hediff is absent.
        /// </summary>
        private float GetReflectionMultiplier()
        {
            HediffDef negRefDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_NegativeReflection");
            if (negRefDef == null) return 1f;

            Hediff existing = caster?.health?.hediffSet?.GetFirstHediffOfDef(negRefDef);
            if (existing == null) return 1f;

            return 1f + (existing.Severity * 0.005f);
        }

        /// <summary>
        /// Tier 3 is checked first, so a caster with both buffs gets 30 ticks.
        /// </summary>
        private int GetPullInterval()
        {
            if (caster == null) return 100;

            HediffDef tier3Def = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_PullSpeedTier3");
            HediffDef tier1Def = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_PullSpeedBuff");

            if (tier3Def != null && caster.health.hediffSet.HasHediff(tier3Def))
                return 30;
            if (tier1Def != null && caster.health.hediffSet.HasHediff(tier1Def))
                return 50;

            return 100;
        }
    }
}
