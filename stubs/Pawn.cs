/*
 * Stand-in for the game host's pawns: the pawn and its trackers (jobs, path, melee, equipment,
 * skills, mind, meditation, flight, drawing), verbs, projectiles and the hostile pawns' fight AI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using VEF.Abilities;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps, IAttackTarget, IAttackTargetSearcher
    {
        public Pawn_HealthTracker health;
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;
        public Pawn_MeleeVerbs meleeVerbs;
        public Pawn_EquipmentTracker equipment;
        public Pawn_SkillTracker skills;
        public Pawn_MindState mindState;
        public Pawn_PsychicEntropyTracker psychicEntropy;
        public Pawn_FlightTracker flight;
        public Pawn_DrawTracker Drawer;
        public bool Drafted;
        internal int cooldownTicksLeft;

        public bool Dead => health.dead;
        public bool Downed => health.Downed;
        public RaceProperties RaceProps => def.race;
        public JobDef CurJobDef => jobs.curJob?.def;
        public int TicksPerMoveCardinal => (int)Math.Round(60f / this.GetStatValue(StatDefOf.MoveSpeed));
        public int TicksPerMoveDiagonal => (int)Math.Round(TicksPerMoveCardinal * 1.41f);
        public CompAbilities Abilities => TryGetComp<CompAbilities>();
        public Thing Thing => this;
        public LocalTargetInfo TargetCurrentlyAimingAt => mindState.enemyTarget ?? LocalTargetInfo.Invalid;
        public float TargetPriorityFactor => 1f;

        public bool ThreatDisabled(IAttackTargetSearcher disabledFor) => Dead || Downed;

        public override void PostMake()
        {
            health = new Pawn_HealthTracker(this);
            jobs = new Pawn_JobTracker(this);
            pather = new Pawn_PathFollower(this);
            meleeVerbs = new Pawn_MeleeVerbs(this);
            equipment = new Pawn_EquipmentTracker();
            skills = new Pawn_SkillTracker();
            mindState = new Pawn_MindState(this);
            psychicEntropy = new Pawn_PsychicEntropyTracker(this);
            Drawer = new Pawn_DrawTracker(this);
            comps.Add(new CompAbilities { parent = this });
            base.PostMake();
        }

        protected override void Tick()
        {
            base.Tick();
            health.HealthTick();
            if (Dead || !Spawned)
                return;
            if (cooldownTicksLeft > 0)
                cooldownTicksLeft--;
            mindState.mentalStateHandler.MentalStateTick();
            // Hostile pawns choose fights here in their own tick, checking for a new target once
            // every 60 ticks while attacking, whereas the game drives this through the pawn's
            // think tree.
            if (Faction != null && Faction.HostileTo(Faction.OfPlayer) && !mindState.mentalStateHandler.InMentalState && !Downed)
            {
                Job cur = jobs.curJob;
                if (cur == null || ((cur.def == JobDefOf.AttackMelee || cur.def == JobDefOf.AttackStatic) && this.IsHashIntervalTick(60)))
                {
                    Job job = new JobGiver_AIFightEnemy().TryGiveJob(this);
                    if (job != null && (cur == null || cur.targetA.Thing != job.targetA.Thing))
                        jobs.StartJob(job);
                }
            }
            jobs.JobTrackerTick();
            pather.PatherTick();
        }

        public override void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed)
        {
            base.PreApplyDamage(ref dinfo, out absorbed);
        }

        public override void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null)
        {
            if (Dead)
                return;
            // Dying only sets the dead flag, ends the job and despawns the pawn; no corpse is
            // spawned, unlike the game, where a killed pawn leaves a corpse on the map.
            health.dead = true;
            Console.WriteLine(Label + " dies" + (dinfo?.Instigator != null ? " (killed by " + dinfo.Value.Instigator.Label + ")" : ""));
            jobs.EndCurrentJob(JobCondition.InterruptForced);
            if (Spawned)
                DeSpawn(DestroyMode.KillFinalize);
        }

        public Verb TryGetAttackVerb(Thing target, bool allowManualCastWeapons = false, bool allowTurrets = false)
        {
            ThingDef weapon = equipment.Primary?.def;
            if (weapon?.projectile != null)
                return new Verb_Shoot { caster = this, weaponDef = weapon };
            return meleeVerbs.TryGetMeleeVerb(target);
        }

        public void Notify_Teleported(bool endCurrentJob = true, bool resetTweenedPos = true)
        {
            if (endCurrentJob)
                jobs.EndCurrentJob(JobCondition.InterruptForced);
            pather.nextCell = IntVec3.Invalid;
        }

        public new void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            Drawer.renderer.RenderPawnAt(drawLoc);
        }

        public void DrawGUIOverlay()
        {
            Console.WriteLine("Label " + Label + " at " + Position);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref Drafted, "drafted");
            int melee = skills.GetSkill(SkillDefOf.Melee).Level;
            Scribe_Values.Look(ref melee, "melee", 5);
            skills.GetSkill(SkillDefOf.Melee).Level = melee;
            string weapon = equipment.Primary?.def.defName;
            Scribe_Values.Look(ref weapon, "weapon");
            if (Scribe.mode == LoadSaveMode.LoadingVars && weapon != null)
                equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(weapon));
            Scribe.LookList(health.hediffSet.hediffs, "hediffs", h => h.def.defName, name => HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed(name), this));
            Scribe.LookList(Abilities.learnedAbilities, "abilities", a => a.def.defName, name => Abilities.MakeAbility(DefDatabase<AbilityDef>.GetNamed(name)));
        }
    }

    public class Pawn_EquipmentTracker
    {
        public ThingWithComps Primary;
    }

    public class SkillRecord
    {
        public SkillDef def;
        public int Level = 5;
    }

    public class Pawn_SkillTracker
    {
        private readonly List<SkillRecord> skills = new List<SkillRecord>();

        public SkillRecord GetSkill(SkillDef def)
        {
            SkillRecord record = skills.FirstOrDefault(s => s.def == def);
            if (record == null)
                skills.Add(record = new SkillRecord { def = def });
            return record;
        }
    }

    public class Pawn_MindState
    {
        public Thing enemyTarget;
        public MentalStateHandler mentalStateHandler;

        public Pawn_MindState(Pawn pawn)
        {
            mentalStateHandler = new MentalStateHandler(pawn);
        }
    }

    public class MentalStateHandler
    {
        private readonly Pawn pawn;
        public MentalStateDef CurStateDef;
        private int ticksLeft;

        public MentalStateHandler(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool InMentalState => CurStateDef != null;

        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forceWake = false, bool causedByMood = false, Pawn otherPawn = null, bool transitionSilently = false)
        {
            if (pawn.Dead || InMentalState)
                return false;
            CurStateDef = stateDef;
            ticksLeft = stateDef.recoverAfterTicks;
            Console.WriteLine(pawn.Label + " enters mental state " + stateDef.defName + (reason != null ? " (" + reason + ")" : ""));
            pawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
            return true;
        }

        internal void MentalStateTick()
        {
            if (InMentalState && --ticksLeft <= 0)
            {
                Console.WriteLine(pawn.Label + " recovers from " + CurStateDef.defName);
                CurStateDef = null;
            }
        }
    }

    public class Pawn_PsychicEntropyTracker
    {
        private readonly Pawn pawn;

        public Pawn_PsychicEntropyTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool IsCurrentlyMeditating => pawn.CurJobDef == JobDefOf.Meditate;
    }

    public class Pawn_FlightTracker
    {
        private Pawn pawn;
        private bool flying;

        public Pawn_FlightTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool Flying => flying;

        public void StartFlying()
        {
            flying = true;
            Console.WriteLine(pawn.Label + " takes flight");
        }

        public void ForceLand()
        {
            flying = false;
            Console.WriteLine(pawn.Label + " lands");
        }
    }

    public class Pawn_DrawTracker
    {
        public PawnRenderer renderer;

        public Pawn_DrawTracker(Pawn pawn)
        {
            renderer = new PawnRenderer(pawn);
        }
    }

    public class PawnRenderer
    {
        public PawnRenderTree renderTree;
        public DamageFlasher flasher = new DamageFlasher();

        public PawnRenderer(Pawn pawn)
        {
            renderTree = new PawnRenderTree { pawn = pawn };
        }

        public void RenderPawnAt(Vector3 drawLoc, Rot4? rotOverride = null, bool neverAimWeapon = false)
        {
            renderTree.Draw(drawLoc);
        }
    }

    public class PawnRenderTree
    {
        public Pawn pawn;

        public void Draw(Vector3 drawLoc)
        {
            Material body = pawn.Drawer.renderer.flasher.GetDamagedMat(MaterialPool.MatFrom("Things/Pawn/" + pawn.Label));
            Graphics.DrawMesh(MeshPool.plane10, drawLoc, Quaternion.identity, body, 0);
        }
    }

    public class DamageFlasher
    {
        public Material GetDamagedMat(Material baseMat)
        {
            // Always returns the base material, so a pawn never flashes after a hit, unlike the
            // game, which tints the material for a short time after damage.
            return baseMat;
        }
    }

    public class Verb
    {
        public Pawn caster;
        public ThingDef weaponDef;

        public Pawn CasterPawn => caster;
        public int CooldownTicks => weaponDef?.cooldownTicks ?? 120;

        public virtual bool Available() => true;
    }

    public class Verb_MeleeAttack : Verb
    {
        public float GetNonMissChance(LocalTargetInfo target)
        {
            // Hit chance starts at 0.6 and gains 0.02 per melee level, clamped to 1, e.g. level 5
            // gives 0.7 and level 20 gives 1.0; the game reads the pawn's melee hit chance stat
            // instead.
            return Mathf.Clamp01(0.6f + 0.02f * caster.skills.GetSkill(SkillDefOf.Melee).Level);
        }

        public float GetDodgeChance(LocalTargetInfo target)
        {
            return target.Thing is Pawn p && !p.Downed ? 0.05f : 0f;
        }

        internal void Attack(Thing target)
        {
            if (Rand.Value >= GetNonMissChance(target) * (1f - GetDodgeChance(target)))
            {
                Console.WriteLine(caster.Label + " misses " + target.Label);
                return;
            }
            target.TakeDamage(new DamageInfo(weaponDef?.damage ?? DamageDefOf.Blunt, weaponDef?.damageAmount ?? 8f, 0f, -1f, caster, null, weaponDef ?? caster.def));
        }
    }

    public class Pawn_MeleeVerbs
    {
        private Pawn pawn;

        public Pawn_MeleeVerbs(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public Pawn Pawn => pawn;

        public Verb TryGetMeleeVerb(Thing target)
        {
            ThingDef weapon = pawn.equipment.Primary?.def;
            return new Verb_MeleeAttack { caster = pawn, weaponDef = weapon != null && weapon.IsMeleeWeapon ? weapon : null };
        }

        public bool TryMeleeAttack(Thing target, Verb verbToUse = null, bool surpriseAttack = false)
        {
            if (pawn.cooldownTicksLeft > 0)
                return false;
            Verb verb = verbToUse ?? TryGetMeleeVerb(target);
            if (verb == null || !verb.Available())
                return false;
            ((Verb_MeleeAttack)verb).Attack(target);
            pawn.cooldownTicksLeft = (int)Math.Round(verb.CooldownTicks * pawn.GetStatValue(StatDefOf.MeleeCooldownFactor));
            return true;
        }
    }

    public class Verb_Shoot : Verb
    {
        internal void Shoot(Thing target)
        {
            Projectile projectile = (Projectile)GenSpawn.Spawn(weaponDef.projectile, caster.Position, caster.Map);
            projectile.Launch(caster, target, target, ProjectileHitFlags.All);
        }
    }

    [Flags]
    public enum ProjectileHitFlags
    {
        None = 0,
        IntendedTarget = 1,
        All = 7
    }

    public class Projectile : ThingWithComps
    {
        protected Thing launcher;
        public LocalTargetInfo intendedTarget;
        private LocalTargetInfo usedTarget;
        private ThingDef equipmentDef;
        private int ticksToImpact;

        public Thing Launcher => launcher;

        public void Launch(Thing launcher, LocalTargetInfo usedTarget, LocalTargetInfo intendedTarget, ProjectileHitFlags hitFlags, bool preventFriendlyFire = false, Thing equipment = null)
        {
            this.launcher = launcher;
            this.usedTarget = usedTarget;
            this.intendedTarget = intendedTarget;
            equipmentDef = equipment?.def ?? (launcher as Pawn)?.equipment.Primary?.def;
            ticksToImpact = Math.Max(1, (int)Math.Ceiling(Position.DistanceTo(usedTarget.Cell) / def.speed));
            Console.WriteLine(launcher.Label + " launches " + def.defName + " at " + usedTarget);
        }

        protected override void Tick()
        {
            base.Tick();
            if (--ticksToImpact <= 0)
                Impact(usedTarget.Thing);
        }

        protected virtual void Impact(Thing hitThing, bool blockedByShield = false)
        {
            // Only the used target can be hit and the shot never misses, unlike the game, where a
            // projectile can miss or strike other things on its way.
            if (hitThing != null && hitThing.Spawned)
                hitThing.TakeDamage(new DamageInfo(def.damage, def.damageAmount, 0f, -1f, launcher, null, equipmentDef));
            Destroy();
        }
    }
}

namespace Verse.AI
{
    public enum JobCondition
    {
        Succeeded,
        InterruptForced
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public Ability ability;

        public Job(JobDef def, LocalTargetInfo targetA)
        {
            this.def = def;
            this.targetA = targetA;
        }
    }

    public class Pawn_JobTracker
    {
        private Pawn pawn;
        public Job curJob;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// Always starts the job and returns true, with no check that the pawn can do it, unlike
        /// the game, which can refuse an ordered job and return false.
        /// </summary>
        public bool TryTakeOrderedJob(Job job)
        {
            StartJob(job);
            return true;
        }

        internal void StartJob(Job job)
        {
            EndCurrentJob(JobCondition.InterruptForced);
            curJob = job;
            Console.WriteLine(pawn.Label + " starts " + job.def.defName + (job.targetA.IsValid ? " on " + job.targetA : ""));
            if (job.def == JobDefOf.Goto)
                pawn.pather.StartPath(job.targetA.Cell);
            if (job.ability != null)
            {
                job.ability.Cast(new GlobalTargetInfo(job.targetA));
                if (curJob == job)
                    curJob = null;
            }
        }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true)
        {
            if (curJob == null)
                return;
            Console.WriteLine(pawn.Label + " ends " + curJob.def.defName + " (" + condition + ")");
            curJob = null;
            pawn.pather.StopDead();
        }

        public void StopAll(bool ifLayingKeepLaying = false, bool canReturnToPool = true)
        {
            // Both arguments are ignored here, unlike the game, which keeps a lying pawn lying
            // when asked.
            EndCurrentJob(JobCondition.InterruptForced);
        }

        internal void JobTrackerTick()
        {
            if (curJob == null)
                return;
            if (curJob.def == JobDefOf.Goto && !pawn.pather.Moving)
                EndCurrentJob(JobCondition.Succeeded);
            else if (curJob.def == JobDefOf.AttackMelee || curJob.def == JobDefOf.AttackStatic)
                AttackTick(curJob.targetA.Thing);
        }

        private void AttackTick(Thing target)
        {
            Verb verb = target == null || target.Destroyed || !target.Spawned ? null : pawn.TryGetAttackVerb(target);
            if (verb == null)
            {
                EndCurrentJob(JobCondition.Succeeded);
                return;
            }
            float distance = pawn.Position.DistanceTo(target.Position);
            bool shoot = verb is Verb_Shoot && distance <= verb.weaponDef.range && GenSight.LineOfSight(pawn.Position, target.Position, pawn.Map);
            if (shoot || (!(verb is Verb_Shoot) && distance <= 1.5f))
            {
                pawn.pather.StopDead();
                if (shoot && pawn.cooldownTicksLeft <= 0 && verb.Available())
                {
                    ((Verb_Shoot)verb).Shoot(target);
                    pawn.cooldownTicksLeft = verb.CooldownTicks;
                }
                else if (!shoot)
                {
                    pawn.meleeVerbs.TryMeleeAttack(target);
                }
            }
            else if (!pawn.pather.Moving || pawn.pather.destination != target.Position)
            {
                pawn.pather.StartPath(target.Position);
            }
        }
    }

    public class Pawn_PathFollower
    {
        private Pawn pawn;
        internal IntVec3 destination = IntVec3.Invalid;
        internal IntVec3 nextCell = IntVec3.Invalid;
        private float costLeft;

        public Pawn_PathFollower(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public bool Moving => destination.IsValid;

        public void StartPath(IntVec3 dest)
        {
            destination = dest;
        }

        public void StopDead()
        {
            destination = IntVec3.Invalid;
            nextCell = IntVec3.Invalid;
        }

        public float CostToMoveIntoCell(IntVec3 c)
        {
            bool diagonal = c.x != pawn.Position.x && c.z != pawn.Position.z;
            pawn.Map.terrainCost.TryGetValue(c, out float terrain);
            return (diagonal ? pawn.TicksPerMoveDiagonal : pawn.TicksPerMoveCardinal) + terrain;
        }

        /// <summary>
        /// There is no path search: each step moves one cell toward the destination, trying the
        /// diagonal, then the x step, then the z step, and movement stops when none of them is
        /// standable, unlike the game, which plans a full path around walls.
        /// </summary>
        internal void PatherTick()
        {
            if (!Moving)
                return;
            if (pawn.Position == destination)
            {
                StopDead();
                return;
            }
            if (!nextCell.IsValid)
            {
                int dx = Math.Sign(destination.x - pawn.Position.x), dz = Math.Sign(destination.z - pawn.Position.z);
                nextCell = new[] { new IntVec3(pawn.Position.x + dx, 0, pawn.Position.z + dz), new IntVec3(pawn.Position.x + dx, 0, pawn.Position.z), new IntVec3(pawn.Position.x, 0, pawn.Position.z + dz) }
                    .Where(c => c != pawn.Position && c.Standable(pawn.Map)).DefaultIfEmpty(IntVec3.Invalid).First();
                if (!nextCell.IsValid)
                {
                    StopDead();
                    return;
                }
                costLeft = CostToMoveIntoCell(nextCell);
                Console.WriteLine(pawn.Label + " steps to " + nextCell + " (" + costLeft.ToString("0.#") + " ticks)");
            }
            if (--costLeft <= 0f)
            {
                pawn.Position = nextCell;
                nextCell = IntVec3.Invalid;
                if (pawn.Position == destination)
                    StopDead();
            }
        }
    }

    public interface IAttackTarget
    {
        Thing Thing { get; }
        LocalTargetInfo TargetCurrentlyAimingAt { get; }
        float TargetPriorityFactor { get; }
        bool ThreatDisabled(IAttackTargetSearcher disabledFor);
    }

    public interface IAttackTargetSearcher
    {
        Thing Thing { get; }
    }

    public class AttackTargetsCache
    {
        private readonly Map map;

        public AttackTargetsCache(Map map)
        {
            this.map = map;
        }

        public List<IAttackTarget> TargetsHostileToFaction(Faction faction)
        {
            return map.things.OfType<IAttackTarget>().Where(t => t.Thing.HostileTo(faction)).ToList();
        }

        public List<IAttackTarget> GetPotentialTargetsFor(IAttackTargetSearcher th)
        {
            return TargetsHostileToFaction(th.Thing.Faction).Where(t => t.Thing != th.Thing).ToList();
        }
    }

    public static class AttackTargetFinder
    {
        public static IAttackTarget BestAttackTarget(IAttackTargetSearcher searcher, float maxDist = 9999f)
        {
            Thing s = searcher.Thing;
            return s.Map.attackTargetsCache.GetPotentialTargetsFor(searcher)
                .Where(t => !t.ThreatDisabled(searcher) && t.Thing.Position.DistanceTo(s.Position) <= maxDist && CanSee(s, t.Thing))
                .OrderBy(t => t.Thing.Position.DistanceToSquared(s.Position)).FirstOrDefault();
        }

        public static bool CanSee(Thing searcher, Thing target)
        {
            return GenSight.LineOfSight(searcher.Position, target.Position, searcher.Map);
        }
    }
}

namespace RimWorld
{
    public class JobGiver_AIFightEnemy
    {
        public void UpdateEnemyTarget(Pawn pawn)
        {
            Thing target = pawn.mindState.enemyTarget;
            if (target != null && (target.Destroyed || !target.Spawned || (target is Pawn p && (p.Dead || p.Downed))))
                pawn.mindState.enemyTarget = null;
            if (pawn.mindState.enemyTarget == null)
                pawn.mindState.enemyTarget = AttackTargetFinder.BestAttackTarget(pawn, 30f)?.Thing;
        }

        public Job TryGiveJob(Pawn pawn)
        {
            UpdateEnemyTarget(pawn);
            Thing target = pawn.mindState.enemyTarget;
            Verb verb = target == null ? null : pawn.TryGetAttackVerb(target);
            return verb == null ? null : new Job(verb is Verb_Shoot ? JobDefOf.AttackStatic : JobDefOf.AttackMelee, target);
        }
    }
}
