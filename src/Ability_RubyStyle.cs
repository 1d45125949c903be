/*
 * Self buff: casting gives the caster a fresh RubyStyle hediff, replacing any existing one, and
 * throws a small lightning glow. The buff's effect lives in the PreApplyDamage patch, which lets
 * the holder's melee hits ignore armour.
 */
using System.Linq;
using Verse;
using UnityEngine;
using VEF.Abilities;
using RimWorld;
using RimWorld.Planet;

namespace VPE_Nexus
{
    public class Ability_RubyStyle : Ability
    {
        public override void Cast(params GlobalTargetInfo[] targets)
        {
            base.Cast(targets);

            HediffDef rubyDef = HediffDef.Named("VPE_Nexus_RubyStyleBuff");

            // Si ya lo tiene, lo refresca
            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(rubyDef);
            if (existing != null)
            {
                pawn.health.RemoveHediff(existing);
            }

            Hediff hediff = HediffMaker.MakeHediff(rubyDef, pawn);
            pawn.health.AddHediff(hediff);

            FleckMaker.ThrowLightningGlow(pawn.Position.ToVector3Shifted(), pawn.Map, 1.5f);
        }
    }
}
