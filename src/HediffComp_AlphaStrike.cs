/*
 * Runs the flurry behind the AlphaStriker buff and the side effects of carrying it. The comp holds
 * a target and counts ticks; each time the count reaches the strike interval, it hits the target
 * with Cut damage. The buff removes itself when strikes run out, or when the target dies, is
 * destroyed or its reference is null. While the buff exists, three patches make its holder absorb
 * all incoming damage and skip drawing its body and GUI overlay.
 */
using Verse;
using VEF.Abilities;
using RimWorld;
using HarmonyLib;

namespace VPE_Nexus
{
    public class HediffCompProperties_AlphaStrike : HediffCompProperties
    {
        /// <summary>
        /// Defaults used when no per-instance override is set: seven strikes, one every ten ticks.
        /// </summary>
        public int totalStrikes = 7;
        public int ticksBetweenStrikes = 10;

        public HediffCompProperties_AlphaStrike()
        {
            compClass = typeof(HediffComp_AlphaStrike);
        }
    }

    public class HediffComp_AlphaStrike : HediffComp
    {
        private Pawn targetPawn;
        private int strikesLeft;
        private int ticksCounter;
        private int strikesDone;

        public HediffCompProperties_AlphaStrike Props => (HediffCompProperties_AlphaStrike)props;

        public void SetTarget(Pawn target)
        {
            this.targetPawn = target;
            this.strikesLeft = Props.totalStrikes;
            // Starting the counter at the interval makes the first strike land on the first tick.
            // With 10 ticks between strikes, they fall on ticks 1, 11, 21 and so on, with the
            // seventh on tick 61.
            this.ticksCounter = Props.ticksBetweenStrikes;
            this.strikesDone = 0;
        }

        /// <summary>
        /// Sets counts and interval only. The target must come from SetTarget, and the damage
        /// settings are left as they are.
        /// </summary>
        public void Configure(int totalStrikes, int ticksBetweenStrikes)
        {
            strikesLeft = totalStrikes;
            ticksCounter = ticksBetweenStrikes;
            strikesDone = 0;
            configuredTicksBetween = ticksBetweenStrikes;
        }

        public void ConfigureLite()
        {
            strikesLeft = 3;
            ticksCounter = 15;
            strikesDone = 0;
            configuredTicksBetween = 15;
            configuredBaseDamage = 10f;
            configuredDamageMultiplier = 0.3f;
        }

        // Variables to override default values if needed (default is -1 = use Props/fallback)
        private int configuredTicksBetween = -1;
        private float configuredBaseDamage = -1f;
        private float configuredDamageMultiplier = -1f;

        private int TicksBetween => configuredTicksBetween < 0 ? Props.ticksBetweenStrikes : configuredTicksBetween;
        /// <summary>
        /// Fallbacks are 15 base damage and a 1.5 weapon multiplier; the lite profile uses 10 and
        /// 0.3.
        /// </summary>
        private float BaseDamage => configuredBaseDamage < 0 ? 15f : configuredBaseDamage;
        private float DamageMultiplier => configuredDamageMultiplier < 0 ? 1.5f : configuredDamageMultiplier;

        public override void CompExposeData()
        {
            base.CompExposeData();
            Scribe_References.Look(ref targetPawn, "targetPawn");
            Scribe_Values.Look(ref strikesLeft, "strikesLeft", 0);
            Scribe_Values.Look(ref ticksCounter, "ticksCounter", 0);
            Scribe_Values.Look(ref strikesDone, "strikesDone", 0);
            Scribe_Values.Look(ref configuredTicksBetween, "configuredTicksBetween", -1);
            Scribe_Values.Look(ref configuredBaseDamage, "configuredBaseDamage", -1f);
            Scribe_Values.Look(ref configuredDamageMultiplier, "configuredDamageMultiplier", -1f);
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            if (Pawn == null || Pawn.Dead)
                return;

            // Checked before counting, so a target that dies or vanishes between strikes ends the
            // buff on the next tick, along with its damage immunity and hidden drawing.
            if (strikesLeft <= 0 || targetPawn == null || targetPawn.Dead || targetPawn.Destroyed)
            {
                FinishAndCleanup();
                return;
            }

            ticksCounter++;
            if (ticksCounter >= TicksBetween)
            {
                ticksCounter = 0;

                DoStrike(strikesDone);
                strikesDone++;
                strikesLeft--;

                if (strikesLeft <= 0)
                {
                    FinishAndCleanup();
                }
            }
        }

        private void FinishAndCleanup()
        {
            // Removing the parent ends the damage absorption and hidden drawing tied to the buff.
            Pawn.health.RemoveHediff(this.parent);
        }

        private void DoStrike(int strikeIndex)
        {
            if (Pawn.Map == null || targetPawn.Map == null || targetPawn.Dead)
                return;

            // Dash logic: keep pawn close during the strikes if target moves away
            if (Pawn.Position.DistanceTo(targetPawn.Position) > 1.5f)
            {
                // Follows a moving target without Notify_Teleported, so the caster's job is not
                // ended here.
                IntVec3 nearestCell = CellFinder.StandableCellNear(targetPawn.Position, targetPawn.Map, 1.9f);
                Pawn.Position = nearestCell;
            }

            float damage = BaseDamage;

            // Add configurable bonus based on equipped weapon
            if (Pawn.equipment?.Primary != null)
            {
                damage = Pawn.equipment.Primary.GetStatValue(StatDefOf.MeleeWeapon_AverageDPS) * DamageMultiplier;
                // Weapon DPS is scaled by the multiplier and floored at the base damage. By
                // default, 8 DPS × 1.5 = 12 rises to 15, while 20 DPS × 1.5 = 30 stays. Under the
                // lite profile, 20 × 0.3 = 6 rises to 10.
                if (damage < BaseDamage)
                    damage = BaseDamage;
            }

            // Cut damage with 0.4 armour penetration and angle -1, with the caster as instigator
            // and the weapon def when one is equipped.
            DamageInfo dinfo = new DamageInfo(
                DamageDefOf.Cut,
                damage,
                0.4f,
                -1f,
                Pawn,
                null,
                Pawn.equipment?.Primary?.def
            );

            targetPawn.TakeDamage(dinfo);
        }
    }

    /// <summary>
    /// Damage taken while the AlphaStriker buff is active is absorbed.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), "PreApplyDamage")]
    public static class Pawn_PreApplyDamage_AlphaStrike_Patch
    {
        /// <summary>
        /// The state is taken before the original runs, so only a buff present when the damage
        /// arrived counts.
        /// </summary>
        public static void Prefix(Pawn __instance, ref bool __state)
        {
            __state = __instance.health?.hediffSet?.HasHediff(HediffDef.Named("VPE_Nexus_AlphaStrikerBuff")) ?? false;
        }

        /// <summary>
        /// Marks the damage absorbed, so the holder takes none while the buff lasts.
        /// </summary>
        public static void Postfix(Pawn __instance, ref DamageInfo dinfo, ref bool absorbed, bool __state)
        {
            if (__state)
            {
                absorbed = true;
            }
        }
    }

    /// <summary>
    /// Hides the pawn's body while the AlphaStriker buff is active.
    /// </summary>
    [HarmonyPatch(typeof(PawnRenderTree), "Draw")]
    public static class PawnRenderTree_Draw_AlphaStrike_Patch
    {
        /// <summary>
        /// Returning false skips the original Draw, leaving the holder unrendered during the
        /// flurry.
        /// </summary>
        public static bool Prefix(PawnRenderTree __instance)
        {
            Pawn pawn = __instance.pawn;
            if (pawn?.health?.hediffSet != null && pawn.health.hediffSet.HasHediff(HediffDef.Named("VPE_Nexus_AlphaStrikerBuff")))
                return false;
            return true;
        }
    }

    /// <summary>
    /// Hides the pawn's GUI overlay while the AlphaStriker buff is active.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), "DrawGUIOverlay")]
    public static class Pawn_DrawGUIOverlay_AlphaStrike_Patch
    {
        public static bool Prefix(Pawn __instance)
        {
            if (__instance.health?.hediffSet != null && __instance.health.hediffSet.HasHediff(HediffDef.Named("VPE_Nexus_AlphaStrikerBuff")))
                return false;
            return true;
        }
    }
}
