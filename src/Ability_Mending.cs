/*
 * Gates a VEF ability on the caster's VPE_Nameless_KillStacks hediff. The ability stays disabled
 * unless that severity is at least 2, and each cast subtracts 2 before the base cast runs.
 */
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using VEF.Abilities;

namespace VPE_Nexus
{
    public class Ability_Mending : Ability
    {
        public override bool IsEnabledForPawn(out string reason)
        {
            if (!base.IsEnabledForPawn(out reason)) return false;

            Hediff infusionHediff = pawn.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_KillStacks"));
            // Flooring means fractional severity never counts: 1.9 disables the ability, while 2.7
            // enables it and a cast leaves 0.7.
            if (infusionHediff == null || Mathf.FloorToInt(infusionHediff.Severity) < 2)
            {
                reason = "No tienes suficientes Almas Cosechadas (requiere 2).";
                return false;
            }

            return true;
        }

        public override void Cast(params GlobalTargetInfo[] targets)
        {
            Hediff infusionHediff = pawn.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Nameless_KillStacks"));
            // Checked again at cast time; if too little severity remains, neither the charge nor
            // base.Cast happens.
            if (infusionHediff != null && infusionHediff.Severity >= 2f)
            {
                infusionHediff.Severity -= 2f;
                base.Cast(targets);
            }
        }
    }
}
