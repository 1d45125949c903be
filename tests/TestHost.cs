/*
 * Loads the real mod folder once through the stand-in host's loader and keeps everything the host
 * prints, so tests can read the log, messages, sounds and flecks.
 */
using System;
using System.IO;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VPE_Nexus.Tests
{
    public static class TestHost
    {
        public static readonly StringWriter Output = new StringWriter();

        public static string Printed => Output.ToString();

        /// <summary>What the load printed, before any test played.</summary>
        public static string Loaded { get; private set; }

        public static void Start()
        {
            if (ModLoader.ModRoot == null)
            {
                Console.SetOut(Output);
                string root = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "About", "About.xml")))
                    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                ModLoader.Load(root);
                Loaded = Printed;
            }
        }

        /// <summary>Starts a new map in the example program with the random numbers seeded anew, types the lines into it and returns what they printed.</summary>
        public static string Play(params string[] lines)
        {
            Start();
            Rand.random = new Random(1);
            Example.Program.Start();
            return Type(lines);
        }

        /// <summary>The named pawn's first hediff of the def, or null.</summary>
        public static Hediff Hediff(string pawn, string def)
        {
            return Example.Program.Pawns[pawn].health.hediffSet.GetFirstHediffOfDef(HediffDef.Named(def));
        }

        /// <summary>Types the lines into the example program's current map and returns what they printed.</summary>
        public static string Type(params string[] lines)
        {
            int from = Output.GetStringBuilder().Length;
            foreach (string line in lines)
                Example.Program.Run(line);
            return Printed.Substring(from);
        }
    }
}
