/*
 * Targeted ability that starts the AlphaStrike flurry. On cast the caster dashes beside a pawn
 * target, receives the AlphaStriker buff aimed at it, and a sound plays at the caster. The buff's
 * comp then lands the strikes over later ticks, and ValidateTarget accepts only living pawns.
 */
using System.Linq;
using Verse;
using Verse.Sound;
using VEF.Abilities;
using RimWorld;
using RimWorld.Planet;

namespace VPE_Nexus
{
    public class Ability_AlphaStrike : Ability
    {
        public override void Cast(params GlobalTargetInfo[] targets)
        {
            base.Cast(targets);

            // An empty or non-pawn target still goes through base.Cast but gets no dash or buff.
            if (targets.Length == 0 || targets[0].Thing == null || !(targets[0].Thing is Pawn targetPawn))
                return;

            Pawn casterPawn = this.pawn;

            // Dash logic: If the target pawn is more than 1.5 tiles away, move the caster adjacent to the target
            if (casterPawn.Position.DistanceTo(targetPawn.Position) > 1.5f)
            {
                IntVec3 nearestCell = CellFinder.StandableCellNear(targetPawn.Position, targetPawn.Map, 1.9f);
                casterPawn.Position = nearestCell;
                // Ends the caster's current job and resets its tweened draw position, so it
                // appears at the new cell at once.
                casterPawn.Notify_Teleported(true, true);
            }

            // Apply the AlphaStriker buff to the caster pawn
            HediffDef buffDef = HediffDef.Named("VPE_Nexus_AlphaStrikerBuff");
            Hediff hediff = HediffMaker.MakeHediff(buffDef, casterPawn);
            
            // Since AddHediff does not pass custom arguments, retrieve the HediffComp_AlphaStrike on the created hediff
            HediffComp_AlphaStrike comp = hediff.TryGetComp<HediffComp_AlphaStrike>();
            // Target and strike counts are set before AddHediff, so the comp has them on its first
            // tick.
            comp?.SetTarget(targetPawn);

            casterPawn.health.AddHediff(hediff);

            // Play satisfying sound
            SoundDef sound = SoundDef.Named("VPE_Nexus_GolpeAlfaSound");
            sound.PlayOneShot(new TargetInfo(this.pawn.Position, this.pawn.Map));
        }

        public override bool ValidateTarget(LocalTargetInfo target, bool showMessages = true)
        {
            if (!base.ValidateTarget(target, showMessages))
                return false;

            if (target.Thing == null || !(target.Thing is Pawn targetPawn) || targetPawn.Dead)
            {
                if (showMessages)
                {
                    // Shows a rejection message to the player when the target is not a living
                    // pawn.
                    Messages.Message("El objetivo debe ser un peón vivo.", MessageTypeDefOf.RejectInput, false);
                }
                return false;
            }

            return true;
        }
    }
}
