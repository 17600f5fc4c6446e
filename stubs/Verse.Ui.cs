/*
 * Stand-in for the game's UI layer (Verse), which cannot be had here: widgets that answer the
 * fed Event.current and record themselves into Frame.Log, windows on a 1920x1080 screen, float
 * menus, message boxes, messages and the texture finder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => GUI.MouseIn(rect);
    }

    public static class TooltipHandler
    {
        /// <summary>
        /// Does nothing in this stub, while the game shows the tip when the mouse is over the rect.
        /// </summary>
        public static void TipRegion(Rect rect, string tip) { }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect r, float margin) =>
            new Rect(r.x + margin, r.y + margin, r.width - margin * 2f, r.height - margin * 2f);

        public static Color ToTransparent(this Color c, float alpha) => new Color(c.r, c.g, c.b, alpha);

        public static Vector3 ScaledBy(this Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public static class Widgets
    {
        /// <summary>The text field that has the keyboard, known by its screen rect.</summary>
        internal static string focusedField;

        public static void Label(Rect rect, string label) => GUI.Record("Label", label, rect);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            GUI.Record(GUI.enabled ? "Button" : "Button(disabled)", label, rect);
            return GUI.Clicked(rect);
        }

        public static bool ButtonImage(Rect rect, Texture2D tex, bool doMouseoverSound = true)
        {
            GUI.Record("ImageButton", tex?.name, rect);
            return GUI.Clicked(rect);
        }

        public static bool ButtonInvisible(Rect rect, bool doMouseoverSound = true)
        {
            GUI.Record("Invisible", "", rect);
            return GUI.Clicked(rect);
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled = false)
        {
            if (!disabled && GUI.Clicked(rect)) checkOn = !checkOn;
            GUI.Record(checkOn ? "Checkbox[x]" : "Checkbox[ ]", label, rect);
        }

        /// <summary>
        /// A click takes the focus; while focused, the field takes every key: typed characters append,
        /// Backspace removes the last one, and the others (Delete at the caret's end) change nothing.
        /// </summary>
        public static string TextField(Rect rect, string text)
        {
            text ??= "";
            string id = GUI.ToScreen(rect).ToString();
            Event e = Event.current;
            if (GUI.Clicked(rect)) focusedField = id;
            else if (focusedField == id && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                else if (e.character != '\0' && !char.IsControl(e.character)) text += e.character;
                e.Use();
            }
            GUI.Record(focusedField == id ? "TextField(focused)" : "TextField", text, rect);
            return text;
        }

        /// <summary>A click sets the value at the clicked x, from min at the left edge to max at the right.</summary>
        public static float HorizontalSlider(Rect rect, float value, float min, float max)
        {
            if (GUI.Clicked(rect)) value = Mathf.Clamp(min + (Event.current.mousePosition.x - rect.x) / rect.width * (max - min), min, max);
            GUI.Record("Slider", value.ToString("0.##", CultureInfo.InvariantCulture), rect);
            return value;
        }

        /// <summary>The wheel over the outer rect scrolls; the contents are drawn shifted and clipped to it.</summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && GUI.MouseIn(outRect))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Mathf.Max(0f, viewRect.height - outRect.height));
                e.Use();
            }
            Rect s = GUI.ToScreen(outRect);
            GUI.Push(new Vector2(s.x - scrollPosition.x, s.y - scrollPosition.y), s);
        }

        public static void EndScrollView() => GUI.Pop();

        /// <summary>
        /// These draw nothing in this stub, while in the game they paint the section background,
        /// boxes, highlights and lines.
        /// </summary>
        public static void DrawMenuSection(Rect rect) { }
        public static void DrawBox(Rect rect, int thickness = 1) { }
        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawHighlight(Rect rect) { }
        public static void DrawHighlightSelected(Rect rect) { }
        public static void DrawLineHorizontal(float x, float y, float length) { }
        public static void DrawLineVertical(float x, float y, float length) { }
    }

    public abstract class Window
    {
        public Rect windowRect;
        public string optionalTitle;
        public bool doCloseX;
        public bool draggable;
        public bool resizeable;
        public bool forcePause;
        public bool absorbInputAroundWindow;
        public bool closeOnClickedOutside;
        public bool closeOnAccept = true;
        public bool closeOnCancel = true;
        public bool onlyOneOfTypeAllowed = true;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        protected virtual float Margin => 18f;

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PreClose() { }

        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);

        /// <summary>Draws the title, the close X and the contents inside the margin, in the window's own coordinates.</summary>
        internal void Draw()
        {
            GUI.BeginGroup(windowRect);
            float top = Margin;
            if (optionalTitle != null)
            {
                Widgets.Label(new Rect(Margin, Margin, windowRect.width - Margin * 2f, 30f), optionalTitle);
                top += 45f;
            }
            if (doCloseX && Widgets.ButtonImage(new Rect(windowRect.width - 22f, 4f, 18f, 18f), TexButton.CloseXSmall))
                Close();
            else
                DoWindowContents(new Rect(Margin, top, windowRect.width - Margin * 2f, windowRect.height - top - Margin));
            GUI.EndGroup();
        }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public void Add(Window window)
        {
            if (window.onlyOneOfTypeAllowed)
                foreach (Window w in Windows.Where(w => w.GetType() == window.GetType()).ToList()) TryRemove(w);
            Vector2 size = window.InitialSize;
            // Windows are centred on a fixed 1920x1080 screen here, while the game centres them on
            // the actual UI screen size.
            window.windowRect = new Rect((1920f - size.x) / 2f, (1080f - size.y) / 2f, size.x, size.y);
            Windows.Add(window);
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!Windows.Contains(window)) return false;
            window.PreClose();
            Windows.Remove(window);
            return true;
        }

        /// <summary>
        /// One frame: Escape closes the top window that allows it, a click outside closes the top
        /// window that asks for it, and mouse events reach only the top-most window under the mouse
        /// (none beneath a window that absorbs input around it).
        /// </summary>
        public void WindowStackOnGUI()
        {
            Event e = Event.current;
            Window top = Windows.LastOrDefault();
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && top != null && top.closeOnCancel)
            {
                top.Close();
                e.Use();
            }
            bool mouseEvent = e.type == EventType.MouseDown || e.type == EventType.ScrollWheel;
            if (e.type == EventType.MouseDown)
            {
                Widgets.focusedField = null;
                if (top != null && top.closeOnClickedOutside && !top.windowRect.Contains(Event.screenMouse)) top.Close();
            }
            Window target = null;
            for (int i = Windows.Count - 1; i >= 0; i--)
            {
                if (Windows[i].windowRect.Contains(Event.screenMouse)) { target = Windows[i]; break; }
                if (Windows[i].absorbInputAroundWindow) break;
            }
            foreach (Window w in Windows.ToList())
            {
                if (!Windows.Contains(w)) continue;
                EventType type = e.type;
                if (mouseEvent && w != target) e.type = EventType.Ignore;
                w.Draw();
                if (e.type == EventType.Ignore) e.type = type;
            }
        }
    }

    public enum MenuOptionPriority { Default, High }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        /// <summary>
        /// The priority is dropped in this stub, so a float menu keeps the given order, while the
        /// game's float menu sorts its options by priority.
        /// </summary>
        public FloatMenuOption(string label, Action action, MenuOptionPriority priority = MenuOptionPriority.Default)
        {
            Label = label;
            this.action = action;
        }
    }

    /// <summary>A list of options; choosing one closes the menu and runs it, and a click outside closes it.</summary>
    public class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
            closeOnClickedOutside = true;
        }

        public override Vector2 InitialSize => new Vector2(300f, options.Count * 30f + 20f);
        protected override float Margin => 10f;

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (Widgets.ButtonText(new Rect(inRect.x, inRect.y + i * 30f, inRect.width, 28f), options[i].Label))
                {
                    Close();
                    options[i].action?.Invoke();
                    return;
                }
            }
        }
    }

    public class Dialog_MessageBox : Window
    {
        private readonly string text;
        private readonly Action confirmedAct;

        private Dialog_MessageBox(string text, Action confirmedAct)
        {
            this.text = text;
            this.confirmedAct = confirmedAct;
        }

        /// <summary>
        /// The destructive flag is ignored here, while the game uses it to mark the confirm button
        /// as a dangerous choice.
        /// </summary>
        public static Dialog_MessageBox CreateConfirmation(string text, Action confirmedAct, bool destructive = false, string title = null) =>
            new Dialog_MessageBox(text, confirmedAct) { optionalTitle = title };

        public override Vector2 InitialSize => new Vector2(640f, 200f);

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 60f), text);
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 35f, 200f, 35f), "Confirm"))
            {
                Close();
                confirmedAct?.Invoke();
            }
            if (Widgets.ButtonText(new Rect(inRect.xMax - 200f, inRect.yMax - 35f, 200f, 35f), "Cancel"))
                Close();
        }
    }

    public static class TexButton
    {
        public static readonly Texture2D CloseXBig = new Texture2D("CloseXBig");
        public static readonly Texture2D CloseXSmall = new Texture2D("CloseXSmall");
    }

    public static class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D("BadTex");
    }

    /// <summary>Finds textures as PNG files under the mod's Textures folder; the path has no extension.</summary>
    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true)
        {
            // Only loose PNG files under the mod's Textures folder are found here, while the game
            // looks textures up in the content it has loaded for the active mods.
            if (GameStartup.ModDir != null && File.Exists(Path.Combine(GameStartup.ModDir, "Textures", itemPath + ".png")))
                return new Texture2D(itemPath) as T;
            if (reportFailure) Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            return null;
        }
    }

    public static class Log
    {
        /// <summary>
        /// Error and Warning only print to the console here, while the game's log also keeps each
        /// message in its in-game debug log.
        /// </summary>
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
    }

    public class MessageTypeDef : Def { }

    /// <summary>Messages are printed and kept in Received for the host.</summary>
    public static class Messages
    {
        public static readonly List<string> Received = new List<string>();

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            Received.Add(text);
            Console.WriteLine("[Message " + def?.defName + "] " + text);
        }
    }

    public abstract class Gizmo { }

    public abstract class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture icon;
    }

    public class Command_Action : Command
    {
        public Action action;
    }
}

namespace RimWorld
{
    public static class MessageTypeDefOf
    {
        public static readonly Verse.MessageTypeDef RejectInput = new Verse.MessageTypeDef { defName = "RejectInput" };
        public static readonly Verse.MessageTypeDef PositiveEvent = new Verse.MessageTypeDef { defName = "PositiveEvent" };
    }
}
