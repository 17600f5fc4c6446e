/*
 * Stand-in for the game's def and startup machinery (Verse, RimWorld), which cannot be had here:
 * defs and their database, a small Def XML loader, [DefOf] binding, Keyed strings for Translate,
 * [StaticConstructorOnStartup], random numbers and the save-data folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class UnsavedAttribute : Attribute
    {
        /// <summary>
        /// allowLoading is dropped here, where the game's attribute keeps it.
        /// </summary>
        public UnsavedAttribute(bool allowLoading = false) { }
    }

    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;

        public virtual void ResolveReferences() { }

        public override string ToString() => defName;
    }

    public class HediffDef : Def { public Type hediffClass = typeof(Hediff); }
    public class ThingDef : Def { public PawnRenderNodeProperties renderTree; }
    public class PawnKindDef : Def { }
    public class JobDef : Def { }
    /// <summary>
    /// Makes a new Shader on each access, named only by its path, where the game loads the actual
    /// shader.
    /// </summary>
    public class ShaderTypeDef : Def { public string shaderPath; public Shader Shader => new Shader { name = shaderPath }; }
    public class BodyPartDef : Def { }
    public class PawnRenderNodeTagDef : Def { }
    public class WeatherDef : Def { public float rainRate; public float snowRate; }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            if (byName.ContainsKey(def.defName)) { Log.Error("Duplicate " + typeof(T).Name + " " + def.defName); return; }
            defs.Add(def);
            byName[def.defName] = def;
        }

        public static T GetNamedSilentFail(string defName) => defName != null && byName.TryGetValue(defName, out T def) ? def : null;

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            return def;
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        /// <summary>The Keyed string of the key; an unknown key comes back as itself.</summary>
        public static string Translate(this string key) => keyed.TryGetValue(key, out string text) ? text : key;
    }

    public static class GenFilePaths
    {
        /// <summary>
        /// Settable and under the temp folder, unlike the game's fixed folder in the user's data.
        /// </summary>
        public static string SaveDataFolderPath { get; set; } = Path.Combine(Path.GetTempPath(), "MO_PawnPose_SaveData");
    }

    public static class Rand
    {
        /// <summary>
        /// An unseeded System.Random with no way to push a seed, unlike the game's Rand.
        /// </summary>
        private static readonly System.Random random = new System.Random();
        public static float Value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + Value * (max - min);
    }

    /// <summary>Reads defs from XML: element name to field, li lists, nested objects, defs by defName.</summary>
    public static class DefLoader
    {
        private static readonly List<Action> crossRefs = new List<Action>();

        /// <summary>Loads every XML file under the folders, then resolves references and calls ResolveReferences.</summary>
        public static List<Def> LoadFolders(IEnumerable<string> dirs)
        {
            List<Def> loaded = new List<Def>();
            foreach (string dir in dirs.Where(Directory.Exists))
                foreach (string file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
                    foreach (XElement el in XDocument.Load(file).Root.Elements())
                    {
                        Type type = FindType(el.Name.LocalName);
                        if (type == null || !typeof(Def).IsAssignableFrom(type)) { Log.Error("No def class " + el.Name.LocalName + " in " + file); continue; }
                        Def def = (Def)Populate(Activator.CreateInstance(type), el);
                        typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                        loaded.Add(def);
                    }
            foreach (Action resolve in crossRefs) resolve();
            crossRefs.Clear();
            foreach (Def def in loaded) def.ResolveReferences();
            return loaded;
        }

        internal static Type FindType(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(name) ?? a.GetTypes().FirstOrDefault(t => t.Name == name))
            .FirstOrDefault(t => t != null);

        internal static Def GetDef(Type type, string defName) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });

        /// <summary>
        /// Only child elements are read. Attributes such as Name, ParentName and Abstract are
        /// ignored, so defs cannot inherit from one another as they can in the game; the only
        /// attribute used is Class.
        /// </summary>
        private static object Populate(object obj, XElement el)
        {
            foreach (XElement child in el.Elements())
            {
                FieldInfo field = obj.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
                if (field == null) Log.Error("XML error: " + child.Name.LocalName + " is no field of " + obj.GetType().Name);
                else Read(field.FieldType, child, v => field.SetValue(obj, v));
            }
            return obj;
        }

        private static void Read(Type type, XElement el, Action<object> set)
        {
            if (typeof(Def).IsAssignableFrom(type))
            {
                string name = el.Value.Trim();
                crossRefs.Add(() =>
                {
                    Def def = GetDef(type, name);
                    if (def == null) Log.Error("Could not resolve reference to " + type.Name + " named " + name);
                    set(def);
                });
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type item = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XElement li in el.Elements("li"))
                {
                    int index = list.Add(item.IsValueType ? Activator.CreateInstance(item) : null);
                    Read(item, li, v => list[index] = v);
                }
                set(list);
            }
            else if (type == typeof(string) || type.IsValueType || type == typeof(Type))
                set(ScribeText.Parse(type, el.Value.Trim()));
            else
            {
                string cls = el.Attribute("Class")?.Value;
                set(Populate(Activator.CreateInstance(cls != null ? FindType(cls) : type), el));
            }
        }
    }

    public static class DefOfHelper
    {
        private static bool bound;

        /// <summary>Sets each static field of the [DefOf] classes to the def of the same name.</summary>
        public static void RebindAllDefOfs(IEnumerable<Assembly> assemblies)
        {
            bound = true;
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(RimWorld.DefOf), false)))
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    Def def = GetDefFor(field);
                    if (def == null) Log.Error("Failed to bind " + type.Name + "." + field.Name);
                    else field.SetValue(null, def);
                }
        }

        private static Def GetDefFor(FieldInfo field) => DefLoader.GetDef(field.FieldType, field.Name);

        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bound) Log.Warning("Tried to use the uninitialized DefOf class " + defOf.Name);
        }
    }

    /// <summary>The game's part of starting a mod: Keyed strings, defs, DefOfs, then static constructors.</summary>
    public static class GameStartup
    {
        public static string ModDir { get; private set; }

        public static void Start(string modDir, IEnumerable<string> defDirs, params Assembly[] modAssemblies)
        {
            ModDir = modDir;
            string keyedDir = Path.Combine(modDir, "Languages", "English", "Keyed");
            if (Directory.Exists(keyedDir))
                foreach (string file in Directory.GetFiles(keyedDir, "*.xml"))
                    foreach (XElement el in XDocument.Load(file).Root.Elements())
                        Translator.keyed[el.Name.LocalName] = el.Value;
            DefLoader.LoadFolders(defDirs);
            DefOfHelper.RebindAllDefOfs(modAssemblies);
            foreach (Type type in modAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }
}
