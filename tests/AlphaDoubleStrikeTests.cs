/*
 * Alpha Strike and Double Strike as the player uses them in the example program, then the rules
 * they rest on: the refused target, the weapon damage floor, the buff ending with its target and
 * the lite flurry's uncounted sure hits.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RimWorld;
using Verse;
using VPE_Nexus.Example;
using Xunit;

namespace VPE_Nexus.Tests
{
    public class AlphaDoubleStrikeTests
    {
        [Fact]
        public void AlphaStrikeFlurryHitsSevenTimesWhileTheCasterIsUntouchableAndHidden()
        {
            // A starts seven cells from B, and the cast moves A next to B, as the strike sound
            // logged at (11, 5) shows; B is armoured and has melee skill, so it can hit back.
            string log = TestHost.Play("pawn A player 5 5 weapon=MeleeWeapon_Knife", "pawn B enemy 12 5 melee=20 ArmorRating_Sharp=0.5",
                "ability A VPE_Nexus_AlphaStrike", "cast A VPE_Nexus_AlphaStrike B", "tick 20", "draw", "tick 60");
            Assert.Contains("Sound VPE_Nexus_GolpeAlfaSound at (11, 5)", log);
            // Each of the seven hits starts from the 15 floor for a knife (see
            // FlurryDamageIsWeaponDpsTimesOneAndAHalfFlooredAtFifteen) and reaches B as 13.5 after
            // the armour shown in the log.
            Assert.Equal(7, Regex.Matches(log, @"B takes 13\.5 of 15 Cut damage from A \(armour 0\.1\)").Count);
            Assert.Contains("A absorbs Blunt damage", log);
            // After "draw", neither A's texture nor A's label is printed, but B's label is, so
            // only the caster is hidden during the flurry.
            Assert.DoesNotContain("Things/Pawn/A", log);
            Assert.DoesNotContain("Label A", log);
            Assert.Contains("Label B", log);
            // By the final tick 60 the buff has ended on its own.
            Assert.Contains("A loses alpha striker", log);
        }

        [Fact]
        public void DoubleStrikeFourthAttackStartsTheLiteFlurry()
        {
            // There is no cast: having the ability is enough for D to gain the buff within 60
            // ticks.
            string log = TestHost.Play("pawn D player 20 20", "pawn F neutral 21 20", "ability D VPE_Nexus_DoubleStrike",
                "tick 60", "order D attack F", "tick 600");
            Assert.Contains("D gains double strike", log);
            // The first MicroSparks fleck at the centre of F's cell marks the start of the lite
            // flurry, so the log is split there into ordinary attacks and flurry attacks.
            string flurry = log.Substring(log.IndexOf("Fleck MicroSparks at (21.5, 0, 20.5)"));
            // Exactly four counted attacks, whether hits or misses, come before the flurry starts.
            Assert.Equal(4, Regex.Matches(log.Substring(0, log.Length - flurry.Length), @"F takes 8 of 8 Blunt damage from D|D misses F").Count);
            Assert.Equal(3, Regex.Matches(flurry, "F takes 10 of 10 Cut damage from D").Count);
        }

        [Fact]
        public void AlphaStrikeRefusesATargetThatIsNotALivingPawn()
        {
            // The target is the cell (8, 5), not a pawn, so the cast is rejected with a message
            // and A gets no hediff.
            string log = TestHost.Play("pawn A player 5 5", "ability A VPE_Nexus_AlphaStrike", "cast A VPE_Nexus_AlphaStrike 8 5");
            Assert.Contains("Message (RejectInput): El objetivo debe ser un peón vivo.", log);
            Assert.Empty(Program.Pawns["A"].health.hediffSet.hediffs);
        }

        [Fact]
        public void FlurryDamageIsWeaponDpsTimesOneAndAHalfFlooredAtFifteen()
        {
            string log = TestHost.Play("pawn A player 5 5 weapon=MeleeWeapon_Knife", "pawn B enemy 6 5",
                "ability A VPE_Nexus_AlphaStrike", "cast A VPE_Nexus_AlphaStrike B", "tick 1");
            Assert.Contains("B takes 15 of 15 Cut damage from A", log);
            // Raising the weapon's DPS to 20 gives 20 × 1.5 = 30, above the floor, and the next
            // hit within 10 ticks shows it.
            Program.Pawns["A"].equipment.Primary.statValues[StatDefOf.MeleeWeapon_AverageDPS] = 20f;
            Assert.Contains("B takes 30 of 30 Cut damage from A", TestHost.Type("tick 10"));
        }

        [Fact]
        public void FlurryEndsWhenItsTargetDies()
        {
            TestHost.Play("pawn A player 5 5", "pawn B enemy 6 5", "ability A VPE_Nexus_AlphaStrike",
                "cast A VPE_Nexus_AlphaStrike B", "tick 1");
            // B dies while the flurry is running; one tick later A has no hediffs, so the buff
            // ended with its target.
            Program.Pawns["B"].Kill(null);
            TestHost.Type("tick 1");
            Assert.Empty(Program.Pawns["A"].health.hediffSet.hediffs);
        }

        [Fact]
        public void DuringTheLiteFlurryAttacksAreSureHitsAndUncounted()
        {
            // The buff is added directly, so the test does not have to wait for the passive to
            // grant it.
            TestHost.Play("pawn D player 20 20", "pawn F neutral 21 20", "hediff D VPE_Nexus_DoubleStrikeBuff");
            Pawn attacker = Program.Pawns["D"];
            Hediff_DoubleStrike buff = (Hediff_DoubleStrike)attacker.health.hediffSet.hediffs.Single();
            int from = TestHost.Printed.Length;
            // The flag is static and shared by all tests, so the finally block always resets it,
            // even if an attack throws.
            Pawn_MeleeVerbs_TryMeleeAttack_Patch.isDoubleStrikeActive = true;
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    attacker.meleeVerbs.TryMeleeAttack(Program.Pawns["F"]);
                    // The 200 ticks between attacks let each attack resolve before the next one.
                    Program.Run("tick 200");
                }
            }
            finally
            {
                Pawn_MeleeVerbs_TryMeleeAttack_Patch.isDoubleStrikeActive = false;
            }
            // With the flag set, none of the five attacks is counted and all five land, so there
            // are no misses.
            Assert.Equal(0, buff.attackCount);
            Assert.Equal(5, Regex.Matches(TestHost.Printed.Substring(from), "F takes 8 of 8 Blunt damage from D").Count);
        }
    }
}
