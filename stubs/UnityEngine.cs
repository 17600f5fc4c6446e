/*
 * Stand-in for the game engine (UnityEngine), which cannot be had here: the math types and an
 * immediate-mode GUI core that the mod calls. Controls answer the event the host feeds into
 * Event.current and are recorded into Frame.Log with their rect in screen coordinates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => Mathf.Abs(a.x - b.x) < 1e-5f && Mathf.Abs(a.y - b.y) < 1e-5f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static bool operator ==(Vector3 a, Vector3 b) => Mathf.Abs(a.x - b.x) < 1e-5f && Mathf.Abs(a.y - b.y) < 1e-5f && Mathf.Abs(a.z - b.z) < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float len = (float)Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            if (len < 1e-6f) return identity;
            float half = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(half) / len;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>Degrees in 0..360, for a rotation made as Z, then X, then Y.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                float ex = (float)Math.Asin(Math.Clamp(2f * (w * x - y * z), -1f, 1f));
                float ey = (float)Math.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                float ez = (float)Math.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                static float Deg(float r) { float d = r * Mathf.Rad2Deg % 360f; return d < 0f ? d + 360f : d; }
                return new Vector3(Deg(ex), Deg(ey), Deg(ez));
            }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public bool Overlaps(Rect o) => o.xMax > x && o.x < xMax && o.yMax > y && o.y < yMax;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0}, {2:0}, {3:0})", x, y, width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        /// <summary>
        /// For values near zero the floor here is 1e-6, where Unity uses Epsilon*8, so
        /// Approximately(0, 1e-7) is true here but false in Unity.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-6f);
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// The stopwatch starts when this class is first initialized, not when the program starts
        /// as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public class Texture { public string name; }
    public class Texture2D : Texture { public Texture2D(string name) { this.name = name; } }
    public class RenderTexture : Texture { }
    public class Shader { public string name; }
    public class Material { public string name; public Texture mainTexture; public Shader shader; public Color color = Color.white; }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }
    public enum EventType { MouseDown, KeyDown, ScrollWheel, Repaint, Used, Ignore }
    /// <summary>
    /// Only these keys exist, numbered 0..7, unlike Unity's KeyCode values (Space is 32 there).
    /// </summary>
    public enum KeyCode { None, Backspace, Return, Escape, Space, Delete, Home, End }

    /// <summary>The input of one frame. The host makes a new one and sets the mouse in screen coordinates.</summary>
    public class Event
    {
        public static Event current = new Event();
        /// <summary>Where the mouse stands on the 1920x1080 screen; kept between frames for hover.</summary>
        public static Vector2 screenMouse = new Vector2(-1f, -1f);

        public EventType type = EventType.Repaint;
        public int button;
        public Vector2 delta;
        public KeyCode keyCode;
        public char character;

        /// <summary>In the coordinates of the current group or scroll view, as the controls use.</summary>
        public Vector2 mousePosition => screenMouse - GUI.offset;

        public void Use() { type = EventType.Used; }
    }

    /// <summary>One control drawn in a frame: its kind, label and rect on the screen.</summary>
    public struct ControlRecord
    {
        public string kind, label;
        public Rect rect;
        public override string ToString() => kind + " \"" + label + "\" " + rect;
    }

    /// <summary>The controls of the last frames, filled by the GUI calls; the host prints and clears it.</summary>
    public static class Frame
    {
        public static readonly List<ControlRecord> Log = new List<ControlRecord>();
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;

        internal static Vector2 offset;
        /// <summary>
        /// A fixed 1920x1080 screen, where Unity uses the real screen size.
        /// </summary>
        internal static Rect clip = new Rect(0f, 0f, 1920f, 1080f);
        private static readonly Stack<(Vector2, Rect)> groups = new Stack<(Vector2, Rect)>();

        /// <summary>Shifts coordinates to the given screen origin and narrows the clip to the given screen rect.</summary>
        internal static void Push(Vector2 origin, Rect screenClip)
        {
            groups.Push((offset, clip));
            offset = origin;
            float x = Math.Max(clip.x, screenClip.x), y = Math.Max(clip.y, screenClip.y);
            clip = new Rect(x, y, Math.Max(0f, Math.Min(clip.xMax, screenClip.xMax) - x), Math.Max(0f, Math.Min(clip.yMax, screenClip.yMax) - y));
        }

        internal static void Pop() { (offset, clip) = groups.Pop(); }

        internal static Rect ToScreen(Rect r) => new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);

        internal static bool MouseIn(Rect r) => ToScreen(r).Contains(Event.screenMouse) && clip.Contains(Event.screenMouse);

        /// <summary>True, and the event used, for a left mouse down inside the visible part of the rect.</summary>
        internal static bool Clicked(Rect r)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !enabled || !MouseIn(r)) return false;
            e.Use();
            return true;
        }

        internal static void Record(string kind, string label, Rect r)
        {
            Rect s = ToScreen(r);
            if (s.Overlaps(clip)) Frame.Log.Add(new ControlRecord { kind = kind, label = label ?? "", rect = s });
        }

        public static void BeginGroup(Rect r) => Push(new Vector2(r.x + offset.x, r.y + offset.y), ToScreen(r));

        public static void EndGroup() => Pop();

        /// <summary>
        /// Draws nothing and ignores the ScaleMode; it only records a Texture entry, named by the
        /// texture, when the rect overlaps the clip.
        /// </summary>
        public static void DrawTexture(Rect r, Texture tex, ScaleMode mode) => Record("Texture", tex?.name, r);

        /// <summary>A click sets the value at the clicked height, from topValue at the top to bottomValue at the bottom.</summary>
        public static float VerticalSlider(Rect r, float value, float topValue, float bottomValue)
        {
            // Only a left click inside the rect sets the value; there is no dragging or thumb as
            // in Unity.
            if (Clicked(r)) value = topValue + (Event.current.mousePosition.y - r.y) / r.height * (bottomValue - topValue);
            Record("Slider", value.ToString("0.##", CultureInfo.InvariantCulture), r);
            return value;
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string that starts empty, not the system clipboard that Unity reads and writes.
        /// </summary>
        public static string systemCopyBuffer = "";
    }
}
