/*
 * The decoy as the player meets it in the example program, then the rules it rests on: who gets
 * one, the single burst, its range and the map's decoy set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RimWorld;
using Verse;
using VPE_Nexus.Example;
using Xunit;

namespace VPE_Nexus.Tests
{
    public class DecoyTests
    {
        /// <summary>
        /// This is recomputed on every read from the things on the current map, so each call after
        /// a Kill or Destroy reflects the removal.
        /// </summary>
        internal static List<NamelessDecoy> Decoys => Find.CurrentMap.listerThings.AllThings.OfType<NamelessDecoy>().ToList();

        [Fact]
        public void AKillNearADraftedHolderLeavesADecoyThatEnemiesAttackThenItBurstsInTerror()
        {
            // V starts with a Cut of 90, so C's attack kills it next to C; E is near enough to
            // react, and F, far away at (35, 35), is ordered to wait.
            string log = TestHost.Play("pawn C player 5 5 melee=20 weapon=MeleeWeapon_Knife", "ability C VPE_Nameless_PassiveReplicationGiver",
                "draft C", "pawn V enemy 6 5", "hediff V Cut 90", "pawn E enemy 20 5", "pawn F enemy 35 35", "order F wait", "tick 60",
                "order C attack V", "tick 100", "draw");
            // The smoke at the centre of V's cell shows that the decoy appears where the victim
            // died.
            Assert.Contains("Fleck Smoke at (6.5, 0, 5.5) size 1.5", log);
            // F leaves its wait and E attacks the decoy, so enemies both near and far are drawn to
            // the decoy.
            Assert.Contains("F ends Wait_Combat", log);
            Assert.Contains("E starts AttackMelee on decoy", log);
            // The decoy is drawn with C's texture, tinted a translucent red.
            Assert.Contains("Draw plane10 at (6.5, 0, 5.5) with Things/Pawn/C RGBA(0.55, 0.1, 0.1, 0.6)", log);
            Assert.Same(Faction.OfPlayer, Decoys.Single().Faction);
            // Over 600 more ticks the decoy takes hits, bursts, puts E into terror, and leaves the
            // map.
            log = TestHost.Type("tick 600");
            Assert.Contains("decoy takes", log);
            Assert.Contains("E enters mental state Terror (Nameless Explosion)", log);
            Assert.Empty(Decoys);
        }

        [Fact]
        public void AHolderWithFourDecoysPassesTheNextToAnotherColonist()
        {
            TestHost.Play("pawn C player 5 5", "pawn D player 5 7", "hediff C VPE_Nameless_PassiveReplication", "hediff D VPE_Nameless_PassiveReplication",
                "draft C", "draft D");
            // Five hostile deaths near two drafted holders: C takes four decoys and the fifth goes
            // to D.
            for (int i = 0; i < 5; i++)
            {
                TestHost.Type("pawn V" + i + " enemy " + (8 + i) + " 5");
                Program.Pawns["V" + i].Kill(null);
            }
            Assert.Equal(4, Decoys.Count(d => d.pawn == Program.Pawns["C"]));
            Assert.Single(Decoys, d => d.pawn == Program.Pawns["D"]);
        }

        [Fact]
        public void UndraftedOrDistantHoldersAndNonHostileDeathsGiveNoDecoy()
        {
            // C is undrafted next to V, and D is drafted but far from V, so V's death gives no
            // decoy; N is close to D but neutral, so its death gives none either.
            TestHost.Play("pawn C player 5 5", "pawn D player 5 17", "hediff C VPE_Nameless_PassiveReplication", "hediff D VPE_Nameless_PassiveReplication",
                "draft D", "pawn V enemy 6 5", "pawn N neutral 5 16");
            Program.Pawns["V"].Kill(null);
            Assert.Empty(Decoys);
            Program.Pawns["N"].Kill(null);
            Assert.Empty(Decoys);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheDecoyBurstsOnceByTimerOrByKill(bool byKill)
        {
            TestHost.Play("pawn C player 5 5", "hediff C VPE_Nameless_PassiveReplication", "draft C", "pawn V enemy 6 5");
            Program.Pawns["V"].Kill(null);
            NamelessDecoy decoy = Decoys.Single();
            int from = TestHost.Printed.Length;
            if (byKill)
                decoy.Kill(null);
            else
                TestHost.Type("tick 600");
            // A second Kill after the burst, by either path, must not burst again: exactly one
            // pulse sound is expected.
            decoy.Kill(null);
            Assert.Single(Regex.Matches(TestHost.Printed.Substring(from), "Sound Psycast_PsychicPulse"));
            Assert.Empty(Decoys);
        }

        [Fact]
        public void TheRangeUpgradeWidensTheBurst()
        {
            // The decoy appears at (6, 5), so E is 6 cells away and F is 9 cells away.
            TestHost.Play("pawn C player 5 5", "hediff C VPE_Nameless_PassiveReplication", "draft C", "pawn V enemy 6 5",
                "pawn E enemy 12 5", "pawn F enemy 15 5");
            Program.Pawns["V"].Kill(null);
            int from = TestHost.Printed.Length;
            Decoys.Single().Kill(null);
            // Without the upgrade, a burst at 6 cells does not reach E.
            Assert.DoesNotContain("E enters", TestHost.Printed.Substring(from));
            // W dies in the same cell as V, so the second decoy bursts from the same point.
            TestHost.Type("pawn W enemy 6 5", "hediff C VPE_Nameless_PassiveRangeUpgrade");
            Program.Pawns["W"].Kill(null);
            from = TestHost.Printed.Length;
            Decoys.Single().Kill(null);
            // With the upgrade, the burst reaches E at 6 cells but not F at 9 cells.
            Assert.Contains("E enters mental state Terror (Nameless Explosion)", TestHost.Printed.Substring(from));
            Assert.DoesNotContain("F enters", TestHost.Printed.Substring(from));
        }

        [Fact]
        public void TheMapLeavesTheDecoySetOnlyWithItsLastDecoy()
        {
            TestHost.Play("pawn C player 5 5", "hediff C VPE_Nameless_PassiveReplication", "draft C", "pawn V enemy 6 5", "pawn W enemy 7 5");
            Program.Pawns["V"].Kill(null);
            Program.Pawns["W"].Kill(null);
            // Two decoys exist, and destroying one of them keeps the map in the set.
            Decoys[0].Destroy();
            Assert.Contains(Find.CurrentMap, NamelessDecoy.mapsWithDecoys);
            // Destroying the last decoy removes the map from the set.
            Decoys[0].Destroy();
            Assert.DoesNotContain(Find.CurrentMap, NamelessDecoy.mapsWithDecoys);
        }
    }
}
