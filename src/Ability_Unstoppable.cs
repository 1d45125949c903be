/*
 * Casting gives the caster a fresh Unstoppable hediff, removing any copy first so it never stacks,
 * and throws a lightning glow twice as large as RubyStyle's. The buff's effects come from the
 * melee-speed, terrain and kill-reset patches.
 */
using System.Linq;
using Verse;
using UnityEngine;
using VEF.Abilities;
using RimWorld;
using RimWorld.Planet;

namespace VPE_Nexus
{
    public class Ability_Unstoppable : Ability
    {
        public override void Cast(params GlobalTargetInfo[] targets)
        {
            base.Cast(targets);

            HediffDef buffDef = HediffDef.Named("VPE_Nexus_UnstoppableBuff");

            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(buffDef);
            if (existing != null)
            {
                pawn.health.RemoveHediff(existing);
            }

            Hediff hediff = HediffMaker.MakeHediff(buffDef, pawn);
            pawn.health.AddHediff(hediff);

            FleckMaker.ThrowLightningGlow(pawn.Position.ToVector3Shifted(), pawn.Map, 3.0f);
        }
    }
}
