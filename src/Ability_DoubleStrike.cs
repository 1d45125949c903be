/*
 * Turns every fourth landed melee attack of a pawn holding the DoubleStrike buff into a short
 * AlphaStrike flurry. The TryMeleeAttack postfix counts attacks on the Hediff_DoubleStrike. On the
 * fourth it calls ExecuteAlphaStrikeLite, which dashes the caster and attaches an AlphaStriker
 * buff set to the lite profile. The static isDoubleStrikeActive flag is true only during that
 * call. It blocks re-entry into the counter and makes the two Verb_MeleeAttack patches force a
 * sure hit and zero dodge.
 */
using Verse;
using Verse.Sound;
using VEF.Abilities;
using RimWorld;

namespace VPE_Nexus
{
    public class Hediff_DoubleStrike : HediffWithComps
    {
        /// <summary>
        /// Saved with the hediff, so progress toward the fourth attack survives a save and load.
        /// </summary>
        public int attackCount;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref attackCount, "attackCount", 0);
        }

        public void ExecuteAlphaStrikeLite(Pawn caster, Thing target)
        {
            if (caster == null || caster.Dead) return;
            Pawn targetPawn = target as Pawn;
            if (targetPawn == null) return;

            // Dash logic
            if (caster.Position.DistanceTo(targetPawn.Position) > 1.5f)
            {
                // The dash happens only when the caster is not already adjacent, since diagonal
                // neighbours sit about 1.41 away. Notify_Teleported then ends the current job and
                // resets the tweened draw position.
                IntVec3 nearestCell = CellFinder.StandableCellNear(targetPawn.Position, targetPawn.Map, 1.9f);
                caster.Position = nearestCell;
                caster.Notify_Teleported(true, true);
            }

            HediffDef buffDef = HediffDef.Named("VPE_Nexus_AlphaStrikerBuff");
            Hediff hediff = HediffMaker.MakeHediff(buffDef, caster);
            HediffComp_AlphaStrike comp = hediff.TryGetComp<HediffComp_AlphaStrike>();
            comp?.SetTarget(targetPawn);
            // Must follow SetTarget. SetTarget loads strikesLeft from the props (7 by default) and
            // ConfigureLite overwrites it with 3. In the reverse order the flurry would run the
            // props strike count at the lite 15-tick interval and lite damage.
            comp?.ConfigureLite();

            caster.health.AddHediff(hediff);

            SoundDef sound = SoundDef.Named("VPE_Nexus_GolpeAlfaSound");
            sound.PlayOneShot(new TargetInfo(caster.Position, caster.Map));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Pawn_MeleeVerbs), "TryMeleeAttack")]
    public static class Pawn_MeleeVerbs_TryMeleeAttack_Patch
    {
        public static bool isDoubleStrikeActive = false;

        public static void Postfix(
            Pawn_MeleeVerbs __instance,
            Pawn ___pawn,
            Thing target,
            Verb verbToUse,
            bool surpriseAttack,
            bool __result)
        {
            // A false result means the attack did not start, so those calls are not counted.
            if (!__result) return;
            if (isDoubleStrikeActive) return;

            HediffDef buffDef = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nexus_DoubleStrikeBuff");
            Hediff_DoubleStrike buff = ___pawn.health?.hediffSet?.GetFirstHediffOfDef(buffDef) as Hediff_DoubleStrike;
            if (buff == null) return;

            buff.attackCount++;

            // Example: attacks one to three raise the count to 3. The fourth reaches 4, resets it
            // to 0 and fires the flurry.
            if (buff.attackCount >= 4)
            {
                buff.attackCount = 0;
                isDoubleStrikeActive = true;

                Map map = ___pawn.Map;
                if (map != null)
                {
                    FleckMaker.ThrowMicroSparks(target.DrawPos, map);
                }

                // Lite version: 3 strikes, 15 ticks between strikes, 10 dmg base and 0.3 multiplier
                buff.ExecuteAlphaStrikeLite(___pawn, target);

                isDoubleStrikeActive = false;
            }
        }
    }

    /// <summary>
    /// Harmony Postfix class.
    /// If <see cref="Pawn_MeleeVerbs_TryMeleeAttack_Patch.isDoubleStrikeActive"/> is true,
    /// the hit will be 100% (melee cannot miss).
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Verb_MeleeAttack), "GetNonMissChance")]
    public static class Verb_MeleeAttack_GetNonMissChance_Patch
    {
        public static void Postfix(ref float __result)
        {
            if (Pawn_MeleeVerbs_TryMeleeAttack_Patch.isDoubleStrikeActive)
            {
                __result = 1f;
            }
        }
    }

    /// <summary>
    /// Harmony Postfix class.
    /// If <see cref="Pawn_MeleeVerbs_TryMeleeAttack_Patch.isDoubleStrikeActive"/> is true,
    /// the target's dodge chance is reduced to 0%.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Verb_MeleeAttack), "GetDodgeChance")]
    public static class Verb_MeleeAttack_GetDodgeChance_Patch
    {
        public static void Postfix(ref float __result)
        {
            if (Pawn_MeleeVerbs_TryMeleeAttack_Patch.isDoubleStrikeActive)
            {
                __result = 0f;
            }
        }
    }
}
