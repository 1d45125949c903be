/*
 * Stand-in for the game host's map: cells, targets, factions, things with comps, the map that
 * holds and ticks them, spawning, radial and sight searches, explosions, the log and messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);

        public IntVec3(int x, int y, int z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public bool IsValid => y >= 0;
        public float DistanceTo(IntVec3 o) => (float)Math.Sqrt(DistanceToSquared(o));
        public int DistanceToSquared(IntVec3 o) => (x - o.x) * (x - o.x) + (z - o.z) * (z - o.z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, 0f, z + 0.5f);
        public bool InBounds(Map map) => map != null && x >= 0 && z >= 0 && x < map.Size && z < map.Size;
        public bool Filled(Map map) => map.walls.Contains(this);
        public bool Standable(Map map) => InBounds(map) && !Filled(map);
        public bool Equals(IntVec3 o) => x == o.x && z == o.z && y == o.y;
        public override bool Equals(object o) => o is IntVec3 c && Equals(c);
        public override int GetHashCode() => x * 7919 + z;
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public override string ToString() => "(" + x + ", " + z + ")";
    }

    public struct Rot4
    {
        public int asInt;
        public static readonly Rot4 South = new Rot4 { asInt = 2 };
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        private IntVec3 cell;
        public static readonly LocalTargetInfo Invalid = new LocalTargetInfo { cell = IntVec3.Invalid };

        public IntVec3 Cell => Thing != null ? Thing.Position : cell;
        public bool IsValid => Thing != null || cell.IsValid;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { Thing = t, cell = IntVec3.Invalid };
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo { cell = c };
        public override string ToString() => Thing != null ? Thing.Label : cell.ToString();
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;
        public Map Map;

        public TargetInfo(IntVec3 cell, Map map)
        {
            Thing = null; Cell = cell; Map = map;
        }

        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t.Position, t.Map) { Thing = t };
    }

    public enum DestroyMode
    {
        Vanish,
        KillFinalize
    }

    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextId = 1;
        public ThingDef def;
        public int thingIDNumber = nextId++;
        public IntVec3 Position;
        public Rot4 Rotation = Rot4.South;
        public int HitPoints = 100;
        public string customLabel;
        public readonly Dictionary<StatDef, float> statValues = new Dictionary<StatDef, float>();
        private Map mapInt;
        private Faction factionInt;
        private bool destroyed;

        public Map Map => mapInt;
        public Map MapHeld => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        public virtual Vector3 DrawPos => Position.ToVector3Shifted();
        public virtual string Label => customLabel ?? def.label ?? def.defName;

        public void SetFactionDirect(Faction faction)
        {
            factionInt = faction;
        }

        public virtual void PostMake()
        {
        }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.things.Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            mapInt.things.Remove(this);
            mapInt = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyed)
                return;
            if (Spawned)
                DeSpawn(mode);
            destroyed = true;
        }

        public virtual void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null)
        {
            Destroy(DestroyMode.KillFinalize);
        }

        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            if (destroyed)
                return new DamageWorker.DamageResult();
            PreApplyDamage(ref dinfo, out bool absorbed);
            if (absorbed)
            {
                Console.WriteLine(Label + " absorbs " + dinfo.Def.defName + " damage");
                return new DamageWorker.DamageResult();
            }
            return DamageWorker.Apply(dinfo, this);
        }

        public virtual void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed)
        {
            absorbed = false;
        }

        protected virtual void Tick()
        {
        }

        internal void DoTick() => Tick();

        protected virtual void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            Graphics.DrawMesh(MeshPool.plane10, drawLoc, Quaternion.identity, MaterialPool.MatFrom("Things/" + def.defName), 0);
        }

        internal void DrawNow() => DrawAt(DrawPos);

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref Position, "pos");
            Scribe_Values.Look(ref HitPoints, "hp", 100);
            Scribe_Values.Look(ref customLabel, "name");
            string faction = factionInt?.name;
            Scribe_Values.Look(ref faction, "faction");
            factionInt = Faction.Named(faction);
        }

        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

        public T TryGetComp<T>() where T : ThingComp => (this as ThingWithComps)?.comps.OfType<T>().FirstOrDefault();

        internal static void SeeId(int id) => nextId = Math.Max(nextId, id + 1);
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public override void PostMake()
        {
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
            foreach (ThingComp comp in comps)
                comp.PostPostMake();
        }

        protected override void Tick()
        {
            foreach (ThingComp comp in comps.ToList())
                comp.CompTick();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            foreach (ThingComp comp in comps)
                comp.PostExposeData();
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void CompTick()
        {
        }

        public virtual void PostPostMake()
        {
        }

        public virtual void PostExposeData()
        {
        }
    }

    public static class ThingMaker
    {
        /// <summary>
        /// The stuff argument is ignored, so no material is stored on the thing, unlike the game,
        /// which keeps it as the thing's stuff.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            StatModifier hp = def.statBases.FirstOrDefault(m => m.stat == StatDefOf.MaxHitPoints);
            if (hp != null)
                thing.HitPoints = (int)hp.value;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// The rotation argument is ignored and never set on the thing, unlike the game, which
        /// gives the spawned thing that rotation.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot = default)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map, false);
            return newThing;
        }

        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map)
        {
            return Spawn(ThingMaker.MakeThing(def), loc, map);
        }
    }

    public class Map
    {
        public int Size;
        public readonly List<Thing> things = new List<Thing>();
        public readonly HashSet<IntVec3> walls = new HashSet<IntVec3>();
        public readonly Dictionary<IntVec3, float> terrainCost = new Dictionary<IntVec3, float>();
        public readonly ListerThings listerThings;
        public readonly MapPawns mapPawns;
        public readonly AttackTargetsCache attackTargetsCache;

        public Map(int size)
        {
            Size = size;
            listerThings = new ListerThings(this);
            mapPawns = new MapPawns(this);
            attackTargetsCache = new AttackTargetsCache(this);
        }

        /// <summary>
        /// Every spawned thing ticks once on every call, with no rare or long tick intervals,
        /// unlike the game, which ticks each thing according to its def's tick type.
        /// </summary>
        public void MapTick()
        {
            foreach (Thing thing in things.ToList())
            {
                if (thing.Spawned)
                    thing.DoTick();
            }
            Sustainer.EndUnmaintained();
        }

        public void DrawFrame()
        {
            foreach (Thing thing in things.ToList())
            {
                if (thing is Pawn pawn)
                    pawn.DrawAt(pawn.DrawPos);
                else
                    thing.DrawNow();
            }
            foreach (Pawn pawn in mapPawns.AllPawnsSpawned)
                pawn.DrawGUIOverlay();
        }
    }

    public class ListerThings
    {
        private readonly Map map;

        public ListerThings(Map map)
        {
            this.map = map;
        }

        public List<Thing> AllThings => map.things.ToList();

        public List<Thing> ThingsOfDef(ThingDef def) => map.things.Where(t => t.def == def).ToList();
    }

    public class MapPawns
    {
        private readonly Map map;

        public MapPawns(Map map)
        {
            this.map = map;
        }

        public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();

        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.Faction == Faction.OfPlayer).ToList();
    }

    public static class Find
    {
        public static Map CurrentMap;
        public static int TicksGame;
        public static Targeter Targeter = new Targeter();

        public static Map NewMap(int size)
        {
            CurrentMap = new Map(size);
            TicksGame = 0;
            Targeter = new Targeter();
            return CurrentMap;
        }

        public static void DoTick()
        {
            TicksGame++;
            CurrentMap?.MapTick();
        }
    }

    public static class Gen
    {
        /// <summary>
        /// The phase offset is the id times 7, whereas the game offsets by a hash of the id, so
        /// which tick a given thing fires on differs from the game.
        /// </summary>
        public static bool IsHashIntervalTick(this Thing t, int interval)
        {
            return (Find.TicksGame + t.thingIDNumber * 7) % interval == 0;
        }
    }

    public static class Rand
    {
        public static Random random = new Random(1);

        public static float Value => (float)random.NextDouble();
    }

    public static class GenCollection
    {
        public static IEnumerable<T> Except<T>(this IEnumerable<T> source, T item) => source.Where(x => !Equals(x, item));

        public static T RandomElement<T>(this IList<T> list) => list[Rand.random.Next(list.Count)];

        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;
    }

    public static class ThingUtility
    {
        public static bool DestroyedOrNull(this Thing t) => t == null || t.Destroyed;
    }

    public static class GenRadial
    {
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)Math.Ceiling(radius);
            List<IntVec3> cells = new List<IntVec3>();
            for (int x = -r; x <= r; x++)
                for (int z = -r; z <= r; z++)
                {
                    IntVec3 c = new IntVec3(center.x + x, 0, center.z + z);
                    if (c.DistanceToSquared(center) <= radius * radius && (useCenter || c != center))
                        cells.Add(c);
                }
            return cells.OrderBy(c => c.DistanceToSquared(center));
        }

        public static IEnumerable<Thing> RadialDistinctThingsAround(IntVec3 center, Map map, float radius, bool useCenter)
        {
            HashSet<IntVec3> cells = new HashSet<IntVec3>(RadialCellsAround(center, radius, useCenter));
            return map.things.Where(t => cells.Contains(t.Position)).Distinct().ToList();
        }
    }

    public static class GenSight
    {
        public static bool LineOfSight(IntVec3 start, IntVec3 end, Map map)
        {
            int steps = Math.Max(Math.Abs(end.x - start.x), Math.Abs(end.z - start.z));
            for (int i = 1; i < steps; i++)
            {
                IntVec3 c = new IntVec3((int)Math.Round(start.x + (end.x - start.x) * (double)i / steps), 0, (int)Math.Round(start.z + (end.z - start.z) * (double)i / steps));
                if (c.Filled(map))
                    return false;
            }
            return true;
        }
    }

    public static class CellFinder
    {
        public static IntVec3 StandableCellNear(IntVec3 root, Map map, float radius)
        {
            foreach (IntVec3 c in GenRadial.RadialCellsAround(root, radius, true))
            {
                if (c.Standable(map) && !map.things.Any(t => t is Pawn && t.Position == c))
                    return c;
            }
            return root;
        }
    }

    public static class GenExplosion
    {
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator, int damAmount, float armorPenetration,
            SoundDef explosionSound, ThingDef weapon, ThingDef projectile, Thing intendedTarget, ThingDef postExplosionSpawnThingDef, float postExplosionSpawnChance,
            int postExplosionSpawnThingCount, object postExplosionGasType, object screenShakeFactor, int postExplosionGasAmount, bool applyDamageToExplosionCellsNeighbors,
            ThingDef preExplosionSpawnThingDef, float preExplosionSpawnChance, int preExplosionSpawnThingCount, float chanceToStartFire, bool damageFalloff,
            float? direction, List<Thing> ignoredThings)
        {
            // Only the damage type, amount, penetration, instigator, weapon and ignored list take
            // effect; there is no damage falloff, fire, gas or spawned things, and every thing in
            // the radius takes the full amount, unlike the game's explosions.
            Console.WriteLine("Explosion of " + damType.defName + " (" + damAmount + ") radius " + radius + " at " + center);
            explosionSound?.PlayOneShot(new TargetInfo(center, map));
            foreach (Thing thing in GenRadial.RadialDistinctThingsAround(center, map, radius, true))
            {
                if (ignoredThings == null || !ignoredThings.Contains(thing))
                    thing.TakeDamage(new DamageInfo(damType, damAmount, armorPenetration, -1f, instigator, null, weapon));
            }
        }
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine("[Log] " + text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            // Writes to the console only, whereas the game shows the message on screen.
            Console.WriteLine("Message (" + def.defName + "): " + text);
        }

        public static void Message(string text, Thing lookTargets, MessageTypeDef def, bool historical = true)
        {
            Console.WriteLine("Message (" + def.defName + ", " + lookTargets.Label + "): " + text);
        }
    }
}

namespace RimWorld
{
    public class Faction
    {
        public string name;
        public bool hostileToPlayer;
        public static readonly Faction OfPlayer = new Faction { name = "player" };
        public static readonly Faction Enemy = new Faction { name = "enemy", hostileToPlayer = true };
        public static readonly Faction Neutral = new Faction { name = "neutral" };

        public static Faction Named(string name) => new[] { OfPlayer, Enemy, Neutral }.FirstOrDefault(f => f.name == name);

        public bool HostileTo(Faction other) => other != null && other != this && (hostileToPlayer || other.hostileToPlayer);
    }

    public static class GenHostility
    {
        public static bool HostileTo(this Thing t, Faction fac) => t.Faction != null && t.Faction.HostileTo(fac);
    }
}

namespace RimWorld.Planet
{
    public struct GlobalTargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;

        public GlobalTargetInfo(LocalTargetInfo target)
        {
            Thing = target.Thing; Cell = target.Cell;
        }
    }
}
