/*
 * Unstoppable and Ruby Style as the player uses them in the example program, then the rules their
 * patches rest on: the sensitivity clamp, the path cost cap, the kill reset and ranged armour.
 */
using RimWorld;
using Verse;
using VPE_Nexus.Example;
using Xunit;

namespace VPE_Nexus.Tests
{
    public class UnstoppableRubyStyleTests
    {
        [Fact]
        public void UnstoppableSpeedsMeleeAndAKillResetsItsTimer()
        {
            string log = TestHost.Play("pawn A player 5 5 melee=20 PsychicSensitivity=0.5", "pawn B enemy 6 5",
                "ability A VPE_Nexus_Unstoppable", "cast A VPE_Nexus_Unstoppable", "stat A MeleeCooldownFactor",
                "order A attack B", "tick 2000");
            // Sensitivity 0.5 gives 0.333. With 0.25 at sensitivity 1 and 0.5 at 0 in the clamp
            // test, the values fit 0.5 / (1 + sensitivity).
            Assert.Contains("A MeleeCooldownFactor = 0.333", log);
            Assert.Contains("Sound VPE_Nexus_UnstoppableLoop starts looping", log);
            Assert.Contains("B dies (killed by A)", log);
            Assert.Contains("Message (PositiveEvent, A): ¡Imparable! Duración restablecida.", log);
            Hediff buff = TestHost.Hediff("A", "VPE_Nexus_UnstoppableBuff");
            // The reset after B's death leaves more than 3000 ticks on the buff's timer.
            Assert.True(buff.TryGetComp<HediffComp_Disappears>().ticksToDisappear > 3000);
        }

        [Fact]
        public void RubyStyleMeleeHitsIgnoreArmour()
        {
            // A casts the buff and D gets the buff hediff directly and fights unarmed, while C has
            // neither. All three hit B, whose armour is 0.5.
            string log = TestHost.Play("pawn A player 5 5 weapon=MeleeWeapon_Knife melee=20", "pawn C player 7 5 weapon=MeleeWeapon_Knife melee=20",
                "pawn D player 6 4 melee=20", "pawn B enemy 6 5 ArmorRating_Sharp=0.5 ArmorRating_Blunt=0.5",
                "ability A VPE_Nexus_RubyStyle", "cast A VPE_Nexus_RubyStyle", "hediff D VPE_Nexus_RubyStyleBuff",
                "order A attack B", "order C attack B", "order D attack B", "tick 600");
            Assert.Contains("B takes 12 of 12 Cut damage from A (armour ignored)", log);
            Assert.Contains("B takes 6 of 12 Cut damage from C (armour 0.5)", log);
            // A's and D's hits pass whole while C's 12 is halved. The hediff alone is enough, and
            // it works on blunt unarmed hits too.
            Assert.Contains("B takes 8 of 8 Blunt damage from D (armour ignored)", log);
        }

        [Fact]
        public void SensitivityIsClampedBetweenZeroAndOne()
        {
            TestHost.Play("pawn A player 5 5 PsychicSensitivity=2", "pawn B player 6 5 PsychicSensitivity=0",
                "hediff A VPE_Nexus_UnstoppableBuff", "hediff B VPE_Nexus_UnstoppableBuff");
            // Sensitivity 2 is clamped to 1 and gives 0.25, while sensitivity 0 gives 0.5.
            Assert.Equal(0.25f, Program.Pawns["A"].GetStatValue(StatDefOf.MeleeCooldownFactor), 3);
            Assert.Equal(0.5f, Program.Pawns["B"].GetStatValue(StatDefOf.MeleeCooldownFactor), 3);
        }

        [Fact]
        public void PathCostIsCappedAtACardinalStepOnlyForTheHolder()
        {
            // The terrain line gives cells 6,5 to 6,8 an extra path cost of 20, and only A has the
            // buff.
            TestHost.Play("pawn A player 5 5", "pawn B player 5 8", "terrain 6 5 6 8 20", "hediff A VPE_Nexus_UnstoppableBuff");
            Pawn holder = Program.Pawns["A"], other = Program.Pawns["B"];
            // For the holder, the costly cell, the diagonal step to 4,4 and the plain cell 4,5 all
            // cost one cardinal step. The other pawn still pays its cardinal cost plus 20.
            Assert.Equal(holder.TicksPerMoveCardinal, holder.pather.CostToMoveIntoCell(new IntVec3(6, 0, 5)));
            Assert.Equal(holder.TicksPerMoveCardinal, holder.pather.CostToMoveIntoCell(new IntVec3(4, 0, 4)));
            Assert.Equal(holder.TicksPerMoveCardinal, holder.pather.CostToMoveIntoCell(new IntVec3(4, 0, 5)));
            Assert.Equal(other.TicksPerMoveCardinal + 20f, other.pather.CostToMoveIntoCell(new IntVec3(6, 0, 8)));
        }

        [Fact]
        public void KillResetIgnoresSelfKillsAndKillsWithoutDamageInfo()
        {
            TestHost.Play("pawn A player 5 5", "pawn B enemy 6 5", "hediff A VPE_Nexus_UnstoppableBuff");
            Pawn holder = Program.Pawns["A"];
            HediffComp_Disappears timer = TestHost.Hediff("A", "VPE_Nexus_UnstoppableBuff").TryGetComp<HediffComp_Disappears>();
            // The timer is set low so that any reset would show as a change.
            timer.ticksToDisappear = 100;
            Program.Pawns["B"].Kill(null);
            Assert.Equal(100, timer.ticksToDisappear);
            // The holder killing itself with its own damage info also leaves the timer at 100.
            holder.Kill(new DamageInfo(DamageDefOf.Cut, 500f, 0f, -1f, holder));
            Assert.Equal(100, timer.ticksToDisappear);
        }

        [Fact]
        public void RubyStyleRangedHitsKeepArmour()
        {
            TestHost.Play("pawn A player 5 5 weapon=Gun_Rifle", "pawn B enemy 6 5 ArmorRating_Sharp=0.5",
                "hediff A VPE_Nexus_RubyStyleBuff");
            // Naming the rifle as the weapon makes this a ranged hit, so B's 0.5 sharp armour
            // halves 10 to 5 even though A has the buff.
            Program.Pawns["B"].TakeDamage(new DamageInfo(DamageDefOf.Cut, 10f, 0f, -1f, Program.Pawns["A"], null, DefDatabase<ThingDef>.GetNamed("Gun_Rifle")));
            Assert.Contains("B takes 5 of 10 Cut damage from A (armour 0.5)", TestHost.Printed);
        }
    }
}
