/*
 * Plays a looping sound from the character's position while the status effect lasts. The sound
 * starts on the first tick where a sound is configured and the character is spawned. A maintain
 * call keeps it alive every tick, and it ends when the effect is removed.
 */
using RimWorld;
using Verse;
using Verse.Sound;

namespace VPE_Nexus
{
    public class HediffComp_UnstoppableSound : HediffComp
    {
        private Sustainer sustainer;

        public HediffCompProperties_UnstoppableSound Props => (HediffCompProperties_UnstoppableSound)props;

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            // Empezar audio si no existe
            if (sustainer == null && Props.soundDef != null)
            {
                if (Pawn?.Spawned == true)
                {
                    // With PerTick maintenance the sound stops unless Maintain is called each
                    // tick, which the last line of this method does.
                    SoundInfo info = SoundInfo.InMap(Pawn, MaintenanceType.PerTick);
                    sustainer = Props.soundDef.TrySpawnSustainer(info);
                }
            }

            // Mantener vivo el sonido
            sustainer?.Maintain();
        }

        public override void CompPostPostRemoved()
        {
            base.CompPostPostRemoved();
            sustainer?.End();
            sustainer = null;
        }
    }

    public class HediffCompProperties_UnstoppableSound : HediffCompProperties
    {
        public SoundDef soundDef;

        public HediffCompProperties_UnstoppableSound()
        {
            compClass = typeof(HediffComp_UnstoppableSound);
        }
    }
}
