/*
 * Kill stacks, Mending, Terror Wave and Soul Flight as the player uses them in the example
 * program, then the rules they rest on: the gains and their cap, the whole-charge gates, the
 * teleport refusals and what flight blocks.
 */
using RimWorld;
using Verse;
using VPE_Nexus.Example;
using Xunit;

namespace VPE_Nexus.Tests
{
    public class SoulHarvestTests
    {
        /// <summary>
        /// Reads the kill-stack severity and throws if the pawn has no kill-stack hediff.
        /// </summary>
        private static float Charges(string pawn)
        {
            return TestHost.Hediff(pawn, "VPE_Nameless_KillStacks").Severity;
        }

        /// <summary>
        /// Kills with a Cut DamageInfo whose instigator is the killer. Tests that want a kill
        /// without damage info call Kill(null) directly.
        /// </summary>
        private static void Kill(string victim, string killer)
        {
            Program.Pawns[victim].Kill(new DamageInfo(DamageDefOf.Cut, 10f, 0f, -1f, Program.Pawns[killer]));
        }

        [Fact]
        public void KillingAHostileGivesACharge()
        {
            string log = TestHost.Play("pawn C player 5 5 melee=20 weapon=MeleeWeapon_Knife", "pawn E enemy 6 5",
                "ability C VPE_Nameless_PassiveKillStacks", "order C attack E", "tick 1500", "show C");
            Assert.Contains("E dies (killed by C)", log);
            // The show line prints the charge count after the one kill.
            Assert.Contains("harvested souls (1 cargas)", log);
        }

        [Fact]
        public void PlainKillsCountHostilesOnlyUpgradedKillsCountTwiceAndGainsStopAtFifty()
        {
            TestHost.Play("pawn C player 5 5", "pawn N neutral 9 9", "pawn P player 8 8", "pawn E enemy 7 7", "pawn F enemy 7 8",
                "hediff C VPE_Nameless_KillStacks 10");
            Kill("P", "C");
            Kill("E", "C");
            // Killing the player pawn P adds nothing, and killing the hostile E adds one: 10
            // becomes 11.
            Assert.Equal(11f, Charges("C"));
            TestHost.Type("hediff C VPE_Nameless_SoulHarvestUpgradeHediff");
            Kill("N", "C");
            // With the upgrade even the neutral N counts, and it counts twice: 11 becomes 13.
            Assert.Equal(13f, Charges("C"));
            TestHost.Type("hediff C VPE_Nameless_KillStacks 37");
            Kill("F", "C");
            // The hediff command adds to the current severity, as the Mending and Terror Wave sums
            // also show. So 13 + 37 already reaches 50, and F's two-charge kill is held at the
            // cap.
            Assert.Equal(50f, Charges("C"));
        }

        [Fact]
        public void KillsWithoutDamageInfoOrOfThemselvesOrWhileFlyingGiveNothing()
        {
            TestHost.Play("pawn C player 5 5", "pawn E enemy 7 7", "pawn F enemy 7 8", "pawn D player 9 9", "hediff C VPE_Nameless_KillStacks 10",
                "hediff D VPE_Nameless_KillStacks 10", "hediff D VPE_Nameless_SoulHarvestUpgradeHediff");
            Program.Pawns["E"].Kill(null);
            Kill("D", "D");
            Assert.Equal(10f, Charges("D"));
            TestHost.Type("hediff C VPE_Nameless_SoulFlightHediff");
            Kill("F", "C");
            // C's 10 survives both E's death with no damage info and F's kill while C flies. D,
            // though upgraded, gets nothing for killing itself.
            Assert.Equal(10f, Charges("C"));
        }

        [Fact]
        public void MendingNeedsTwoWholeChargesAndSpendsThem()
        {
            // 1.9 charges are refused with the gizmo's reason. 0.6 more makes 2.5, and the cast
            // spends exactly 2, leaving 0.5.
            string log = TestHost.Play("pawn C player 5 5", "hediff C VPE_Nameless_KillStacks 1.9", "ability C VPE_Nameless_Mending",
                "cast C VPE_Nameless_Mending", "hediff C VPE_Nameless_KillStacks 0.6", "cast C VPE_Nameless_Mending");
            Assert.Contains("Disabled: No tienes suficientes Almas Cosechadas (requiere 2).", log);
            Assert.Contains("C casts VPE_Nameless_Mending", log);
            Assert.Equal(0.5f, Charges("C"), 3);
        }

        [Fact]
        public void TerrorWaveSpendsTenAndTerrifiesNearbyHostiles()
        {
            // E is 5 cells east of C, F is 6 and the neutral N is 1. Only E is terrified, so the
            // wave reaches 5 cells but not 6 and touches hostiles only. 9.9 charges are refused,
            // and 0.1 more makes exactly 10, which the cast spends in full.
            string log = TestHost.Play("pawn C player 5 5", "pawn E enemy 10 5", "pawn F enemy 11 5", "pawn N neutral 6 5",
                "hediff C VPE_Nameless_KillStacks 9.9", "ability C VPE_Nameless_TerrorWave", "cast C VPE_Nameless_TerrorWave",
                "hediff C VPE_Nameless_KillStacks 0.1", "cast C VPE_Nameless_TerrorWave");
            Assert.Contains("Disabled: No tienes suficientes Almas Cosechadas (requiere 10).", log);
            Assert.Contains("Sound Psycast_PsychicPulse at (5, 5)", log);
            Assert.Contains("E enters mental state Terror (Terror Wave)", log);
            Assert.DoesNotContain("F enters", log);
            Assert.DoesNotContain("N enters", log);
            Assert.Equal(0f, Charges("C"), 3);
        }

        [Fact]
        public void SoulFlightTeleportsFliesShootsEnemiesInSightAndLandsWhenUsedAgain()
        {
            // E stands in line of sight 5 cells east of the target cell 20,10, while H at 20,18 is
            // behind the wall at 20,15.
            string log = TestHost.Play("pawn C player 5 5", "pawn E enemy 25 10", "pawn H enemy 20 18", "wall 20 15",
                "hediff C VPE_Nameless_KillStacks 25", "ability C VPE_Nameless_SoulFlight", "cast C VPE_Nameless_SoulFlight 20 10",
                "tick 70", "draw");
            Assert.Contains("Message (PositiveEvent, C): Ascensión de Almas activada. -20 Cargas de Cosecha.", log);
            Assert.Contains("C takes flight", log);
            Assert.Equal(new IntVec3(20, 0, 10), Program.Pawns["C"].Position);
            Assert.Contains("E takes 8 of 8 Bullet damage from C", log);
            Assert.DoesNotContain("H takes", log);
            Assert.Contains("Draw plane10 at (20.5, 2, 10.5) size 22 with Things/Mote/CombatCommandMask", log);
            // Splitting on the orb texture path gives one more piece than there are draws, so this
            // counts 12 orb draws.
            Assert.Equal(12, log.Split("with Effects/Nameless/NamelesOrb").Length - 1);
            // 25 charges less the 20 the flight costs leaves 5.
            Assert.Equal(5f, Charges("C"));
            // Casting again while flying lands the pawn and stops the orb draws.
            log = TestHost.Type("cast C VPE_Nameless_SoulFlight", "draw");
            Assert.Contains("Message (NeutralEvent, C): Ascensión de Almas desactivada.", log);
            Assert.Contains("C lands", log);
            Assert.DoesNotContain("NamelesOrb", log);
        }

        [Fact]
        public void SoulFlightRefusesWallsAndFarCells()
        {
            string log = TestHost.Play("pawn C player 5 5", "wall 20 20", "hediff C VPE_Nameless_KillStacks 25", "ability C VPE_Nameless_SoulFlight",
                "cast C VPE_Nameless_SoulFlight 20 20", "tick 60", "cast C VPE_Nameless_SoulFlight 27 26");
            Assert.Contains("Message (RejectInput, C): No puedes teletransportarte ahí.", log);
            Assert.Contains("Message (RejectInput, C): Fuera de rango.", log);
            // The wall cell and the far cell are both refused with a message, leaving the pawn at
            // 5,5 and its 25 charges untouched.
            Assert.Equal(new IntVec3(5, 0, 5), Program.Pawns["C"].Position);
            Assert.Equal(25f, Charges("C"));
        }

        [Fact]
        public void FlyingPawnsTakeOnlyMoveWaitAndAbilityOrdersHaveNoVerbsAndCannotBeHurtOrSeen()
        {
            string log = TestHost.Play("pawn C player 5 5 weapon=Gun_Rifle", "hediff C VPE_Nameless_SoulFlightHediff", "pawn E enemy 7 5",
                "order C attack E", "order C wait", "order C goto 6 6", "tick 1");
            Assert.Contains("Message (RejectInput, C): No puedo realizar tal accion.", log);
            Assert.Contains("C starts Wait_Combat", log);
            Assert.Contains("C starts Goto", log);
            Assert.DoesNotContain("E starts", log);
            Pawn flier = Program.Pawns["C"];
            Assert.Null(flier.TryGetAttackVerb(Program.Pawns["E"]));
            Assert.Null(flier.meleeVerbs.TryGetMeleeVerb(Program.Pawns["E"]));
            // A shoot verb built by hand for the flier's own rifle still reports itself
            // unavailable.
            Assert.False(new Verb_Shoot { caster = flier, weaponDef = flier.equipment.Primary.def }.Available());
            flier.TakeDamage(new DamageInfo(DamageDefOf.Cut, 50f));
            flier.flight.ForceLand();
            // The 50 Cut damage left no injury, and ForceLand did not end the flight.
            Assert.Empty(flier.health.hediffSet.hediffs.FindAll(h => h is Hediff_Injury));
            Assert.True(flier.flight.Flying);
        }
    }
}
