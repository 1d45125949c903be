/*
 * Stand-in for the game host's start: loads a mod folder (About.xml, the host's core defs, the
 * mod's Defs/*.xml and its assembly from Assemblies/), binds every [DefOf] class and runs every
 * [StaticConstructorOnStartup] class, as the game does when it starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;

namespace Verse
{
    public static class ModLoader
    {
        public static string ModRoot;
        private static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };

        public static void Load(string modRoot)
        {
            if (ModRoot != null)
                return;
            ModRoot = Path.GetFullPath(modRoot);
            XmlDocument about = new XmlDocument();
            about.Load(Path.Combine(ModRoot, "About", "About.xml"));
            Log.Message("Loading mod " + about.SelectSingleNode("//name")?.InnerText + " (" + about.SelectSingleNode("//packageId")?.InnerText + ")");

            foreach (string dll in Directory.GetFiles(Path.Combine(ModRoot, "Assemblies"), "*.dll"))
            {
                string name = Path.GetFileNameWithoutExtension(dll);
                Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll);
                assemblies.Add(loaded);
            }

            List<XmlDocument> docs = new List<XmlDocument>();
            Assembly host = typeof(Def).Assembly;
            foreach (string res in host.GetManifestResourceNames().Where(r => r.StartsWith("Defs/")))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(host.GetManifestResourceStream(res));
                docs.Add(doc);
            }
            foreach (string file in Directory.GetFiles(Path.Combine(ModRoot, "Defs"), "*.xml", SearchOption.AllDirectories))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                docs.Add(doc);
            }

            List<(XmlElement, Def)> made = new List<(XmlElement, Def)>();
            // Each top-level element becomes a def with no handling of the ParentName, Name or
            // Abstract attributes, so XML inheritance is not applied and no patch operations run,
            // unlike the game, which merges parent nodes into their children before building defs.
            foreach (XmlElement node in docs.SelectMany(d => d.DocumentElement.ChildNodes.OfType<XmlElement>()))
            {
                Def def = (Def)Activator.CreateInstance(FindType(node.Name));
                def.defName = node["defName"].InnerText;
                typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
                made.Add((node, def));
            }
            foreach ((XmlElement node, Def def) in made)
                Fill(node, def.GetType(), def);
            Log.Message("Loaded " + made.Count + " defs");

            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.GetCustomAttribute<DefOf>() != null))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    object def = GetDef(field.FieldType, field.Name);
                    if (def == null)
                        Log.Error("DefOf " + type.Name + "." + field.Name + " has no def");
                    field.SetValue(null, def);
                }
            }

            foreach (Type type in assemblies.Skip(1).SelectMany(a => a.GetTypes()).Where(t => t.GetCustomAttribute<StaticConstructorOnStartup>() != null))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        public static Type FindType(string name)
        {
            Type found = assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == name || t.FullName == name);
            if (found == null)
                throw new InvalidOperationException("Unknown type " + name);
            return found;
        }

        private static object GetDef(Type defType, string name)
        {
            return typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { name });
        }

        private static object Fill(XmlNode node, Type type, object existing = null)
        {
            string text = node.InnerText.Trim();
            if (type == typeof(string))
                return text;
            if (type == typeof(Type))
                return FindType(text);
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type.IsPrimitive)
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (typeof(Def).IsAssignableFrom(type) && existing == null)
            {
                object def = GetDef(type, text);
                if (def == null)
                    Log.Error("Def " + text + " of type " + type.Name + " not found");
                return def;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>())
                    list.Add(Fill(li, type.GetGenericArguments()[0]));
                return list;
            }
            string cls = (node as XmlElement)?.GetAttribute("Class");
            Type actual = string.IsNullOrEmpty(cls) ? type : FindType(cls);
            object obj = existing ?? Activator.CreateInstance(actual);
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = actual.GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                    Log.Error("No field " + child.Name + " in " + actual.Name);
                else
                    field.SetValue(obj, Fill(child, field.FieldType));
            }
            return obj;
        }
    }
}
