/*
 * Stand-in for the game host's definitions: the def classes the mod names, their database, the
 * host's DefOf classes and the stat workers that turn a stat def into a value for a thing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public List<DefModExtension> modExtensions;

        public T GetModExtension<T>() where T : DefModExtension
        {
            return modExtensions?.OfType<T>().FirstOrDefault();
        }

        public override string ToString() => defName;
    }

    public class DefModExtension
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def)
        {
            defs[def.defName] = def;
        }

        public static T GetNamedSilentFail(string defName)
        {
            return defName != null && defs.TryGetValue(defName, out T def) ? def : null;
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail)
                Log.Error("Could not find " + typeof(T).Name + " named " + defName);
            return def;
        }
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public List<CompProperties> comps = new List<CompProperties>();
        public List<StatModifier> statBases = new List<StatModifier>();
        public RaceProperties race;
        public DamageDef damage;
        public float damageAmount;
        public int cooldownTicks = 120;
        public ThingDef projectile;
        public float range;
        public float speed = 1f;

        public bool IsMeleeWeapon => damage != null && race == null && !typeof(Projectile).IsAssignableFrom(thingClass);
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class RaceProperties
    {
        public bool IsMechanoid;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(HediffWithComps);
        public float initialSeverity = 1f;
        public float maxSeverity = float.MaxValue;
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();

        public static HediffDef Named(string defName) => DefDatabase<HediffDef>.GetNamed(defName);
    }

    public class DamageDef : Def
    {
        public HediffDef hediff;
        public StatDef armorCategory;
    }

    public class FleckDef : Def
    {
    }

    public class SoundDef : Def
    {
        public static SoundDef Named(string defName) => DefDatabase<SoundDef>.GetNamed(defName);
    }

    public class MentalStateDef : Def
    {
        public int recoverAfterTicks = 600;
    }

    public class JobDef : Def
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public class StatDef : Def
    {
        public float defaultBaseValue;
        public float minValue = float.MinValue;
        public float maxValue = float.MaxValue;
        private StatWorker worker;

        public StatWorker Worker => worker ?? (worker = new StatWorker(this));
    }

    public struct StatRequest
    {
        public Thing Thing;

        public static StatRequest For(Thing thing) => new StatRequest { Thing = thing };
    }

    public class StatWorker
    {
        private StatDef stat;

        public StatWorker(StatDef stat)
        {
            this.stat = stat;
        }

        public float GetValue(StatRequest req)
        {
            float value = GetValueUnfinalized(req);
            return Math.Min(Math.Max(value, stat.minValue), stat.maxValue);
        }

        /// <summary>
        /// Only a value set on the thing, then the def's statBases entry, then the stat's default
        /// are used here. RimWorld's worker also applies offsets and factors from sources such as
        /// equipment, hediffs and stat parts.
        /// </summary>
        public virtual float GetValueUnfinalized(StatRequest req)
        {
            if (req.Thing != null && req.Thing.statValues.TryGetValue(stat, out float set))
                return set;
            StatModifier fromDef = req.Thing?.def.statBases.FirstOrDefault(m => m.stat == stat);
            return fromDef != null ? fromDef.value : stat.defaultBaseValue;
        }
    }

    public static class StatExtension
    {
        /// <summary>
        /// applyPostProcess and cacheStaleAfterTicks are ignored, and nothing is cached here. In
        /// RimWorld they control stat post-processing and how long a cached value is reused.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1)
        {
            return stat.Worker.GetValue(StatRequest.For(thing));
        }
    }

    public class SkillDef : Def
    {
    }

    public class MessageTypeDef : Def
    {
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef MeleeCooldownFactor, PsychicSensitivity, ArmorRating_Sharp, ArmorRating_Blunt, MoveSpeed, MeleeWeapon_AverageDPS, MeleeWeapon_DamageMultiplier, MaxHitPoints;
    }

    [DefOf]
    public static class DamageDefOf
    {
        public static DamageDef Cut, Blunt, Stab, Scratch, Bite;
    }

    [DefOf]
    public static class JobDefOf
    {
        public static JobDef Goto, Wait_Combat, Wait_MaintainPosture, AttackMelee, AttackStatic, Meditate;
    }

    [DefOf]
    public static class MentalStateDefOf
    {
        public static MentalStateDef PanicFlee;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput, PositiveEvent, NeutralEvent;
    }

    [DefOf]
    public static class SkillDefOf
    {
        public static SkillDef Melee;
    }
}
