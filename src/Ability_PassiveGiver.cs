/*
 * Grants a passive hediff through an ability that shows no button. Each tick, on the pawn's
 * staggered interval taken from the def's PassiveGiverExt, it adds the hediff if it is missing. It
 * stops checking once a later check finds the hediff, or right after adding it when onlyOnceOnLoad
 * is set.
 */
using RimWorld;
using Verse;
using VEF.Abilities;

namespace VPE_Nexus
{
    public class Ability_PassiveGiver : Ability
    {
        /// <summary>
        /// Kept only in memory, so after a load the checks resume until the hediff is found again.
        /// </summary>
        private bool appliedOnce;

        public PassiveGiverExt ModExt => def.GetModExtension<PassiveGiverExt>();

        public override void Tick()
        {
            base.Tick();

            if (appliedOnce) return;

            // Verify the mod extension exists
            if (ModExt == null)
            {
                Log.Error("VPE-Nexus: PassiveGiverExt mod extension is missing on AbilityDef.");
                return;
            }

            // Check mod extension interval
            if (pawn.IsHashIntervalTick(ModExt.checkInterval) && pawn.Spawned)
            {
                // Check if pawn already has the hediff
                if (pawn.health.hediffSet.GetFirstHediffOfDef(ModExt.passiveHediff) != null)
                {
                    appliedOnce = true;
                    return;
                }

                // Apply hediff
                pawn.health?.AddHediff(ModExt.passiveHediff);
                
                if (ModExt.onlyOnceOnLoad)
                {
                    appliedOnce = true;
                }
            }
        }

        public override bool ShowGizmoOnPawn()
        {
            return false;
        }
    }
}
