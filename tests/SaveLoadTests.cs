/*
 * A game saved and loaded in the example program keeps the mod's state: a running flurry, a decoy
 * with its owner and countdown, kill stacks and the Double Strike count.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RimWorld;
using Verse;
using VPE_Nexus.Example;
using Xunit;

namespace VPE_Nexus.Tests
{
    public class SaveLoadTests
    {
        [Fact]
        public void ALoadedGameGoesOnWithItsFlurryDecoyAndStacks()
        {
            // The temporary file holds the save and is deleted at the end of the test.
            string file = Path.GetTempFileName();
            string before = TestHost.Play("pawn A player 5 5 weapon=MeleeWeapon_Knife", "pawn B enemy 12 5", "ability A VPE_Nexus_AlphaStrike",
                "pawn C player 20 20", "hediff C VPE_Nameless_PassiveReplication", "hediff C VPE_Nameless_KillStacks 7", "draft C",
                "pawn V enemy 21 20", "hediff C VPE_Nexus_DoubleStrikeBuff", "cast A VPE_Nexus_AlphaStrike B", "tick 25");
            Program.Pawns["V"].Kill(null);
            ((Hediff_DoubleStrike)TestHost.Hediff("C", "VPE_Nexus_DoubleStrikeBuff")).attackCount = 3;
            // The 500 ticks after the save run on a game that the load then replaces.
            before += TestHost.Type("save " + file, "tick 500");
            string after = TestHost.Type("load " + file, "tick 100", "show C");
            // Only hits logged before the save message count, and the loaded game must deal the
            // rest. If three hits landed before saving, four must follow the load, so the flurry
            // totals seven.
            int hits = Regex.Matches(before.Substring(0, before.IndexOf("Saved to")), "B takes 15 of 15 Cut damage from A").Count;
            Assert.Equal(7 - hits, Regex.Matches(after, "B takes 15 of 15 Cut damage from A").Count);
            Assert.Contains("A loses alpha striker", after);
            Assert.Contains("harvested souls (7 cargas)", after);
            Assert.Equal(3, ((Hediff_DoubleStrike)TestHost.Hediff("C", "VPE_Nexus_DoubleStrikeBuff")).attackCount);
            NamelessDecoy decoy = DecoyTests.Decoys.Single();
            Assert.Same(Program.Pawns["C"], decoy.pawn);
            Assert.Same(Faction.OfPlayer, decoy.Faction);
            // The loaded decoy is still spawned after 499 ticks and pulses at its own cell on the
            // next tick, so its countdown came through the save.
            TestHost.Type("tick 499");
            Assert.True(decoy.Spawned);
            Assert.Contains("Sound Psycast_PsychicPulse at (21, 20)", TestHost.Type("tick 1"));
            File.Delete(file);
        }
    }
}
