/*
 * Stand-in for the game host's health: damage info, the damage worker that applies armour and
 * injuries, hediffs with comps that tick, and each pawn's health tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public struct DamageInfo
    {
        public DamageDef Def;
        public float Amount;
        public float ArmorPenetrationInt;
        public Thing Instigator;
        public ThingDef Weapon;
        public bool IgnoreArmor;

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null, object hitPart = null, ThingDef weapon = null)
        {
            Def = def; Amount = amount; ArmorPenetrationInt = armorPenetration; Instigator = instigator; Weapon = weapon; IgnoreArmor = false;
        }

        public void SetIgnoreArmor(bool ignoreArmor)
        {
            IgnoreArmor = ignoreArmor;
        }
    }

    public class DamageWorker
    {
        public class DamageResult
        {
            public float totalDamageDealt;
        }

        public static DamageResult Apply(DamageInfo dinfo, Thing thing)
        {
            float amount = dinfo.Amount;
            string armourNote = " (armour ignored)";
            if (!dinfo.IgnoreArmor && dinfo.Def.armorCategory != null)
            {
                float armour = thing.GetStatValue(dinfo.Def.armorCategory) - dinfo.ArmorPenetrationInt;
                // Armour here cuts damage in proportion to the armour left after penetration,
                // clamped to 0 through 1, so 0.3 armour turns 10 damage into 7. In RimWorld,
                // armour is a random roll that deflects the hit, halves it or lets it through
                // whole.
                amount *= 1f - Mathf.Clamp01(armour);
                armourNote = armour > 0f ? " (armour " + armour.ToString("0.##") + ")" : "";
            }
            Console.WriteLine(thing.Label + " takes " + amount.ToString("0.##") + " of " + dinfo.Amount.ToString("0.##") + " " + dinfo.Def.defName + " damage from " + (dinfo.Instigator?.Label ?? "nothing") + armourNote);
            if (thing is Pawn pawn)
            {
                if (amount > 0f)
                {
                    Hediff_Injury injury = (Hediff_Injury)HediffMaker.MakeHediff(dinfo.Def.hediff, pawn);
                    injury.Severity = amount;
                    pawn.health.AddHediff(injury, dinfo);
                }
                // A pawn dies here once its injury severities sum to 100. In RimWorld, death comes
                // from causes such as lost vital parts or blood loss, not from a fixed total.
                if (pawn.health.InjurySum >= Pawn_HealthTracker.MaxHealth)
                    pawn.Kill(dinfo);
            }
            else
            {
                thing.HitPoints -= (int)Math.Ceiling(amount);
                if (thing.HitPoints <= 0)
                    thing.Kill(dinfo);
            }
            return new DamageResult { totalDamageDealt = amount };
        }
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public int ageTicks;
        private float severityInt;

        public virtual float Severity
        {
            get => severityInt;
            set => severityInt = Math.Min(value, def.maxSeverity);
        }

        public virtual string LabelInBrackets => null;
        public string Label => (def.label ?? def.defName) + (LabelInBrackets != null ? " (" + LabelInBrackets + ")" : "");
        public virtual bool ShouldRemove => false;

        public virtual bool IsPermanent() => false;

        public virtual void PostMake()
        {
        }

        public virtual void PostAdd(DamageInfo? dinfo)
        {
        }

        public virtual void PostRemoved()
        {
        }

        public virtual void Tick()
        {
            ageTicks++;
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref severityInt, "severity");
            Scribe_Values.Look(ref ageTicks, "ageTicks");
        }

        public T TryGetComp<T>() where T : HediffComp => (this as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        public override bool ShouldRemove => comps.Any(c => c.CompShouldRemove);

        public override void PostMake()
        {
            foreach (HediffCompProperties props in def.comps)
            {
                HediffComp comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
                comp.CompPostMake();
            }
        }

        public override void PostAdd(DamageInfo? dinfo)
        {
            foreach (HediffComp comp in comps)
                comp.CompPostPostAdd(dinfo);
        }

        public override void PostRemoved()
        {
            foreach (HediffComp comp in comps)
                comp.CompPostPostRemoved();
        }

        public override void Tick()
        {
            base.Tick();
            float severityAdjustment = 0f;
            foreach (HediffComp comp in comps.ToList())
                comp.CompPostTick(ref severityAdjustment);
            if (severityAdjustment != 0f)
                Severity += severityAdjustment;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            foreach (HediffComp comp in comps)
                comp.CompExposeData();
        }
    }

    public class Hediff_Injury : HediffWithComps
    {
        public bool permanent;

        public override bool ShouldRemove => Severity <= 0f;

        public override bool IsPermanent() => permanent;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref permanent, "permanent");
        }
    }

    public class HediffCompProperties
    {
        public Type compClass = typeof(HediffComp);
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;

        public Pawn Pawn => parent.pawn;
        public virtual bool CompShouldRemove => false;

        public virtual void CompPostMake()
        {
        }

        public virtual void CompPostTick(ref float severityAdjustment)
        {
        }

        public virtual void CompPostPostAdd(DamageInfo? dinfo)
        {
        }

        public virtual void CompPostPostRemoved()
        {
        }

        public virtual void CompExposeData()
        {
        }
    }

    public class HediffCompProperties_Disappears : HediffCompProperties
    {
        public int disappearsAfterTicks = 600;

        public HediffCompProperties_Disappears()
        {
            compClass = typeof(HediffComp_Disappears);
        }
    }

    public class HediffComp_Disappears : HediffComp
    {
        public int ticksToDisappear;

        public override bool CompShouldRemove => ticksToDisappear <= 0;

        public override void CompPostMake()
        {
            ticksToDisappear = ((HediffCompProperties_Disappears)props).disappearsAfterTicks;
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            ticksToDisappear--;
        }

        public override void CompExposeData()
        {
            Scribe_Values.Look(ref ticksToDisappear, "ticksToDisappear");
        }
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Severity = def.initialSeverity;
            hediff.PostMake();
            return hediff;
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);

        public bool HasHediff(HediffDef def) => def != null && GetFirstHediffOfDef(def) != null;
    }

    public class Pawn_HealthTracker
    {
        public const float MaxHealth = 100f;
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public bool dead;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public float InjurySum => hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity);
        /// <summary>
        /// Downed here means injuries summing to 80 or more. In RimWorld, downing follows
        /// capacities such as consciousness and moving, and pain.
        /// </summary>
        public bool Downed => !dead && InjurySum >= MaxHealth * 0.8f;

        public void AddHediff(Hediff hediff, DamageInfo? dinfo = null)
        {
            Hediff same = hediff is Hediff_Injury ? null : hediffSet.GetFirstHediffOfDef(hediff.def);
            if (same != null)
            {
                same.Severity += hediff.Severity;
                Console.WriteLine(pawn.Label + " gains " + same.Label);
                return;
            }
            hediffSet.hediffs.Add(hediff);
            if (!(hediff is Hediff_Injury))
                Console.WriteLine(pawn.Label + " gains " + hediff.Label);
            hediff.PostAdd(dinfo);
        }

        public Hediff AddHediff(HediffDef def)
        {
            Hediff hediff = HediffMaker.MakeHediff(def, pawn);
            AddHediff(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff)
        {
            if (!hediffSet.hediffs.Remove(hediff))
                return;
            Console.WriteLine(pawn.Label + " loses " + hediff.Label);
            hediff.PostRemoved();
        }

        public void HealthTick()
        {
            foreach (Hediff hediff in hediffSet.hediffs.ToList())
            {
                if (dead || !hediffSet.hediffs.Contains(hediff))
                    continue;
                hediff.Tick();
                if (hediff.ShouldRemove)
                    RemoveHediff(hediff);
            }
        }
    }
}
