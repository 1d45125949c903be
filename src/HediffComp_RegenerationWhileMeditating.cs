/*
 * Heals injuries while the pawn meditates. The props set the interval and heal amount and bind
 * this comp as their class. The comp counts ticks; each time the count reaches the interval, it
 * resets the count and heals only if psychic entropy reports the pawn meditating at that moment.
 * The counter runs whether or not the pawn meditates, so the first heal after meditation starts
 * can come anywhere up to one interval later.
 */
using System.Linq;
using RimWorld;
using Verse;

namespace VPE_Nexus
{
    public class HediffCompProperties_RegenerationWhileMeditating : HediffCompProperties
    {
        public int healIntervalTicks = 60;
        public float healAmount = 5f;

        public HediffCompProperties_RegenerationWhileMeditating()
        {
            compClass = typeof(HediffComp_RegenerationWhileMeditating);
        }
    }

    public class HediffComp_RegenerationWhileMeditating : HediffComp
    {
        public HediffCompProperties_RegenerationWhileMeditating Props => (HediffCompProperties_RegenerationWhileMeditating)props;

        private int ticksCounter;

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            if (Pawn == null || Pawn.Dead)
                return;

            ticksCounter++;

            if (ticksCounter >= Props.healIntervalTicks)
            {
                ticksCounter = 0;

                // Only heal while meditating
                if (Pawn.psychicEntropy != null && Pawn.psychicEntropy.IsCurrentlyMeditating)
                {
                    HealWounds();
                }
            }
        }

        /// <summary>
        /// Lowers the first injury in list order by healAmount per pulse, taking non-permanent
        /// injuries before permanent ones. At defaults a severity-12 cut becomes 7, then 2, and
        /// reaches zero or below on the third pulse, 180 ticks in.
        /// </summary>
        private void HealWounds()
        {
            if (Pawn.health == null || Pawn.health.hediffSet == null)
                return;

            // 1. Search for temporary injury
            Hediff_Injury woundToHeal = (Hediff_Injury)Pawn.health.hediffSet.hediffs.FirstOrDefault(
                (Hediff h) => h is Hediff_Injury && h.Severity > 0f && !h.IsPermanent());

            // 2. If no temporary injury, search for permanent injury (e.g. scars)
            if (woundToHeal == null)
            {
                woundToHeal = (Hediff_Injury)Pawn.health.hediffSet.hediffs.FirstOrDefault(
                    (Hediff h) => h is Hediff_Injury && h.Severity > 0f && h.IsPermanent());
            }

            if (woundToHeal != null)
            {
                woundToHeal.Severity -= Props.healAmount;
            }
        }
    }
}
