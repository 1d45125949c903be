/*
 * Stand-in for the VEF.Abilities framework the mod builds on: ability defs, the pawn's abilities
 * comp that ticks them, and the base ability with its cooldown, targeting and cast job.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;

namespace VEF.Abilities
{
    public enum AbilityTargetingMode
    {
        Self,
        Pawn,
        Location
    }

    public class AbilityDef : Def
    {
        public Type abilityClass = typeof(Ability);
        public AbilityTargetingMode targetMode = AbilityTargetingMode.Self;
        public float range;
        public int cooldownTicks;
    }

    public class CompAbilities : ThingComp
    {
        public List<Ability> learnedAbilities = new List<Ability>();

        public Ability MakeAbility(AbilityDef def)
        {
            Ability ability = (Ability)Activator.CreateInstance(def.abilityClass);
            ability.pawn = (Pawn)parent;
            ability.def = def;
            return ability;
        }

        public void GiveAbility(AbilityDef def)
        {
            learnedAbilities.Add(MakeAbility(def));
        }

        public override void CompTick()
        {
            foreach (Ability ability in learnedAbilities.ToArray())
                ability.Tick();
        }
    }

    public class Ability : IExposable
    {
        public Pawn pawn;
        public AbilityDef def;
        public int cooldown;

        public virtual void Tick()
        {
            if (cooldown > 0)
                cooldown--;
        }

        public virtual bool ShowGizmoOnPawn() => true;

        public virtual bool IsEnabledForPawn(out string reason)
        {
            reason = cooldown > 0 ? "Cooling down (" + cooldown + " ticks)" : null;
            return cooldown <= 0;
        }

        public virtual void DoAction()
        {
            if (def.targetMode == AbilityTargetingMode.Self)
                OrderCast(pawn);
            else
                Find.Targeter.BeginTargeting(this);
        }

        public virtual bool ValidateTarget(LocalTargetInfo target, bool showMessages = true)
        {
            if (!target.IsValid || !target.Cell.InBounds(pawn.Map))
                return false;
            if (def.range > 0f && target.Cell.DistanceTo(pawn.Position) > def.range)
            {
                if (showMessages)
                    Messages.Message("Out of range.", MessageTypeDefOf.RejectInput, false);
                return false;
            }
            return true;
        }

        public virtual void Cast(params GlobalTargetInfo[] targets)
        {
            cooldown = def.cooldownTicks;
            Console.WriteLine(pawn.Label + " casts " + def.defName);
        }

        internal void OrderCast(LocalTargetInfo target)
        {
            pawn.jobs.TryTakeOrderedJob(new Job(DefDatabase<JobDef>.GetNamed("VFEA_UseAbility"), target) { ability = this });
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref cooldown, "cooldown");
        }
    }
}
