/*
 * Stand-in for the game host's saving: Scribe_Values and Scribe_References over plain XML, and the
 * save and load of a whole map, which rebuilds its things, calls ExposeData and then SpawnSetup
 * with respawningAfterLoad, and resolves references by load id once every thing is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using RimWorld;

namespace Verse
{
    /// <summary>
    /// This stub has no PostLoadInit stage, unlike the game's LoadSaveMode, which has one after
    /// ResolvingCrossRefs, so ExposeData code that waits for that stage never runs here.
    /// </summary>
    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XmlElement cur;
        private static readonly Dictionary<string, ILoadReferenceable> loaded = new Dictionary<string, ILoadReferenceable>();

        internal static void Write(string label, string text)
        {
            XmlElement el = cur.OwnerDocument.CreateElement(label);
            el.InnerText = text ?? "";
            if (text == null)
                el.SetAttribute("null", "true");
            cur.AppendChild(el);
        }

        internal static XmlElement Read(string label) => cur[label];

        internal static ILoadReferenceable Resolve(string id) => id != null && loaded.TryGetValue(id, out ILoadReferenceable r) ? r : null;

        internal static void Enter(XmlElement node, Action body)
        {
            XmlElement saved = cur;
            cur = node;
            body();
            cur = saved;
        }

        public static void LookList<T>(List<T> list, string label, Func<T, string> defOf, Func<string, T> make) where T : IExposable
        {
            if (mode == LoadSaveMode.Saving)
            {
                XmlElement el = cur.OwnerDocument.CreateElement(label);
                cur.AppendChild(el);
                foreach (T item in list)
                {
                    XmlElement li = cur.OwnerDocument.CreateElement("li");
                    li.SetAttribute("def", defOf(item));
                    el.AppendChild(li);
                    Enter(li, item.ExposeData);
                }
            }
            else if (mode != LoadSaveMode.Inactive)
            {
                List<XmlElement> nodes = Read(label)?.ChildNodes.OfType<XmlElement>().ToList() ?? new List<XmlElement>();
                if (mode == LoadSaveMode.LoadingVars)
                {
                    list.Clear();
                    list.AddRange(nodes.Select(n => make(n.GetAttribute("def"))));
                }
                for (int i = 0; i < nodes.Count && i < list.Count; i++)
                    Enter(nodes[i], list[i].ExposeData);
            }
        }

        public static void SaveMap(Map map, string file)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("map");
            root.SetAttribute("size", map.Size.ToString());
            root.SetAttribute("ticks", Find.TicksGame.ToString());
            doc.AppendChild(root);
            mode = LoadSaveMode.Saving;
            foreach (Thing thing in map.things)
            {
                XmlElement el = doc.CreateElement("thing");
                el.SetAttribute("def", thing.def.defName);
                root.AppendChild(el);
                Enter(el, thing.ExposeData);
            }
            XmlElement cells = doc.CreateElement("cells");
            cells.InnerText = string.Join(";", map.walls.Select(c => c.x + "," + c.z + ",wall").Concat(map.terrainCost.Select(kv => kv.Key.x + "," + kv.Key.z + "," + kv.Value.ToString(CultureInfo.InvariantCulture))));
            root.AppendChild(cells);
            mode = LoadSaveMode.Inactive;
            doc.Save(file);
        }

        public static Map LoadMap(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            Map map = Find.NewMap(int.Parse(doc.DocumentElement.GetAttribute("size")));
            Find.TicksGame = int.Parse(doc.DocumentElement.GetAttribute("ticks"));
            foreach (string[] cell in doc.DocumentElement["cells"].InnerText.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split(',')))
            {
                IntVec3 c = new IntVec3(int.Parse(cell[0]), 0, int.Parse(cell[1]));
                if (cell[2] == "wall")
                    map.walls.Add(c);
                else
                    map.terrainCost[c] = float.Parse(cell[2], CultureInfo.InvariantCulture);
            }
            List<(XmlElement, Thing)> things = new List<(XmlElement, Thing)>();
            loaded.Clear();
            mode = LoadSaveMode.LoadingVars;
            foreach (XmlElement el in doc.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "thing"))
            {
                Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(el.GetAttribute("def")));
                Enter(el, thing.ExposeData);
                Thing.SeeId(thing.thingIDNumber);
                loaded[thing.GetUniqueLoadID()] = thing;
                things.Add((el, thing));
            }
            mode = LoadSaveMode.ResolvingCrossRefs;
            foreach ((XmlElement el, Thing thing) in things)
                Enter(el, thing.ExposeData);
            mode = LoadSaveMode.Inactive;
            foreach ((XmlElement _, Thing thing) in things)
                thing.SpawnSetup(map, true);
            return map;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // defaultValue and forceSave are ignored here and every value is written, while
                // the game skips a value equal to its default unless forceSave is set; an IntVec3
                // is written as x,z and read back with y set to 0, unlike the game, which keeps
                // all three coordinates as (x, y, z).
                Scribe.Write(label, value is IntVec3 c ? c.x + "," + c.z : (value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement el = Scribe.Read(label);
                if (el == null || el.HasAttribute("null"))
                    value = el == null ? defaultValue : default;
                else if (typeof(T) == typeof(IntVec3))
                    value = (T)(object)new IntVec3(int.Parse(el.InnerText.Split(',')[0]), 0, int.Parse(el.InnerText.Split(',')[1]));
                else
                    value = (T)Convert.ChangeType(el.InnerText, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.Write(label, refee?.GetUniqueLoadID());
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = (T)Scribe.Resolve(Scribe.Read(label)?.InnerText);
        }
    }
}
