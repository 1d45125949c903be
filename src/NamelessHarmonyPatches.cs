/*
 * Turns kills into a stored charge count and spends it on two abilities. Two Pawn.Kill prefixes
 * run while the dying pawn is still on its map. One spawns a decoy owned by a nearby drafted
 * colonist. The other raises the severity of the killer's charge hediff, which the terror and
 * flight abilities read and lower. Adding the flight hediff starts flight, timed projectiles and
 * registration with a static renderer keyed by thingIDNumber, and removing it lands the pawn and
 * unregisters it. While the hediff is present, patches cancel damage, hide the pawn from
 * targeting, block attack verbs and restrict orders.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using VEF.Abilities;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using RimWorld.Planet;
using Verse.AI;
using Verse.Sound;

namespace VPE_Nexus
{
    // ------------------------------------------------------------------------
    // DECOY ON DEATH
    // ------------------------------------------------------------------------
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.Kill))]
    public static class Patch_TriggerDecoyOnKill
    {
        /// <summary>
        /// Runs before Kill, so the victim still has its Map and Position to read. It returns void,
        /// so the original Kill always runs afterwards.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Pawn __instance, DamageInfo? dinfo, Hediff exactCulprit)
        {
            // The Dead check stops a second decoy when Kill is called on a pawn that has already
            // died.
            if (__instance == null || __instance.Map == null || __instance.Dead)
            {
                return;
            }

            Map map = __instance.Map;
            IntVec3 deathPos = __instance.Position;

            // Only victims whose faction is hostile to the player count. Factionless pawns, such
            // as wild animals, never spawn a decoy.
            if (__instance.Faction == null || !__instance.Faction.HostileTo(Faction.OfPlayer))
            {
                return;
            }

            // Find a colonist with the passive active and < 4 decoys
            Pawn eligibleColonist = null;
            // Straight-line cell distance. For example, a colonist at (0,0) and a death at (10,4)
            // are sqrt(116) ≈ 10.77 apart, so the colonist qualifies.
            float radius = 10.9f;

            // The first colonist in list order that passes every check wins, and the loop breaks.
            // A colonist must be drafted, not downed, in range, carry the passive hediff and own
            // fewer than four decoys.
            foreach (var colonist in map.mapPawns.FreeColonistsSpawned)
            {
                if (!colonist.Dead && !colonist.Downed && colonist.Drafted && colonist.Position.DistanceTo(deathPos) <= radius)
                {
                    if (colonist.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_PassiveReplication")))
                    {
                        // Scans every thing on the map for each candidate colonist. A colonist who
                        // already owns four decoys is skipped, so a second colonist in range can
                        // still get the decoy.
                        int existingDecoys = map.listerThings.AllThings.OfType<NamelessDecoy>().Count(d => d.pawn == colonist);
                        if (existingDecoys < 4)
                        {
                            eligibleColonist = colonist;
                            break;
                        }
                    }
                }
            }

            if (eligibleColonist != null)
            {
                // With the silent lookup, a missing def means no decoy and no smoke. The cast
                // below requires the def to produce a NamelessDecoy, or it throws
                // InvalidCastException.
                ThingDef decoyDef = DefDatabase<ThingDef>.GetNamedSilentFail("VPE_Nameless_ExplosiveDecoy");
                if (decoyDef != null)
                {
                    NamelessDecoy decoyThing = (NamelessDecoy)ThingMaker.MakeThing(decoyDef);
                    // The owner is set before spawning. The count on the ownership check above
                    // matches decoys by this field.
                    decoyThing.pawn = eligibleColonist;
                    GenSpawn.Spawn(decoyThing, deathPos, map);

                    FleckMaker.ThrowSmoke(deathPos.ToVector3Shifted(), map, 1.5f);
                }
            }
        }
    }

    // ------------------------------------------------------------------------
    // TAUNT / DIFFICULTY SPIKE
    // ------------------------------------------------------------------------
    [HarmonyPatch]
    public static class Patch_NamelessDecoyTaunt
    {
        /// <summary>
        /// Replaces target selection outright when the searcher's map is in the decoy set and the
        /// attack target cache holds at least one decoy. Otherwise it returns true and the original
        /// search runs unchanged.
        /// </summary>
        [HarmonyPatch(typeof(AttackTargetFinder), nameof(AttackTargetFinder.BestAttackTarget))]
        [HarmonyPrefix]
        public static bool BestAttackTarget_Prefix(IAttackTargetSearcher searcher, ref IAttackTarget __result)
        {
            if (searcher == null || searcher.Thing == null || searcher.Thing.MapHeld == null) return true;

            if (!NamelessDecoy.mapsWithDecoys.Contains(searcher.Thing.MapHeld)) return true;

            // Only the cache's candidate list is filtered here. None of the original method's
            // range or validator logic is applied before a decoy is chosen.
            List<NamelessDecoy> potentialDecoys = searcher.Thing.Map.attackTargetsCache.GetPotentialTargetsFor(searcher).OfType<NamelessDecoy>().ToList();
            
            if (potentialDecoys.NullOrEmpty()) return true;
            
            // A uniform random pick on every call. Repeated searches by the same attacker can
            // switch between decoys.
            __result = potentialDecoys.RandomElement();
            return false;
        }

        /// <summary>
        /// Clearing a non-decoy enemyTarget before the original runs leaves it with no current
        /// target, so it has to choose again. A target that is already a decoy is kept.
        /// </summary>
        [HarmonyPatch(typeof(JobGiver_AIFightEnemy), nameof(JobGiver_AIFightEnemy.UpdateEnemyTarget))]
        [HarmonyPrefix]
        public static void UpdateEnemyTarget_Prefix(Pawn pawn)
        {
            if (pawn == null || pawn.mindState == null || pawn.MapHeld == null) return;

            Thing target = pawn.mindState.enemyTarget;
            if (target != null && !(target is NamelessDecoy) && NamelessDecoy.mapsWithDecoys.Contains(pawn.MapHeld))
            {
                pawn.mindState.enemyTarget = null;
            }
        }
    }

    // ------------------------------------------------------------------------
    // KILL STACKS
    // ------------------------------------------------------------------------

    public class Hediff_KillStacks : HediffWithComps
    {
        /// <summary>
        /// Rounds the severity for display. For example, 12.6 shows as "13 cargas".
        /// </summary>
        public override string LabelInBrackets => Mathf.RoundToInt(Severity) + " cargas";
    }

    /// <summary>
    /// A second prefix on Pawn.Kill that credits the killer instead of the map. It also runs before
    /// the victim dies.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.Kill))]
    public static class Patch_NamelessKillStacks
    {
        [HarmonyPrefix]
        public static void Prefix(Pawn __instance, DamageInfo? dinfo, Hediff exactCulprit)
        {
            // Deaths with no DamageInfo, such as those from a culprit hediff alone, give no
            // charge.
            if (__instance == null || !dinfo.HasValue) return;

            // Only pawn instigators count. A non-pawn instigator casts to null, and a pawn killing
            // itself is excluded.
            Pawn killer = dinfo.Value.Instigator as Pawn;
            if (killer != null && killer != __instance && killer.health != null && killer.health.hediffSet != null)
            {
                // Gains go only to a killer that already carries the stacks hediff. This patch
                // never adds it.
                var hediff = killer.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_KillStacks"));
                if (hediff != null)
                {
                    // No sumamos si tiene vuelo de almas
                    if (killer.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulFlightHediff")))
                    {
                        return;
                    }

                    // With the upgrade, each kill gives 2 and any victim counts, allies and
                    // factionless pawns included. Without it, each kill gives 1 and only victims
                    // whose faction is hostile to the killer's count.
                    bool isUpgraded = killer.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulHarvestUpgradeHediff"));
                    float gainAmount = isUpgraded ? 2f : 1f;

                    if (isUpgraded)
                    {
                        // Ignoramos si es enemigo (sumamos tanto a aliados como enemigos)
                        if (hediff.Severity < 50f)
                        {
                            // The cap is checked before adding, so as far as this code goes an
                            // upgraded killer at 49 goes to 51.
                            hediff.Severity += gainAmount;
                        }
                    }
                    else
                    {
                        // Logica anterior (base)
                        if (__instance.Faction != null && __instance.Faction.HostileTo(killer.Faction))
                        {
                            if (hediff.Severity < 50f)
                            {
                                hediff.Severity += gainAmount;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fear pulse that costs 10 charges and sends hostile pawns within 5.6 cells of the caster into
    /// a mental state.
    /// </summary>
    public class Ability_TerrorWave : VEF.Abilities.Ability
    {
        /// <summary>
        /// Uses the floored severity. At 9.9 the floor is 9, so the ability stays disabled.
        /// </summary>
        public override bool IsEnabledForPawn(out string reason)
        {
            if (!base.IsEnabledForPawn(out reason))
            {
                return false;
            }

            var hediff = pawn.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_KillStacks"));
            if (hediff == null || Mathf.FloorToInt(hediff.Severity) < 10)
            {
                reason = "No tienes suficientes Almas Cosechadas (requiere 10).";
                return false;
            }

            return true;
        }

        public override void Cast(params GlobalTargetInfo[] targets)
        {
            // base.Cast runs first, and the charge check is repeated after it. If severity dropped
            // below 10 in the meantime, the base cast has happened but no pulse follows.
            base.Cast(targets);

            Pawn caster = pawn;
            var hediff = caster.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_KillStacks"));
            if (hediff != null && hediff.Severity >= 10f)
            {
                // Charges are deducted before the map check, so they are spent even when the
                // caster has no map.
                hediff.Severity -= 10f;

                // Visual effect
                Map map = caster.Map;
                if (map != null)
                {
                    // The fallback lookup uses GetNamed rather than the silent form.
                    FleckDef fleck = DefDatabase<FleckDef>.GetNamedSilentFail("PsycastPsychicEffect") ?? DefDatabase<FleckDef>.GetNamed("PsycastSkipInnerExit");
                    if (fleck != null)
                    {
                        FleckMaker.AttachedOverlay(caster, fleck, Vector3.zero, 1.5f);
                    }
                    
                    SoundDef sound = DefDatabase<SoundDef>.GetNamedSilentFail("Psycast_PsychicPulse");
                    if (sound != null)
                    {
                        sound.PlayOneShot(new TargetInfo(caster.Position, map));
                    }

                    // Effect
                    float radius = 5.6f;
                    // The center cell is included, so the caster is collected too. The hostility
                    // test below filters the caster out. Distinct results list a multi-cell thing
                    // once.
                    List<Thing> affected = GenRadial.RadialDistinctThingsAround(caster.Position, map, radius, true).ToList();
                    // Falls back to the core PanicFlee state when a "Terror" def is not loaded.
                    MentalStateDef terrorState = DefDatabase<MentalStateDef>.GetNamedSilentFail("Terror") ?? MentalStateDefOf.PanicFlee;

                    foreach (var thing in affected)
                    {
                        if (thing is Pawn p && !p.Dead && !p.Downed)
                        {
                            // Hostility is judged against the caster's faction, not the caster
                            // pawn.
                            if (p.HostileTo(caster.Faction))
                            {
                                // The result is ignored, so a pawn that refuses the mental state
                                // is simply skipped. forceWake wakes sleeping targets first.
                                p.mindState?.mentalStateHandler?.TryStartMentalState(
                                    terrorState,
                                    "Terror Wave",
                                    forceWake: true
                                );
                            }
                        }
                    }
                }
            }
        }
    }


    // ------------------------------------------------------------------------
    // SOUL FLIGHT (Colmillo de la cosecha 3)
    // ------------------------------------------------------------------------

    public class Ability_SoulFlight : VEF.Abilities.Ability
    {
        /// <summary>
        /// Both defs are resolved once, when each ability instance is constructed. A def that is
        /// not found stays null for the life of that instance.
        /// </summary>
        private HediffDef flightHediffDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulFlightHediff");
        private HediffDef stacksHediffDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_KillStacks");
        /// <summary>
        /// Maximum straight-line teleport distance, in cells.
        /// </summary>
        private const float TELEPORT_RANGE = 30f;

        /// <summary>
        /// Acts as a toggle. While the flight hediff is present, using the ability removes it,
        /// which runs the comp's removal hook, and returns before base.DoAction, so Cast is not
        /// reached.
        /// </summary>
        public override void DoAction()
        {
            Pawn caster = pawn;
            if (caster == null || caster.health == null)
            {
                return;
            }

            Hediff active = caster.health.hediffSet.GetFirstHediffOfDef(flightHediffDef);
            if (active != null)
            {
                // Toggle Off
                caster.health.RemoveHediff(active);
                
                Messages.Message(
                    "Ascensión de Almas desactivada.",
                    caster,
                    MessageTypeDefOf.NeutralEvent,
                    historical: false
                );
                return;
            }

            // Si no estaba activa, siga el flujo normal
            base.DoAction();
        }

        /// <summary>
        /// Needs at least 20 charges by exact severity. This check is not floored, so 19.5 fails
        /// here just as it fails IsEnabledForPawn. Every rejection happens after base.Cast has
        /// already run.
        /// </summary>
        public override void Cast(params GlobalTargetInfo[] targets)
        {
            base.Cast(targets);

            Pawn caster = pawn;
            if (caster == null || caster.health == null)
            {
                return;
            }

            Hediff stacksHediff = caster.health.hediffSet.GetFirstHediffOfDef(stacksHediffDef);
            if (stacksHediff == null || stacksHediff.Severity < 20f)
            {
                return;
            }

            // Only the first target is used, and at least one target is assumed to be present.
            IntVec3 targetCell = targets[0].Cell;
            if (!targetCell.InBounds(caster.Map) || !targetCell.Standable(caster.Map))
            {
                Messages.Message(
                    "No puedes teletransportarte ahí.",
                    caster,
                    MessageTypeDefOf.RejectInput,
                    historical: false
                );
                return;
            }

            // Straight-line distance. An offset of (22,21) is sqrt(925) ≈ 30.4 and is rejected,
            // while 30 cells along one axis is allowed.
            if (targetCell.DistanceTo(caster.Position) > TELEPORT_RANGE)
            {
                Messages.Message(
                    "Fuera de rango.",
                    caster,
                    MessageTypeDefOf.RejectInput,
                    historical: false
                );
                return;
            }

            // 1. Parar acciones actuales
            caster.jobs?.StopAll(false, true);
            // Halts the current path so the caster does not keep walking a route from its old
            // cell.
            caster.pather?.StopDead();

            // 2. Efecto visual y teletransporte
            FleckDef flashEntry = DefDatabase<FleckDef>.GetNamedSilentFail("PsycastSkipFlashEntry");
            if (flashEntry != null)
            {
                FleckMaker.Static(caster.Position, caster.Map, flashEntry, 1f);
            }
            
            // Position is set directly, and Notify_Teleported is then called for the move. Path
            // and jobs are stopped again afterwards, so nothing queued against the old position
            // survives.
            caster.Position = targetCell;
            caster.Notify_Teleported(true, true);
            caster.pather?.StopDead(); 
            caster.jobs?.StopAll(false, true);
            
            FleckDef flashExit = DefDatabase<FleckDef>.GetNamedSilentFail("PsycastSkipFlashExit");
            if (flashExit != null)
            {
                FleckMaker.Static(targetCell, caster.Map, flashExit, 1f);
            }

            // 3. Gasto de cargas y activación del efecto
            stacksHediff.Severity -= 20f;
            // Charges are deducted first, then the hediff is added. Its comp starts flight and
            // registers the blades and aura. While it is present, the kill-stack patch adds no
            // charges.
            caster.health.AddHediff(flightHediffDef);

            Messages.Message(
                "Ascensión de Almas activada. -20 Cargas de Cosecha.",
                caster,
                MessageTypeDefOf.PositiveEvent,
                historical: false
            );
        }

        /// <summary>
        /// While flying, the ability is always enabled, so the toggle-off can run whatever the
        /// charge count is. Otherwise, it needs floored severity of at least 20.
        /// </summary>
        public override bool IsEnabledForPawn(out string reason)
        {
            if (!base.IsEnabledForPawn(out reason))
            {
                return false;
            }

            if (pawn.health.hediffSet.HasHediff(flightHediffDef))
            {
                return true; // siempre habilitada si ya esta volando (para poder apagarla)
            }

            var hediff = pawn.health.hediffSet.GetFirstHediffOfDef(stacksHediffDef);
            if (hediff == null || Mathf.FloorToInt(hediff.Severity) < 20)
            {
                reason = "No tienes suficientes cargas de Cosecha de Almas (requiere 20).";
                return false;
            }

            return true;
        }
    }

    // Props for the hediff comp
    public class HediffCompProperties_SoulFlight : HediffCompProperties
    {
        /// <summary>
        /// Optional. When unset, FireLasers looks up a def by name at every volley.
        /// </summary>
        public ThingDef laserDef;
        /// <summary>
        /// Measured in game ticks. IsHashIntervalTick offsets the interval by the pawn's hash, so
        /// several flying pawns do not fire on the same tick.
        /// </summary>
        public int tickInterval = 60; // escanea cada segundo
        /// <summary>
        /// Firing radius in cells. It matches the blade orbit radius and the aura radius in the
        /// renderer.
        /// </summary>
        public float radius = 10.9f;

        public HediffCompProperties_SoulFlight()
        {
            // Binds these properties to the comp class, so a hediff def only needs to list the
            // properties.
            this.compClass = typeof(HediffComp_SoulFlight);
        }
    }

    // Toggled hediff comp mientras vuela (dispara rayos automaticamente)
    public class HediffComp_SoulFlight : HediffComp
    {
        public HediffCompProperties_SoulFlight Props => (HediffCompProperties_SoulFlight)props;

        /// <summary>
        /// Creates a flight tracker for pawns that have none, then starts flight and registers the
        /// pawn for drawing.
        /// </summary>
        public override void CompPostPostAdd(DamageInfo? dinfo)
        {
            base.CompPostPostAdd(dinfo);
            Pawn pawn = Pawn;
            if (pawn.flight == null)
            {
                pawn.flight = new Pawn_FlightTracker(pawn);
            }
            if (!pawn.flight.Flying)
            {
                pawn.flight.StartFlying();
            }
            // Registrar las espadas orbitales al obtener el hediff
            SoulFlightSwordRenderer.RegisterPawn(pawn);
        }

        /// <summary>
        /// Restarts flight on every tick it has stopped while the hediff remains, and registers the
        /// pawn for drawing again when a load has left it out of the renderer. Volleys fire only
        /// while the pawn is on a map.
        /// </summary>
        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);
            Pawn pawn = Pawn;
            SoulFlightSwordRenderer.RegisterPawn(pawn);

            if (pawn.flight != null && !pawn.flight.Flying)
            {
                pawn.flight.StartFlying();
            }

            if (pawn.IsHashIntervalTick(Props.tickInterval))
            {
                if (pawn.Map != null)
                {
                    FireLasers();
                }
            }
        }

        /// <summary>
        /// Each volley launches one projectile per live, non-downed hostile pawn in radius with
        /// line of sight. For example, three such pawns in range mean three projectiles per
        /// interval. The laser def must produce a Projectile, or the cast throws.
        /// </summary>
        private void FireLasers()
        {
            Pawn pawn = Pawn;
            Map map = pawn.Map;
            if (map == null) return;

            ThingDef laserDef = Props.laserDef ?? DefDatabase<ThingDef>.GetNamedSilentFail("VPE_Nameless_SoulLaser");
            if (laserDef == null) return;

            List<Thing> thingsInRadius = GenRadial.RadialDistinctThingsAround(pawn.Position, map, Props.radius, true).ToList();
            foreach (var thing in thingsInRadius)
            {
                if (thing is Pawn target && target.HostileTo(pawn.Faction) && !target.Dead && !target.Downed)
                {
                    if (GenSight.LineOfSight(pawn.Position, target.Position, map))
                    {
                        Projectile projectile = (Projectile)GenSpawn.Spawn(laserDef, pawn.Position, map);
                        // The pawn is both launcher and spawn cell. ProjectileHitFlags.All lets
                        // the shot hit things other than the intended target along its path.
                        projectile.Launch(pawn, target, target, ProjectileHitFlags.All);
                    }
                }
            }
        }

        /// <summary>
        /// Lands the pawn and drops its renderer entry, so aura and blades stop drawing.
        /// </summary>
        public override void CompPostPostRemoved()
        {
            base.CompPostPostRemoved();
            Pawn pawn = Pawn;
            
            if (pawn.flight != null && pawn.flight.Flying)
            {
                pawn.flight.ForceLand();
            }
            
            // Restore normal state and deregister swords
            SoulFlightSwordRenderer.UnregisterPawn(pawn);
        }
    }
    // ------------------------------------------------------------------------
    // SUPPORT CLASSES: Sword Visual Data and Renderer
    // ------------------------------------------------------------------------

    public class SwordVisualData : IExposable
    {
        /// <summary>
        /// Starting angle in radians. DrawSword adds the time-based rotation to it.
        /// </summary>
        public float orbitAngle;
        public float orbitSpeedMult;
        public float orbitRadiusOffset;
        public float bobPhase;
        public float bobSpeedMult;
        public bool clockwise;

        /// <summary>
        /// The defaults given here match the values RegisterPawn assigns, except for the per-blade
        /// angle and bob phase.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref orbitAngle, "orbitAngle", 0f);
            Scribe_Values.Look(ref orbitSpeedMult, "orbitSpeedMult", 1f);
            Scribe_Values.Look(ref orbitRadiusOffset, "orbitRadiusOffset", 0f);
            Scribe_Values.Look(ref bobPhase, "bobPhase", 0f);
            Scribe_Values.Look(ref bobSpeedMult, "bobSpeedMult", 1f);
            Scribe_Values.Look(ref clockwise, "clockwise", false);
        }
    }

    /// <summary>
    /// The class holds static draw state only. Materials are created lazily on the first register
    /// or draw, not in the static constructor.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class SoulFlightSwordRenderer
    {
        // Constantes para la espada
        public const int SWORD_COUNT = 12;
        /// <summary>
        /// Equal to the firing radius, so the blades circle the edge of the area the comp shoots
        /// into.
        /// </summary>
        public const float SWORD_ORBIT_RADIUS = 10.9f;
        public const float SWORD_DRAW_SIZE = 1.5f;
        public const float SWORD_ORBIT_SPEED = 1.1f;
        public const float SWORD_BOB_AMPLITUDE = 0.3f;
        public const float SWORD_BOB_SPEED = 2.0f;
        public const string SWORD_TEX_PATH = "Effects/Nameless/NamelesOrb";
        public const float SWORD_RADIUS_MARGIN = 0.5f;
        /// <summary>
        /// Both values are in real seconds. With a delay of 1/15 s, blade 11 starts about 0.733 s
        /// after activation and finishes at about 1.533 s.
        /// </summary>
        public const float SWORD_ANIM_DURATION = 0.8f;
        public const float SWORD_WAVE_DELAY = 0.066666667f;

        // Constantes para el aura
        public const float AURA_RADIUS = 10.9f;
        /// <summary>
        /// A plane of 22 cells spans roughly the 2 × 10.9 = 21.8 cell diameter of the aura radius.
        /// </summary>
        public const float AURA_DRAW_SIZE = 22f;
        /// <summary>
        /// Dark red at half alpha, applied as the aura material's tint.
        /// </summary>
        public static readonly Color AURA_COLOR = new Color(140f/255f, 20f/255f, 20f/255f, 0.5f);
        public const string AURA_TEX_PATH = "Things/Mote/CombatCommandMask";

        private static Material swordMat;
        private static Material auraMat;
        /// <summary>
        /// Set before loading is attempted, so a missing texture is not retried. The material stays
        /// null, and the draw methods return early.
        /// </summary>
        private static bool texturesLoaded = false;

        // Tiempo de activación de la habilidad de cada pawn
        private static Dictionary<int, float> pawnActivationTime = new Dictionary<int, float>();

        // Tracking pawn => list of sword visual data
        private static Dictionary<int, List<SwordVisualData>> pawnSwords = new Dictionary<int, List<SwordVisualData>>();

        /// <summary>
        /// Does nothing if the pawn is already registered, so an existing entry keeps its original
        /// activation time and blade layout.
        /// </summary>
        public static void RegisterPawn(Pawn pawn)
        {
            if (pawnSwords.ContainsKey(pawn.thingIDNumber)) return;

            List<SwordVisualData> visuals = new List<SwordVisualData>(SWORD_COUNT);
            for (int i = 0; i < SWORD_COUNT; i++)
            {
                // Spaces the blades evenly by 2π/12 = 30°. For example, blade 3 starts at π/2.
                float angle = (2f * UnityEngine.Mathf.PI / SWORD_COUNT) * i;
                visuals.Add(new SwordVisualData
                {
                    orbitAngle = angle,
                    orbitSpeedMult = 1.0f,
                    orbitRadiusOffset = 0f,
                    bobPhase = (2f * UnityEngine.Mathf.PI / SWORD_COUNT) * i,
                    bobSpeedMult = 1.0f,
                    clockwise = false
                });
            }
            pawnSwords[pawn.thingIDNumber] = visuals;

            // Guardar el tiempo actual para la animación
            pawnActivationTime[pawn.thingIDNumber] = UnityEngine.Time.realtimeSinceStartup;

            EnsureTexturesLoaded();
        }

        public static void UnregisterPawn(Pawn pawn)
        {
            pawnSwords.Remove(pawn.thingIDNumber);
            pawnActivationTime.Remove(pawn.thingIDNumber);
        }

        /// <summary>
        /// Requires a registered pawn on a map and a loaded blade material. Every blade is drawn
        /// with the same timestamp, so they stay evenly spaced.
        /// </summary>
        public static void DrawSwordsForPawn(Pawn pawn)
        {
            if (!pawnSwords.TryGetValue(pawn.thingIDNumber, out List<SwordVisualData> swords)) return;
            if (pawn.Map == null) return;

            EnsureTexturesLoaded();
            if (swordMat == null) return;

            // Real time keeps the orbit moving while the game is paused and makes it ignore game
            // speed.
            float time = UnityEngine.Time.realtimeSinceStartup;

            for (int i = 0; i < swords.Count; i++)
            {
                DrawSword(pawn, swords[i], time, i);
            }
        }

        /// <summary>
        /// The aura is drawn flat at the MetaOverlays altitude, centered on the pawn's draw
        /// position, with no rotation.
        /// </summary>
        public static void DrawAuraForPawn(Pawn pawn)
        {
            if (!pawnSwords.ContainsKey(pawn.thingIDNumber)) return;
            if (pawn.Map == null) return;

            EnsureTexturesLoaded();
            if (auraMat == null) return;

            Vector3 center = pawn.DrawPos;
            Vector3 drawPos = new Vector3(center.x, AltitudeLayer.MetaOverlays.AltitudeFor(), center.z);
            Matrix4x4 matrix = default(Matrix4x4);
            matrix.SetTRS(drawPos, Quaternion.identity, new Vector3(AURA_DRAW_SIZE, 1f, AURA_DRAW_SIZE));
            Graphics.DrawMesh(MeshPool.plane10, matrix, auraMat, 0);
        }

        public static bool HasSwords(Pawn pawn)
        {
            return pawnSwords.ContainsKey(pawn.thingIDNumber);
        }

        private static void EnsureTexturesLoaded()
        {
            // Runs at most once for the whole session, whether or not loading succeeds.
            if (texturesLoaded) return;
            texturesLoaded = true;

            if (ContentFinder<Texture2D>.Get(SWORD_TEX_PATH, false) != null)
            {
                swordMat = MaterialPool.MatFrom(SWORD_TEX_PATH, ShaderDatabase.MoteGlow);
                Log.Message("[VPE_Nexus] Soul Flight: Loaded NamelesOrb sword texture.");
            }
            else
            {
                Log.Warning($"[VPE_Nexus] Soul Flight: Could not load NamelesOrb texture at: {SWORD_TEX_PATH}");
            }

            Texture2D auraTex = ContentFinder<Texture2D>.Get(AURA_TEX_PATH, false);
            if (auraTex != null)
            {
                auraMat = new Material(ShaderDatabase.MoteGlow)
                {
                    mainTexture = auraTex,
                    color = AURA_COLOR
                };
                Log.Message("[VPE_Nexus] Soul Flight: Loaded CombatCommandMask aura texture.");
            }
            else
            {
                Log.Warning($"[VPE_Nexus] Soul Flight: Could not load CombatCommandMask texture at: {AURA_TEX_PATH}");
            }
        }

        /// <summary>
        /// Worked example: 0.4 s after activation, blade 3 has a delay of 0.2 s, so animT = (0.4 −
        /// 0.2) / 0.8 = 0.25. Before its delay passes, the clamp holds animT at 0, which gives zero
        /// scale.
        /// </summary>
        private static void DrawSword(Pawn pawn, SwordVisualData sword, float time, int index)
        {
            Vector3 pawnPos = pawn.DrawPos;
            
            float activationTime;
            if (!pawnActivationTime.TryGetValue(pawn.thingIDNumber, out activationTime))
            {
                activationTime = time;
            }

            // Retraso escalonado de aparición en cascada
            float delay = index * SWORD_WAVE_DELAY;
            float animT = UnityEngine.Mathf.Clamp01((time - activationTime - delay) / SWORD_ANIM_DURATION);

            // clockwise is false for every blade RegisterPawn creates, so all blades turn the same
            // way at 1.1 rad/s. One full orbit takes about 2π / 1.1 ≈ 5.7 s.
            float directionMult = sword.clockwise ? 1f : -1f;
            float currentAngle = sword.orbitAngle + time * SWORD_ORBIT_SPEED * sword.orbitSpeedMult * directionMult;
            float radius = SWORD_ORBIT_RADIUS + sword.orbitRadiusOffset;

            // Posición final en órbita
            float finalOffsetX = UnityEngine.Mathf.Cos(currentAngle) * radius;
            float finalOffsetZ = UnityEngine.Mathf.Sin(currentAngle) * radius;

            // index × 0.01 gives each blade its own altitude, so overlapping blades have a fixed
            // draw order.
            Vector3 finalPos = new Vector3(
                pawnPos.x + finalOffsetX,
                AltitudeLayer.MoteOverhead.AltitudeFor() + 0.5f + index * 0.01f,
                pawnPos.z + finalOffsetZ
            );

            // Posición inicial sobre la cabeza del pawn
            Vector3 startPos = new Vector3(
                pawnPos.x,
                AltitudeLayer.MoteOverhead.AltitudeFor() + 0.5f + index * 0.01f,
                pawnPos.z
            );

            // Lerp ease-out para el desplazamiento radial
            float lerpT = EaseOutBack(animT);
            // Vector3.Lerp clamps its t to [0,1], so the overshoot of EaseOutBack does not carry
            // the position past the orbit. Only the scale overshoots.
            Vector3 drawPos = Vector3.Lerp(startPos, finalPos, lerpT);

            // Añadir el efecto de flote vertical en estado de reposo
            float bobOffset = 0f;
            // Bobbing starts only once the entrance animation has finished.
            if (animT >= 1f)
            {
                bobOffset = UnityEngine.Mathf.Sin(time * SWORD_BOB_SPEED * sword.bobSpeedMult + sword.bobPhase) * SWORD_BOB_AMPLITUDE;
                drawPos.y += bobOffset;
            }

            // Converts the orbit angle to degrees for a rotation about the vertical axis.
            float degrees = currentAngle * (180f / UnityEngine.Mathf.PI);

            // Escalon de escala usando easeOutBack para una aparición dinámica
            float scale = SWORD_DRAW_SIZE * EaseOutBack(animT);

            Matrix4x4 matrix = default(Matrix4x4);
            matrix.SetTRS(drawPos, Quaternion.Euler(0f, degrees, 0f), new Vector3(scale, 1f, scale));
            Graphics.DrawMesh(MeshPool.plane10, matrix, swordMat, 0);
        }

        /// <summary>
        /// Gives 0 at t = 0 and 1 at t = 1, and rises above 1 in between. For example, t = 0.5
        /// gives about 1.088, so the blade scale briefly reaches about 1.63.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            float c1 = 1.70158f;
            float c3 = c1 + 1f;
            return 1f + c3 * UnityEngine.Mathf.Pow(t - 1f, 3f) + c1 * UnityEngine.Mathf.Pow(t - 1f, 2f);
        }
    }

    // ------------------------------------------------------------------------
    // HARMONY PATCHES FOR SOUL FLIGHT
    // ------------------------------------------------------------------------

    [HarmonyPatch]
    public static class SoulFlight_HarmonyPatches
    {
        // 1. Anular el daño en curso
        [HarmonyPatch(typeof(Thing), nameof(Thing.TakeDamage))]
        [HarmonyPrefix]
        public static bool PreApplyDamage_Prefix(Thing __instance, ref DamageInfo dinfo, ref DamageWorker.DamageResult __result)
        {
            // Any pawn with the flight hediff gets an empty DamageResult, and the original
            // TakeDamage is skipped, so no damage is applied at all.
            if (__instance is Pawn pawn && pawn.health != null && pawn.health.hediffSet != null)
            {
                if (pawn.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulFlightHediff")))
                {
                    __result = new DamageWorker.DamageResult(); // damage completely negated
                    return false; // skip original TakeDamage
                }
            }
            return true;
        }

        // 2. Prevenir el ser objetivo (fallback condicional de CanSee)
        [HarmonyPatch(typeof(AttackTargetFinder), nameof(AttackTargetFinder.CanSee))]
        [HarmonyPostfix]
        public static void CanSee_Postfix(Thing target, ref bool __result)
        {
            // Only turns a true result into false, so it never makes a target visible that the
            // original rejected.
            if (__result && target is Pawn p)
            {
                if (p.health?.hediffSet?.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulFlightHediff")) == true)
                {
                    __result = false;
                }
            }
        }

        // 3. Prevenir el uso de armas, bloqueando ataques
        [HarmonyPatch(typeof(Pawn), nameof(Pawn.TryGetAttackVerb))]
        [HarmonyPrefix]
        public static bool TryGetAttackVerb_Prefix(Pawn __instance, ref Verb __result)
        {
            // A null verb, with the original skipped, means the pawn reports no attack verb while
            // flying.
            if (__instance.health?.hediffSet?.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulFlightHediff")) == true)
            {
                __result = null;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Pawn_MeleeVerbs), "TryGetMeleeVerb")]
        [HarmonyPrefix]
        public static bool TryGetMeleeVerb_Prefix(Pawn_MeleeVerbs __instance, ref Verb __result)
        {
            // Same rule for melee. TryGetMeleeVerb is patched by its string name.
            if (__instance.Pawn?.health?.hediffSet?.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulFlightHediff")) == true)
            {
                __result = null;
                return false;
            }
            return true;
        }

        // Postfix para bloquear CUALQUIER verbo que no sea usar habilidades de psycast
        [HarmonyPatch(typeof(Verb), "Available")]
        [HarmonyPostfix]
        public static void VerbAvailable_Postfix(Verb __instance, ref bool __result)
        {
            // Decides by the verb's runtime class name. "Verb_CastAbility" matches exactly, and
            // any name containing "Psycast" passes, while a verb such as Verb_Shoot becomes
            // unavailable.
            if (__result && __instance.CasterPawn != null)
            {
                if (__instance.CasterPawn.health?.hediffSet?.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulFlightHediff")) == true)
                {
                    string className = __instance.GetType().Name;
                    // Whitelist VFE psycast verbs
                    if (className != "Verb_CastAbility" && !className.Contains("Psycast"))
                    {
                        __result = false;
                    }
                }
            }
        }

        // 4. Prevenir órdenes que no sean moverse, esperar o usar habilidades
        [HarmonyPatch(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.TryTakeOrderedJob))]
        [HarmonyPrefix]
        public static bool TryTakeOrderedJob_Prefix(Pawn_JobTracker __instance, Job job, Pawn ___pawn)
        {
            // Goto, the two wait jobs and the job def named "VFEA_UseAbility" pass through. Any
            // other ordered job shows a rejection message, and the original is skipped, so the job
            // is not taken.
            if (___pawn != null && ___pawn.health?.hediffSet?.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulFlightHediff")) == true)
            {
                if (job.def != JobDefOf.Goto && job.def != JobDefOf.Wait_Combat && job.def != JobDefOf.Wait_MaintainPosture && job.def.defName != "VFEA_UseAbility")
                {
                    Messages.Message("No puedo realizar tal accion.", ___pawn, MessageTypeDefOf.RejectInput, false);
                    return false;
                }
            }
            return true;
        }

        // 5. Prevenir el aterrizaje forzado
        [HarmonyPatch(typeof(Pawn_FlightTracker), nameof(Pawn_FlightTracker.ForceLand))]
        [HarmonyPrefix]
        public static bool ForceLand_Prefix(Pawn_FlightTracker __instance, Pawn ___pawn)
        {
            // Blocks ForceLand while the flight hediff is present.
            if (___pawn != null && ___pawn.health?.hediffSet?.HasHediff(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_SoulFlightHediff")) == true)
            {
                return false; // prevenir aterrizaje forzado
            }
            return true;
        }
    }

    // ------------------------------------------------------------------------
    // HARMONY PATCH: Renderizar los anillos rojos y espadas de Soul Flight
    // ------------------------------------------------------------------------

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.DrawAt))]
    public static class SoulFlight_DrawSwords_Patch
    {
        /// <summary>
        /// The prefix draws the aura before the pawn, so the aura sits under the pawn's own draw
        /// call. The postfix then draws the blades afterwards. Both only run for spawned,
        /// registered pawns.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Pawn __instance)
        {
            if (__instance.Spawned && SoulFlightSwordRenderer.HasSwords(__instance))
            {
                SoulFlightSwordRenderer.DrawAuraForPawn(__instance);
            }
        }

        [HarmonyPostfix]
        public static void Postfix(Pawn __instance)
        {
            if (__instance.Spawned && SoulFlightSwordRenderer.HasSwords(__instance))
            {
                SoulFlightSwordRenderer.DrawSwordsForPawn(__instance);
            }
        }
    }
}
