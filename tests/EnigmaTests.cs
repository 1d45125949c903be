/*
 * Gravity wells, Annihilation, Infusion, Negative Reflection, Regeneration and the passive givers
 * as the player uses them in the example program, then the rules they rest on: the overlap and
 * limit refusals, the pull tiers, mechanoids, the Enemistad caps, the decay floor, the order of
 * healing and the passive giver's stop.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RimWorld;
using VEF.Abilities;
using Verse;
using VPE_Nexus.Example;
using Xunit;

namespace VPE_Nexus.Tests
{
    /// <summary>
    /// Each test starts with TestHost.Play, which opens a new map with the random numbers reseeded,
    /// so pawns, wells and hediffs never carry over from one test to the next.
    /// </summary>
    public class EnigmaTests
    {
        /// <summary>
        /// TestHost.Hediff returns null for a missing hediff, so reading a hediff the pawn lacks
        /// throws a NullReferenceException instead of reading as zero.
        /// </summary>
        private static float Severity(string pawn, string hediff)
        {
            return TestHost.Hediff(pawn, hediff).Severity;
        }

        /// <summary>
        /// Counts the well things on the current map, so it only means something after Play has
        /// opened a fresh one.
        /// </summary>
        private static int Wells => Find.CurrentMap.listerThings.ThingsOfDef(DefDatabase<ThingDef>.GetNamed("VPE_EnigmaBlackHole")).Count;

        [Fact]
        public void BlackHolePullsTrapsHurtsAndMarksHostiles()
        {
            // The enemy starts three cells east of the well's centre. After 600 ticks it must
            // stand on the centre cell itself, have taken blunt damage from the caster and carry
            // at least two enmity stacks.
            string log = TestHost.Play("pawn C player 2 2", "pawn E enemy 31 28", "ability C VPE_Enigma_BlackHole",
                "cast C VPE_Enigma_BlackHole 28 28", "tick 600");
            Assert.Contains("Field edges of 253 cells in RGBA(1, 1, 1, 1)", log);
            Assert.Contains("Sound VPE_Enigma_Distortion at (28, 28)", log);
            Assert.Equal(new IntVec3(28, 0, 28), Program.Pawns["E"].Position);
            Assert.Contains("E takes 2 of 2 Blunt damage from C", log);
            Assert.True(Severity("E", "VPE_Enigma_Enemistad") >= 2f);
            Assert.Equal(1, Wells);
        }

        [Fact]
        public void AnnihilationDetonatesWellsWithTheTrappedStacks()
        {
            TestHost.Play("pawn C player 2 2 melee=10", "pawn E enemy 28 28", "hediff E VPE_Enigma_Enemistad 20",
                "hediff C VPE_Enigma_NegativeReflection 100", "ability C VPE_Enigma_BlackHole", "ability C VPE_Enigma_Annihilation",
                "cast C VPE_Enigma_BlackHole 28 28", "tick 200");
            // Worked out before the detonation from the stacks the well added on top of the 20
            // given. With 20 stacks this is (1.5*20*10+1)*1.5 = 451.5, which Math.Round takes to
            // 452 because a midpoint goes to the even neighbour.
            int damage = (int)Math.Round((1.5 * Severity("E", "VPE_Enigma_Enemistad") * 10 + 1) * 1.5);
            string log = TestHost.Type("cast C VPE_Enigma_Annihilation");
            Assert.Contains("Explosion of VPE_Enigma_Annihilation (" + damage + ") radius 9 at (28, 28)", log);
            Assert.Contains("E dies (killed by C)", log);
            // The detonation uses up the well as well as killing E.
            Assert.Equal(0, Wells);
        }

        [Fact]
        public void AnnihilationWithoutWellsCostsNothing()
        {
            string log = TestHost.Play("pawn C player 2 2", "ability C VPE_Enigma_Annihilation", "cast C VPE_Enigma_Annihilation", "gizmos C");
            Assert.DoesNotContain("Explosion", log);
            // A newline right after the gizmo name means nothing else follows it on that line.
            // Carriage returns are stripped so the check holds with Windows line endings.
            Assert.Contains("Gizmo VPE_Enigma_Annihilation\n", log.Replace("\r", ""));
        }

        [Fact]
        public void SecondWellOnTheSameSpotOrPastTheLimitIsRefusedFree()
        {
            // Four casts: 28,28 is placed, 28,29 overlaps it and is refused, 10,10 is placed, and
            // 20,20 is refused because two wells are already up. Each refusal shows red field
            // edges and leaves no cast line in the log.
            string log = TestHost.Play("pawn C player 2 2", "ability C VPE_Enigma_BlackHole", "cast C VPE_Enigma_BlackHole 28 28",
                "tick 60", "cast C VPE_Enigma_BlackHole 28 29", "cast C VPE_Enigma_BlackHole 10 10", "tick 60", "cast C VPE_Enigma_BlackHole 20 20");
            Assert.Equal(2, Regex.Matches(log, "Field edges of \\d+ cells in RGBA\\(1, 0, 0, 1\\)").Count);
            Assert.Equal(2, Regex.Matches(log, "C casts VPE_Enigma_BlackHole").Count);
            Assert.Equal(2, Wells);
            // With the expansion hediff the same 20,20 target now gives a third well.
            TestHost.Type("hediff C VPE_Enigma_BHExpansionHediff", "cast C VPE_Enigma_BlackHole 20 20");
            Assert.Equal(3, Wells);
        }

        [Theory]
        [InlineData("", 3)]
        [InlineData("VPE_Enigma_PullSpeedBuff", 6)]
        [InlineData("VPE_Enigma_PullSpeedTier3", 10)]
        public void PullSpeedTiersShortenThePullInterval(string buff, int pulls)
        {
            TestHost.Play("pawn C player 2 2", "pawn E enemy 28 28", "ability C VPE_Enigma_BlackHole");
            if (buff != "")
                TestHost.Type("hediff C " + buff);
            // The 20 ticks let the well form before E's starting position is taken.
            TestHost.Type("cast C VPE_Enigma_BlackHole 19 28", "tick 20");
            int start = Program.Pawns["E"].Position.x;
            TestHost.Type("tick 300");
            // Math.Min caps the expected pull at the distance to the well's centre at x 19. If E
            // is still at x 28, the cap is 9, so no buff expects 3 cells, the first tier 6, and
            // tier three 9 rather than 10.
            Assert.Equal(Math.Min(start - 19, pulls), start - Program.Pawns["E"].Position.x);
        }

        [Fact]
        public void TrappedMechanoidsTakeNoDamageButFourStacks()
        {
            // The mechanoid and the human both stand on the well's centre.
            string log = TestHost.Play("pawn C player 2 2", "pawn M enemy 28 28 race=Mech_Scyther", "pawn H enemy 28 28",
                "ability C VPE_Enigma_BlackHole", "cast C VPE_Enigma_BlackHole 28 28", "tick 400");
            Assert.DoesNotContain("M takes", log);
            Assert.Contains("H takes 2 of 2 Blunt damage from C", log);
            // The formula has both pawns equal at one stack and every later gain four times larger
            // on the mechanoid: if H has 3 stacks, M must have 4*(3-1)+1 = 9.
            Assert.Equal(4 * (Severity("H", "VPE_Enigma_Enemistad") - 1) + 1, Severity("M", "VPE_Enigma_Enemistad"));
        }

        [Fact]
        public void WellsStopAddingStacksAtTwoHundredAndEndWithTheirCaster()
        {
            TestHost.Play("pawn C player 2 2", "pawn E enemy 28 28", "hediff E VPE_Enigma_Enemistad 200",
                "ability C VPE_Enigma_BlackHole", "cast C VPE_Enigma_BlackHole 28 28", "tick 400");
            // E starts at 200, and 400 ticks inside the well leave it there.
            Assert.Equal(200f, Severity("E", "VPE_Enigma_Enemistad"));
            // The caster dies with no damage info, and one tick later no well is left.
            Program.Pawns["C"].Kill(null);
            TestHost.Type("tick 1");
            Assert.Equal(0, Wells);
        }

        [Fact]
        public void WellsVanishAfterTheirLifetime()
        {
            // The well is still up after 3599 ticks and the next tick removes it.
            TestHost.Play("pawn C player 2 2", "ability C VPE_Enigma_BlackHole", "cast C VPE_Enigma_BlackHole 28 28", "tick 3599");
            Assert.Equal(1, Wells);
            TestHost.Type("tick 1");
            Assert.Equal(0, Wells);
        }

        [Fact]
        public void InfusedShotsMarkTheirTargetUpToOneHundred()
        {
            // S shoots V, which has no stacks, then W, which starts at 100. V's single stack and
            // W's unchanged 100 show the cap.
            string log = TestHost.Play("pawn S player 2 2 weapon=Gun_Rifle", "pawn V enemy 12 2", "pawn W enemy 2 12",
                "hediff W VPE_Enigma_Enemistad 100", "hediff S VPE_Enigma_InfusionHediff", "order S attack V", "tick 20", "order S attack W", "tick 20");
            Assert.Contains("V gains enmity (1 stacks)", log);
            Assert.Equal(100f, Severity("W", "VPE_Enigma_Enemistad"));
        }

        [Fact]
        public void MeditationRaisesReflectionAndIdlenessDecaysItDownToOne()
        {
            TestHost.Play("pawn H player 2 30", "hediff H VPE_Enigma_Vacio", "hediff H VPE_Enigma_NegativeReflection 15",
                "order H meditate", "tick 3600");
            // 3600 ticks of meditation raise the stacks from 15 to 16.
            Assert.Equal(16f, Severity("H", "VPE_Enigma_NegativeReflection"));
            TestHost.Type("order H wait", "tick 18000");
            Assert.Equal(16f, Severity("H", "VPE_Enigma_NegativeReflection"));
            TestHost.Type("tick 3600");
            // The first 18000 idle ticks change nothing, and the next 3600 take ten stacks off.
            Assert.Equal(6f, Severity("H", "VPE_Enigma_NegativeReflection"));
            TestHost.Type("tick 7200");
            // The 7200 ticks after that would take more, but the count stops at 1.
            Assert.Equal(1f, Severity("H", "VPE_Enigma_NegativeReflection"));
            Assert.Contains("negative reflection (1 stacks)", TestHost.Type("show H"));
        }

        [Fact]
        public void MeditationHealsTemporaryInjuriesBeforePermanentOnes()
        {
            TestHost.Play("pawn H player 2 30", "hediff H Cut 6", "hediff H Cut 3", "hediff H VPE_Enigma_Regeneration", "order H meditate");
            // The array holds the live injuries, so severities read after ticking follow them.
            // cuts[0] is made permanent before any tick runs.
            Hediff_Injury[] cuts = Program.Pawns["H"].health.hediffSet.hediffs.OfType<Hediff_Injury>().ToArray();
            cuts[0].permanent = true;
            TestHost.Type("tick 120");
            Assert.Equal(new[] { 1f, -2f }, cuts.Select(c => c.Severity));
            TestHost.Type("order H wait", "tick 120");
            // Once the pawn stops meditating, the permanent cut stays at 1 through another 120
            // ticks.
            Assert.Equal(1f, cuts[0].Severity);
        }

        [Fact]
        public void PassiveGiverAddsItsHediffAndStopsOnceItFindsIt()
        {
            string log = TestHost.Play("pawn P player 5 5", "ability P VPE_Enigma_PassiveInfusion", "tick 60");
            Assert.Contains("P gains infusion", log);
            // The passive ability shows no gizmo.
            Assert.Empty(TestHost.Type("gizmos P"));
            TestHost.Type("tick 60");
            // Single requires the given hediff to be the pawn's only one. Once it is removed, 120
            // more ticks bring no new gain, because the giver stopped after finding the hediff in
            // the second 60 ticks.
            Program.Pawns["P"].health.RemoveHediff(Program.Pawns["P"].health.hediffSet.hediffs.Single());
            Assert.DoesNotContain("P gains", TestHost.Type("tick 120"));
        }

        [Fact]
        public void PassiveGiverWithoutItsExtensionLogsAnError()
        {
            TestHost.Play("pawn P player 5 5");
            // An AbilityDef built in code with this ability class but no mod extension, so the
            // error shows on the first tick.
            Program.Pawns["P"].Abilities.GiveAbility(new AbilityDef { defName = "Bare", abilityClass = typeof(Ability_PassiveGiver) });
            Assert.Contains("[Error] VPE-Nexus: PassiveGiverExt mod extension is missing on AbilityDef.", TestHost.Type("tick 1"));
        }
    }
}
