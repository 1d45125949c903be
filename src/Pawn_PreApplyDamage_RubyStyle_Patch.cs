/*
 * Gives RubyStyle holders armour-ignoring melee hits. The prefix edits the incoming DamageInfo
 * before Pawn.PreApplyDamage runs, when the instigator pawn has the buff and the hit counts as
 * melee. Since the original takes dinfo by reference, the flag carries into the rest of damage
 * handling.
 */
using RimWorld;
using Verse;
using HarmonyLib;

namespace VPE_Nexus
{
    [HarmonyPatch(typeof(Pawn), "PreApplyDamage")]
    public static class Pawn_PreApplyDamage_RubyStyle_Patch
    {
        public static void Prefix(ref DamageInfo dinfo)
        {
            // El instigador debe ser un pawn
            if (!(dinfo.Instigator is Pawn attacker))
                return;

            // 1. Comprobamos que el agresor tiene el buff RubyStyle
            if (attacker.health != null && 
                attacker.health.hediffSet != null && 
                attacker.health.hediffSet.HasHediff(HediffDef.Named("VPE_Nexus_RubyStyleBuff")))
            {
                // 2. Verificamos si el daño es cuerpo a cuerpo
                bool isMelee = false;
                // Melee means a melee weapon, or no weapon (unarmed hits carry the attacker's race
                // def) with one of five unarmed damage types.
                // A ranged weapon never qualifies, even when its damage is Cut or Blunt.
                if (dinfo.Weapon != null && dinfo.Weapon.IsMeleeWeapon)
                {
                    isMelee = true;
                }
                else if (dinfo.Weapon == null || dinfo.Weapon == attacker.def)
                {
                    // Daño de ataque desarmado (puños, patas, etc.)
                    if (dinfo.Def == DamageDefOf.Cut || 
                        dinfo.Def == DamageDefOf.Blunt || 
                        dinfo.Def == DamageDefOf.Stab || 
                        dinfo.Def == DamageDefOf.Scratch || 
                        dinfo.Def == DamageDefOf.Bite)
                    {
                        isMelee = true;
                    }
                }

                // 3. Si es daño cuerpo a cuerpo, aplicar penetración total de armadura
                if (isMelee)
                {
                    dinfo.SetIgnoreArmor(true);
                }
            }
        }
    }
}
