/*
 * Stand-in for the game's save system (Scribe), which cannot be had here. It writes an IExposable
 * tree as XML and reads it back: first in LoadingVars, then once more over the loaded objects in
 * PostLoadInit, so they can repair what the file lacked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement node;

        public static void SaveToFile(string path, string rootName, Action expose)
        {
            node = new XElement(rootName);
            mode = LoadSaveMode.Saving;
            try { expose(); new XDocument(node).Save(path); }
            finally { mode = LoadSaveMode.Inactive; node = null; }
        }

        public static void LoadFromFile(string path, Action expose)
        {
            node = XDocument.Load(path).Root;
            try
            {
                mode = LoadSaveMode.LoadingVars;
                expose();
                // The game runs a ResolvingCrossRefs pass between LoadingVars and PostLoadInit;
                // this stub has no such mode and goes straight to PostLoadInit.
                mode = LoadSaveMode.PostLoadInit;
                expose();
            }
            finally { mode = LoadSaveMode.Inactive; node = null; }
        }

        internal static void Within(XElement el, Action action)
        {
            XElement parent = node;
            node = el;
            try { action(); }
            finally { node = parent; }
        }

        internal static void WriteDeep(IExposable obj, XElement el, Type declared)
        {
            if (obj.GetType() != declared) el.SetAttributeValue("Class", obj.GetType().FullName);
            Within(el, obj.ExposeData);
        }

        internal static object ReadDeep(XElement el, Type declared)
        {
            string cls = el.Attribute("Class")?.Value;
            IExposable obj = (IExposable)Activator.CreateInstance(cls != null ? DefLoader.FindType(cls) : declared);
            Within(el, obj.ExposeData);
            return obj;
        }
    }

    /// <summary>Text forms of plain values, shared by saves and def XML; vectors are "(x, y, z)".</summary>
    internal static class ScribeText
    {
        public static string Write(object v) => v switch
        {
            float f => f.ToString("0.#####", CultureInfo.InvariantCulture),
            bool b => b ? "True" : "False",
            Vector2 v2 => "(" + Write(v2.x) + ", " + Write(v2.y) + ")",
            Vector3 v3 => "(" + Write(v3.x) + ", " + Write(v3.y) + ", " + Write(v3.z) + ")",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture)
        };

        public static object Parse(Type type, string s)
        {
            if (type == typeof(string)) return s;
            if (type == typeof(Type)) return DefLoader.FindType(s);
            if (type.IsEnum) return Enum.Parse(type, s, true);
            if (type == typeof(Rot4)) return Rot4.FromString(s);
            if (type == typeof(Vector2) || type == typeof(Vector3))
            {
                float[] p = s.Trim('(', ')', ' ').Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return type == typeof(Vector2) ? new Vector2(p[0], p[1]) : new Vector3(p[0], p[1], p[2]);
            }
            return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        /// <summary>A value equal to its default is not written, and a missing one loads as the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null && (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue)))
                    Scribe.node.Add(new XElement(label, ScribeText.Write(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.node.Element(label);
                value = el == null ? defaultValue : (T)ScribeText.Parse(typeof(T), el.Value);
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
                Scribe.node.Add(new XElement(label, value.defName));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.node.Element(label);
                value = el == null ? null : DefDatabase<T>.GetNamed(el.Value);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving && target != null)
            {
                XElement el = new XElement(label);
                Scribe.node.Add(el);
                Scribe.WriteDeep(target, el, typeof(T));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.node.Element(label);
                target = el == null ? default : (T)Scribe.ReadDeep(el, typeof(T));
            }
            else if (Scribe.mode == LoadSaveMode.PostLoadInit)
                target?.ExposeData();
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>Each item is an li element; a missing list loads as null.</summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            // The lookMode argument is ignored: items are deep whenever T implements IExposable,
            // while the game follows the given mode and only infers one for Undefined.
            bool deep = typeof(IExposable).IsAssignableFrom(typeof(T));
            if (Scribe.mode == LoadSaveMode.Saving && list != null)
            {
                XElement el = new XElement(label);
                Scribe.node.Add(el);
                foreach (T item in list)
                {
                    XElement li = new XElement("li");
                    el.Add(li);
                    if (deep) Scribe.WriteDeep((IExposable)item, li, typeof(T));
                    else li.Value = ScribeText.Write(item);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.node.Element(label);
                list = el?.Elements("li").Select(li => deep ? (T)Scribe.ReadDeep(li, typeof(T)) : (T)ScribeText.Parse(typeof(T), li.Value)).ToList();
            }
            else if (Scribe.mode == LoadSaveMode.PostLoadInit && deep && list != null)
                foreach (T item in list) ((IExposable)item)?.ExposeData();
        }
    }
}
