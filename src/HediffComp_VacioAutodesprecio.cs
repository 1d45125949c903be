/*
 * Tracks a separate named status effect on the character and adjusts its severity once per
 * 3600-tick period, based on whether the character is meditating at that moment. A meditating
 * period clears the idle count and adds one point. Idle periods accumulate, and from the sixth
 * onward each removes ten points, with a floor of one. The properties class below binds this
 * component so the game creates it.
 */
using RimWorld;
using Verse;

namespace VPE_Nexus
{
    public class HediffComp_VacioAutodesprecio : HediffComp
    {
        /// <summary>
        /// Ticks since the last check, reset to zero each time it reaches ticksPerHour.
        /// </summary>
        private int ticksCounter = 0;
        private int hoursNotMeditating = 0;
        
        private const int ticksPerHour = 3600;
        private const int maxStacks = 1000;
        private const int decayThreshold = 6;
        private const int decayAmount = 10;

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            if (Pawn == null || Pawn.Dead) 
                return;

            ticksCounter++;

            if (ticksCounter >= ticksPerHour)
            {
                ticksCounter = 0;

                if (Pawn.psychicEntropy != null && Pawn.psychicEntropy.IsCurrentlyMeditating)
                {
                    // --- ESTADO: MEDITANDO ---
                    hoursNotMeditating = 0; // Resetea el contador de inactividad
                    
                    HediffDef vacioHediff = DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_NegativeReflection");
                    // The period is already consumed by the reset above, so a missing definition
                    // just skips this period.
                    if (vacioHediff == null) return;

                    Hediff existingHediff = Pawn.health.hediffSet.GetFirstHediffOfDef(vacioHediff);

                    // Severity grows only on an effect the character already has, and holds once
                    // it is at 1000 or more.
                    if (existingHediff != null && existingHediff.Severity < maxStacks)
                    {
                        existingHediff.Severity += 1f; // Anade 1 punto/hora
                    }
                }
                else
                {
                    // --- ESTADO: NO MEDITANDO ---
                    hoursNotMeditating++; // Anade 1 a las horas de no meditacion

                    // Solo decae despues de 6 horas (el contador se reinicia al volver a meditar)
                    if (hoursNotMeditating >= decayThreshold)
                    {
                        Hediff existingHediff = Pawn.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamedSilentFail("VPE_Enigma_NegativeReflection"));
                        
                        if (existingHediff != null)
                        {
                            // Example: severity 25 drops to 15 at the sixth idle period and 5 at
                            // the seventh, and would reach -5 at the eighth, which the floor below
                            // lifts to 1.
                            existingHediff.Severity -= decayAmount;
                            if (existingHediff.Severity < 1f)
                            {
                                existingHediff.Severity = 1f;
                                // NO reiniciamos hoursNotMeditating aqui, para que el decaimiento siga cada hora
                            }
                        }
                    }
                }
            }
        }
    }

    public class HediffCompProperties_VacioAutodesprecio : HediffCompProperties
    {
        public HediffCompProperties_VacioAutodesprecio()
        {
            compClass = typeof(HediffComp_VacioAutodesprecio);
        }
    }
}
