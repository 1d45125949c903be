/*
 * Stand-in for the game host's effects and drawing helpers: flecks, sounds and sustainers, meshes,
 * materials, textures, altitudes, field edges, the mouse cell and the targeter. Each prints what
 * the game would show or play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Verse;
using VEF.Abilities;
using Verse.Sound;

namespace Verse
{
    public static class FleckMaker
    {
        private static void Show(string fleck, Vector3 loc, float size)
        {
            Console.WriteLine("Fleck " + fleck + " at " + loc + " size " + size);
        }

        public static void ThrowLightningGlow(Vector3 loc, Map map, float size) => Show("LightningGlow", loc, size);
        public static void ThrowMicroSparks(Vector3 loc, Map map) => Show("MicroSparks", loc, 1f);
        public static void ThrowSmoke(Vector3 loc, Map map, float size) => Show("Smoke", loc, size);
        public static void Static(IntVec3 cell, Map map, FleckDef fleckDef, float scale = 1f) => Show(fleckDef.defName, cell.ToVector3Shifted(), scale);
        public static void AttachedOverlay(Thing thing, FleckDef fleckDef, Vector3 offset, float scale = 1f, float solidTimeOverride = -1f) => Show(fleckDef.defName + " on " + thing.Label, thing.DrawPos, scale);
    }

    public static class MeshPool
    {
        public static readonly Mesh plane10 = new Mesh { name = "plane10" };
    }

    public static class MaterialPool
    {
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        public static Material MatFrom(string texPath, Shader shader = null)
        {
            if (!materials.TryGetValue(texPath, out Material mat))
                materials[texPath] = mat = new Material(shader) { name = texPath, mainTexture = new Texture2D { name = texPath } };
            return mat;
        }
    }

    public static class ShaderDatabase
    {
        public static readonly Shader MoteGlow = new Shader { name = "MoteGlow" };
    }

    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true)
        {
            bool inMod = ModLoader.ModRoot != null && File.Exists(Path.Combine(ModLoader.ModRoot, "Textures", itemPath + ".png"));
            bool inCore = typeof(Def).Assembly.GetManifestResourceNames().Contains("Textures/" + itemPath + ".png");
            if (!inMod && !inCore)
            {
                if (reportFailure)
                    Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
                return null;
            }
            return new Texture2D { name = itemPath } as T;
        }
    }

    public enum AltitudeLayer
    {
        Terrain,
        Item,
        Pawn,
        MoteOverhead,
        MetaOverlays
    }

    public static class Altitudes
    {
        public static float AltitudeFor(this AltitudeLayer layer) => (float)layer * 0.5f;
    }

    public static class GenDraw
    {
        public static void DrawFieldEdges(List<IntVec3> cells, Color color)
        {
            Console.WriteLine("Field edges of " + cells.Count + " cells in " + color);
        }
    }

    public static class UI
    {
        public static IntVec3 mouseCell;

        public static IntVec3 MouseCell() => mouseCell;
    }
}

namespace RimWorld
{
    public class Targeter
    {
        public Ability targetingSource;

        public void BeginTargeting(Ability ability)
        {
            targetingSource = ability;
        }

        public void TargeterOnGUI()
        {
        }

        public void ClickAt(LocalTargetInfo target)
        {
            Ability ability = targetingSource;
            targetingSource = null;
            if (ability != null && ability.ValidateTarget(target))
                ability.OrderCast(target);
        }
    }
}

namespace Verse.Sound
{
    public enum MaintenanceType
    {
        None,
        PerTick
    }

    public struct SoundInfo
    {
        public TargetInfo Target;
        public MaintenanceType Maintenance;

        public static SoundInfo InMap(TargetInfo target, MaintenanceType maint = MaintenanceType.None) => new SoundInfo { Target = target, Maintenance = maint };
        public static implicit operator SoundInfo(TargetInfo target) => InMap(target);
    }

    public class Sustainer
    {
        private static readonly List<Sustainer> playing = new List<Sustainer>();
        private SoundDef def;
        private int lastMaintainTick;

        internal Sustainer(SoundDef def)
        {
            this.def = def;
            lastMaintainTick = Find.TicksGame;
            playing.Add(this);
        }

        public void Maintain()
        {
            lastMaintainTick = Find.TicksGame;
        }

        public void End()
        {
            if (playing.Remove(this))
                Console.WriteLine("Sound " + def.defName + " ends");
        }

        /// <summary>
        /// This ends every sustainer not maintained on this tick or the previous one, whatever its
        /// MaintenanceType. In RimWorld, a sustainer with MaintenanceType.None keeps playing until
        /// End is called.
        /// </summary>
        internal static void EndUnmaintained()
        {
            foreach (Sustainer s in playing.Where(s => s.lastMaintainTick < Find.TicksGame - 1).ToList())
                s.End();
        }
    }

    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info)
        {
            Console.WriteLine("Sound " + soundDef.defName + " at " + info.Target.Cell);
        }

        public static Sustainer TrySpawnSustainer(this SoundDef soundDef, SoundInfo info)
        {
            Console.WriteLine("Sound " + soundDef.defName + " starts looping at " + info.Target.Cell);
            return new Sustainer(soundDef);
        }
    }
}
