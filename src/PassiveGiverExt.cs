/*
 * Def settings telling Ability_PassiveGiver which hediff to grant and how often to check.
 */
using RimWorld;
using Verse;

namespace VPE_Nexus
{
    public class PassiveGiverExt : DefModExtension
    {
        public int checkInterval = 60;
        public HediffDef passiveHediff;
        public bool onlyOnceOnLoad = false;
    }
}
