/*
 * The example host program: loads the mod folder through the stand-in host, then plays the
 * player's part on a small map from typed commands, one a line, printing what happens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using VEF.Abilities;
using Verse;
using Verse.AI;

namespace VPE_Nexus.Example
{
    /// <summary>
    /// Start loads the mod and makes the map that Execute later reads through Find.CurrentMap.
    /// After that, Run splits each typed line into words and Execute picks the command by its first
    /// word. Every command that names a pawn finds it in Pawns through Named.
    /// </summary>
    public static class Program
    {
        /// <summary>The pawns spawned by name, kept after they die or leave the map.</summary>
        public static readonly Dictionary<string, Pawn> Pawns = new Dictionary<string, Pawn>();

        public static void Main()
        {
            Start();
            string line;
            // The loop ends at the end of input, where ReadLine returns null, or at a line that
            // trims to "quit". A blank line still goes to Run, which ignores it.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // When commands are piped in from a file, each one is echoed with a "> " prefix,
                // so the printed transcript shows every command just above its output.
                if (Console.IsInputRedirected)
                    Console.WriteLine("> " + line);
                Run(line);
            }
        }

        /// <summary>Loads the mod folder (the first one up from here holding About/About.xml) and makes a new map.</summary>
        public static void Start()
        {
            string root = AppContext.BaseDirectory;
            // This walks up from the executable's folder one parent at a time. TrimEnd drops the
            // trailing separator that BaseDirectory carries, so GetDirectoryName gives the parent
            // rather than the same folder: "/mod/bin/" becomes "/mod/bin", whose directory is
            // "/mod".
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            ModLoader.Load(root);
            // The name table is cleared so that pawns from an earlier map can't still be reached
            // by name after Start runs again.
            Pawns.Clear();
            Find.NewMap(40);
        }

        /// <summary>Runs one typed command; a wrong one prints a short error.</summary>
        public static void Run(string line)
        {
            // RemoveEmptyEntries keeps runs of spaces from making empty arguments, so "  tick   5
            // " gives ["tick", "5"]. Only the space character separates words.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
                return;
            try
            {
                // Execute indexes arguments without checking their count. A missing argument
                // therefore surfaces as an IndexOutOfRangeException. The filter below catches it,
                // along with unparsable numbers, unknown pawn or def names (ArgumentException) and
                // save or load file errors. Any other exception type escapes Run.
                Execute(a);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException || e is KeyNotFoundException || e is IOException || e is System.Xml.XmlException)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Arguments are read by fixed position, and any extra words after the ones a command uses
        /// are ignored.
        /// </summary>
        private static void Execute(string[] a)
        {
            Map map = Find.CurrentMap;
            switch (a[0])
            {
                case "pawn":
                    SpawnPawn(a);
                    break;
                case "hediff":
                    // Usage is "hediff NAME DEF [SEVERITY]". The hediff starts at its def's
                    // initial severity, and the optional fourth word overrides that before it is
                    // added.
                    Hediff hediff = HediffMaker.MakeHediff(Def<HediffDef>(a[2]), Named(a[1]));
                    if (a.Length > 3)
                        hediff.Severity = Number(a[3]);
                    Named(a[1]).health.AddHediff(hediff);
                    // AddHediff prints its own "gains" line only for hediffs that are not
                    // injuries, so injuries are announced here instead.
                    if (hediff is Hediff_Injury)
                        Console.WriteLine(a[1] + " gains " + hediff.Label);
                    break;
                case "tick":
                    // A count of zero or less runs no ticks but still prints the current tick.
                    for (int i = int.Parse(a[1]); i > 0; i--)
                        Find.DoTick();
                    Console.WriteLine("Tick " + Find.TicksGame);
                    break;
                case "draw":
                    map.DrawFrame();
                    break;
                case "show":
                    Show(Named(a[1]));
                    break;
                case "stat":
                    // The value is printed in invariant culture with up to three decimals, so 1.25
                    // prints as "1.25" and 2 as "2".
                    Console.WriteLine(a[1] + " " + a[2] + " = " + Named(a[1]).GetStatValue(Def<StatDef>(a[2])).ToString("0.###", CultureInfo.InvariantCulture));
                    break;
                case "terrain":
                    // Usage is "terrain X1 Z1 X2 Z2 COST", which sets every cell of the inclusive
                    // rectangle. For example, "terrain 0 0 1 2 3" sets six cells to cost 3. If X1
                    // > X2 or Z1 > Z2, nothing changes.
                    for (int x = int.Parse(a[1]); x <= int.Parse(a[3]); x++)
                        for (int z = int.Parse(a[2]); z <= int.Parse(a[4]); z++)
                            map.terrainCost[new IntVec3(x, 0, z)] = Number(a[5]);
                    break;
                case "wall":
                    map.walls.Add(Cell(a, 1));
                    Console.WriteLine("Wall at " + Cell(a, 1));
                    break;
                case "save":
                    Scribe.SaveMap(map, a[1]);
                    Console.WriteLine("Saved to " + a[1]);
                    break;
                case "load":
                    Map loaded = Scribe.LoadMap(a[1]);
                    // The name table is rebuilt from the loaded map's spawned pawns, keyed by
                    // Label. If two pawns share a label, only the last one stays reachable.
                    Pawns.Clear();
                    foreach (Pawn spawned in loaded.mapPawns.AllPawnsSpawned)
                        Pawns[spawned.Label] = spawned;
                    Console.WriteLine("Loaded " + a[1]);
                    break;
                case "ability":
                    Named(a[1]).Abilities.GiveAbility(Def<AbilityDef>(a[2]));
                    Console.WriteLine(a[1] + " learns " + a[2]);
                    break;
                case "gizmos":
                    // Only abilities whose ShowGizmoOnPawn is true are listed, and a disabled one
                    // shows the reason that IsEnabledForPawn gave.
                    foreach (Ability ability in Named(a[1]).Abilities.learnedAbilities.Where(x => x.ShowGizmoOnPawn()))
                        Console.WriteLine("Gizmo " + ability.def.defName + (ability.IsEnabledForPawn(out string reason) ? "" : " (disabled: " + reason + ")"));
                    break;
                case "cast":
                    Cast(a);
                    break;
                case "draft":
                    Named(a[1]).Drafted = true;
                    Console.WriteLine(a[1] + " is drafted");
                    break;
                case "order":
                    Pawn pawn = Named(a[1]);
                    // Usage is "order NAME goto X Z", "wait", "meditate" or "attack TARGET". Wait
                    // and meditate use the pawn's current cell, and an unknown order kind throws
                    // an error that Run reports.
                    Job job = a[2] switch
                    {
                        "goto" => new Job(JobDefOf.Goto, Cell(a, 3)),
                        "wait" => new Job(JobDefOf.Wait_Combat, pawn.Position),
                        "meditate" => new Job(JobDefOf.Meditate, pawn.Position),
                        "attack" => new Job(JobDefOf.AttackMelee, Named(a[3])),
                        _ => throw new ArgumentException("unknown order " + a[2]),
                    };
                    // A refused job is reported as a line of output, not thrown.
                    if (!pawn.jobs.TryTakeOrderedJob(job))
                        Console.WriteLine(a[1] + " refuses the order");
                    break;
                default:
                    throw new ArgumentException("unknown command " + a[0]);
            }
        }

        /// <summary>pawn NAME FACTION X Z [race=DEF] [weapon=DEF] [melee=LEVEL] [STAT=VALUE]...</summary>
        private static void SpawnPawn(string[] a)
        {
            // The faction and cell are both checked before anything is made, so a bad command
            // leaves no half-built pawn behind.
            Faction faction = Faction.Named(a[2]) ?? throw new ArgumentException("unknown faction " + a[2]);
            IntVec3 cell = Cell(a, 3);
            if (!cell.InBounds(Find.CurrentMap))
                throw new ArgumentException("cell " + cell + " is off the map");
            // Each word after Z is split on '=' into a key and a value, so "race=X melee=8" gives
            // {race: X, melee: 8}. A word without '=' fails on o[1], and a repeated key makes
            // ToDictionary throw. Run catches both.
            Dictionary<string, string> options = a.Skip(5).Select(o => o.Split('=')).ToDictionary(o => o[0], o => o[1]);
            // The race defaults to Human when no race option is given.
            Pawn pawn = (Pawn)ThingMaker.MakeThing(Def<ThingDef>(options.GetValueOrDefault("race", "Human")));
            pawn.customLabel = a[1];
            pawn.SetFactionDirect(faction);
            // Any key other than race, weapon or melee is taken as a stat def name. Its value goes
            // into statValues, which StatWorker reads before the def's statBases.
            foreach (KeyValuePair<string, string> option in options)
            {
                if (option.Key == "weapon")
                    pawn.equipment.Primary = (ThingWithComps)ThingMaker.MakeThing(Def<ThingDef>(option.Value));
                else if (option.Key == "melee")
                    pawn.skills.GetSkill(SkillDefOf.Melee).Level = int.Parse(option.Value);
                else if (option.Key != "race")
                    pawn.statValues[Def<StatDef>(option.Key)] = Number(option.Value);
            }
            GenSpawn.Spawn(pawn, cell, Find.CurrentMap);
            // The pawn is stored under its typed name, replacing any earlier pawn that had the
            // same name.
            Pawns[a[1]] = pawn;
            Console.WriteLine("Spawned " + a[1] + " (" + a[2] + ") at " + cell);
        }

        /// <summary>cast NAME DEF [TARGET | X Z]: clicks the ability's gizmo, then aims and clicks where it needs a target.</summary>
        private static void Cast(string[] a)
        {
            Pawn caster = Named(a[1]);
            // The ability is matched by defName among learned abilities that show a gizmo. If it
            // was learned twice, the first match wins.
            Ability ability = caster.Abilities.learnedAbilities.FirstOrDefault(x => x.def.defName == a[2] && x.ShowGizmoOnPawn())
                ?? throw new ArgumentException(a[1] + " has no gizmo " + a[2]);
            if (!ability.IsEnabledForPawn(out string reason))
            {
                Console.WriteLine("Disabled: " + reason);
                return;
            }
            // DoAction either orders the cast at once or sets Find.Targeter.targetingSource. If
            // targetingSource is still null afterwards, there is nothing to aim.
            ability.DoAction();
            if (Find.Targeter.targetingSource == null)
                return;
            if (a.Length < 4)
            {
                // The pending targeting is cleared before throwing, so it can't linger into the
                // next command.
                Find.Targeter.targetingSource = null;
                throw new ArgumentException(a[2] + " needs a target");
            }
            // Five or more words mean X Z, so "cast A D 5 7" aims at cell (5, 0, 7). Exactly four
            // words mean a pawn name, so "cast A D B" aims at pawn B.
            LocalTargetInfo target = a.Length > 4 ? Cell(a, 3) : Named(a[3]);
            // The mouse cell is set before TargeterOnGUI, so anything that reads UI.MouseCell
            // during targeting sees where the click lands.
            UI.mouseCell = target.Cell;
            Find.Targeter.TargeterOnGUI();
            // ClickAt clears the targeting and orders the cast job only if ValidateTarget passes.
            // A target out of range prints a message and gets no job.
            Find.Targeter.ClickAt(target);
        }

        private static void Show(Pawn pawn)
        {
            // Dead is checked before downed. Health is 100 minus the sum of injury severities, to
            // one decimal: injuries of 12.5 and 20 show "health 67.5". A pawn counts as downed
            // once that sum reaches 80.
            string state = pawn.Dead ? "dead" : pawn.Downed ? "downed" : "health " + (Pawn_HealthTracker.MaxHealth - pawn.health.InjurySum).ToString("0.#", CultureInfo.InvariantCulture);
            // A pawn with no faction prints an empty faction name, since concatenating null adds
            // nothing.
            Console.WriteLine(pawn.Label + " at " + pawn.Position + ", " + pawn.Faction?.name + ", " + state
                + ", job " + (pawn.CurJobDef?.defName ?? "none")
                + ", mental state " + (pawn.mindState.mentalStateHandler.CurStateDef?.defName ?? "none"));
            foreach (Hediff hediff in pawn.health.hediffSet.hediffs)
                Console.WriteLine("  " + hediff.Label + " (severity " + hediff.Severity.ToString("0.##", CultureInfo.InvariantCulture) + ")");
        }

        /// <summary>
        /// The lookup is case-sensitive, using the dictionary's default comparer.
        /// </summary>
        private static Pawn Named(string name) => Pawns.TryGetValue(name, out Pawn pawn) ? pawn : throw new ArgumentException("no pawn named " + name);

        /// <summary>
        /// GetNamedSilentFail avoids a logged error. An unknown name becomes an ArgumentException,
        /// which Run reports.
        /// </summary>
        private static T Def<T>(string name) where T : Def, new() => DefDatabase<T>.GetNamedSilentFail(name) ?? throw new ArgumentException("no " + typeof(T).Name + " " + name);

        /// <summary>
        /// a[i] is read as X and a[i + 1] as Z, with Y always 0.
        /// </summary>
        private static IntVec3 Cell(string[] a, int i) => new IntVec3(int.Parse(a[i]), 0, int.Parse(a[i + 1]));

        /// <summary>
        /// Invariant culture makes "0.5" parse the same whatever the system locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
