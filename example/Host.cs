/*
 * The host program: it does the game's part and no more. It starts the mod through the game
 * stand-in (Keyed strings, Defs, DefOfs, static constructors and so Harmony's patches), makes one
 * pawn with a small humanlike render tree, and runs typed commands: gizmos, frames and input,
 * pawn state, ticks, the render pass and save/load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Verse;
using RimWorld;
using Verse.AI;

namespace BRAVINOR.Example
{
    public class Host
    {
        /// <summary>
        /// Set on the first call so the Def folders are loaded only once per process; a later Host
        /// gets the defs of the first Start, and its own extraDefDirs are ignored.
        /// </summary>
        private static bool started;

        public static string ModDir { get; } = FindModDir();

        public Pawn pawn;

        /// <summary>Loads the mod once: example/Defs, the mod's Defs, then each extra Defs folder.</summary>
        public static void Start(IEnumerable<string> extraDefDirs = null)
        {
            if (started) return;
            started = true;
            // Folder order matters: DefDatabase.Add refuses a defName it already holds and logs an
            // error, so a def in example/Defs wins over one of the same name in the mod's Defs,
            // and both win over the extra folders.
            List<string> dirs = new List<string> { Path.Combine(ModDir, "example", "Defs"), Path.Combine(ModDir, "Defs") };
            dirs.AddRange(extraDefDirs ?? Enumerable.Empty<string>());
            // The assembly that holds PawnPoseUtility is the one scanned for [DefOf] classes and
            // [StaticConstructorOnStartup] types, so those run only after every def folder has
            // loaded.
            GameStartup.Start(ModDir, dirs, typeof(PawnPoseUtility).Assembly);
        }

        public Host(IEnumerable<string> extraDefDirs = null)
        {
            Start(extraDefDirs);
            // Must come after Start, because MakePawn looks up the Human and Colonist defs in
            // DefDatabase.
            pawn = MakePawn();
        }

        private static string FindModDir()
        {
            string dir = AppContext.BaseDirectory;
            // Climbs from the build output towards the root until a folder holds About/About.xml.
            // TrimEnd is needed because GetDirectoryName of "/m/example/bin/" only strips the
            // trailing slash; after trimming it gives "/m/example". At the root GetDirectoryName
            // returns null, which ends the loop.
            while (dir != null && !File.Exists(Path.Combine(dir, "About", "About.xml")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir ?? Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// GetNamed logs an error and gives null when Human or Colonist is missing, so the pawn is
        /// still made, with a null def.
        /// </summary>
        public static Pawn MakePawn() => new Pawn
        {
            def = DefDatabase<ThingDef>.GetNamed("Human"),
            kindDef = DefDatabase<PawnKindDef>.GetNamed("Colonist"),
            name = "Ada",
            Map = new Map()
        };

        public const string Help =
            "help | gizmos | gizmo <label> | windows | frame [filter] | click <x> <y> | click <label> [#n] | type <text>\n" +
            "key <Space|Home|End|Delete|Backspace|Escape> | scroll <x> <y> <delta> | job <def|none> | drafted on|off\n" +
            "downed on|off | hour <h> | tick [n] | render [North|East|South|West] | save <file> | load <file>\n" +
            "play <clipDef> | stop | clipboard | quit";

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Execute(string line)
        {
            // Runs of spaces are dropped from the words in a, but rest keeps the raw text after
            // the command word, so labels and typed text may contain spaces.
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            string rest = line.Trim().Substring(a[0].Length).Trim();
            switch (a[0].ToLowerInvariant())
            {
                case "help": return Help;
                case "gizmos":
                    return string.Join("\n", pawn.GetGizmos().OfType<Command>().Select(c => c.defaultLabel + " - " + c.defaultDesc));
                case "gizmo":
                    // Only Command_Action gizmos can be run, and only the first whose label equals
                    // rest exactly (case-sensitive).
                    Command_Action cmd = pawn.GetGizmos().OfType<Command_Action>().FirstOrDefault(c => c.defaultLabel == rest);
                    if (cmd == null) return "no gizmo \"" + rest + "\"";
                    cmd.action();
                    return Draw(null);
                case "windows": return string.Join("\n", Find.WindowStack.Windows.Select(w => w.GetType().Name + " " + w.windowRect));
                case "frame": return Draw(rest.Length == 0 ? null : rest);
                case "click": return Click(a);
                case "type":
                    // One KeyDown frame per character, and a single repaint only after the whole
                    // text.
                    foreach (char c in rest) Input(new Event { type = EventType.KeyDown, character = c });
                    return Draw(null);
                case "key":
                    if (!Enum.TryParse(rest, true, out KeyCode key)) return "unknown key " + rest;
                    // Space also carries the character ' ', as typed text does; every other key
                    // carries '\0', so it acts only through its keyCode.
                    Input(new Event { type = EventType.KeyDown, keyCode = key, character = key == KeyCode.Space ? ' ' : '\0' });
                    return Draw(null);
                case "scroll":
                    // The mouse is moved before the scroll frame so hover checks see it. The
                    // command expects three numbers: x, y and the vertical delta.
                    Event.screenMouse = new Vector2(F(a[1]), F(a[2]));
                    Input(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, F(a[3])) });
                    return Draw(null);
                case "job":
                    pawn.jobs.curJob = rest == "none" ? null : new Job(DefDatabase<JobDef>.GetNamed(rest));
                    return "job " + (pawn.jobs.curJob?.def.defName ?? "none");
                case "drafted": pawn.Drafted = rest == "on"; return "drafted " + pawn.Drafted;
                case "downed": pawn.Downed = rest == "on"; return "downed " + pawn.Downed;
                case "hour":
                    int h = int.Parse(rest);
                    TickManager tm = Find.TickManager;
                    // One hour is 2500 ticks and a day 60000, so this makes gameStartAbsTick +
                    // TicksGame equal h*2500 modulo 60000. The double modulo keeps the value in
                    // 0..59999 when the difference is negative: h=6, TicksGame=20000 gives
                    // 15000-20000=-5000, then 55000, and 55000+20000=75000, which is 15000 modulo
                    // 60000.
                    tm.gameStartAbsTick = ((h * 2500 - tm.TicksGame) % 60000 + 60000) % 60000;
                    return "hour " + GenLocalDate.HourOfDay(pawn);
                case "tick":
                    int n = rest.Length == 0 ? 1 : int.Parse(rest);
                    for (int i = 0; i < n; i++)
                    {
                        // The counter is raised before pawn.Tick, so the pawn sees the new tick
                        // number.
                        Find.TickManager.TicksGame++;
                        pawn.Tick();
                    }
                    return "tick " + Find.TickManager.TicksGame;
                case "render": return Render(rest.Length == 0 ? Rot4.South : Rot4.FromString(rest));
                case "save":
                    Scribe.SaveToFile(rest, "savegame", () => Scribe_Deep.Look(ref pawn, "pawn"));
                    return "saved " + rest;
                case "load":
                    // Iterates a copy, because TryRemove changes the stack being enumerated.
                    foreach (Window w in Find.WindowStack.Windows.ToList()) Find.WindowStack.TryRemove(w);
                    Pawn loaded = null;
                    Scribe.LoadFromFile(rest, () => Scribe_Deep.Look(ref loaded, "pawn"));
                    // If the file has no "pawn" node, loaded stays null and the current pawn is
                    // kept.
                    if (loaded == null) return "no pawn in " + rest;
                    pawn = loaded;
                    // The loaded pawn gets a new Map, as MakePawn gives one.
                    pawn.Map = new Map();
                    return "loaded " + pawn.LabelShort;
                case "play":
                    // SilentFail, so an unknown clip name gets a reply instead of a logged error.
                    MO_RenderAnimClipDef clip = DefDatabase<MO_RenderAnimClipDef>.GetNamedSilentFail(rest);
                    if (clip == null) return "no clip " + rest;
                    MO_RenderAnimRuntime.Play(pawn, clip);
                    return "playing " + rest;
                case "stop": MO_RenderAnimRuntime.Stop(pawn); return "stopped";
                case "clipboard": return GUIUtility.systemCopyBuffer;
                default: return "unknown command, try help";
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same in every locale; text that is not a
        /// number throws.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Clicks at x y, or at the center of the n-th control with that label in the last frame (exact, then contained).</summary>
        private string Click(string[] a)
        {
            // Only exactly two numeric arguments are read as coordinates: "click 100 200" clicks a
            // point, while "click 100 apples" looks for the label "100 apples".
            if (a.Length == 3 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                return ClickAt(x, y);
            int nth = 1;
            List<string> parts = a.Skip(1).ToList();
            // A trailing "#n" counts only when another word comes before it, so "click #2" looks
            // for the label "#2". "click Save #2" picks the second control labelled Save.
            if (parts.Count > 1 && parts[^1].StartsWith("#") && int.TryParse(parts[^1].Substring(1), out nth)) parts.RemoveAt(parts.Count - 1);
            string label = string.Join(" ", parts);
            List<ControlRecord> hits = Frame.Log.Where(r => r.label == label).ToList();
            // The substring fallback is ordinal and case-sensitive, and is used only when no label
            // matches exactly.
            if (hits.Count == 0) hits = Frame.Log.Where(r => r.label.Contains(label)).ToList();
            if (hits.Count < nth) return "no control \"" + label + "\"";
            // The recorded rects are already in screen coordinates, so the center can be passed
            // straight to ClickAt.
            Rect rect = hits[nth - 1].rect;
            return ClickAt(rect.x + rect.width / 2f, rect.y + rect.height / 2f);
        }

        public string ClickAt(float x, float y)
        {
            // screenMouse keeps this position after the click, so later repaints show hover there.
            Event.screenMouse = new Vector2(x, y);
            // Only a left-button MouseDown is sent; no release follows.
            Input(new Event { type = EventType.MouseDown, button = 0 });
            return Draw(null);
        }

        /// <summary>One frame that carries the given input.</summary>
        public static void Input(Event e)
        {
            // Each event is a separate WindowStackOnGUI pass: an input frame, then the repaint
            // that Draw sends.
            Event.current = e;
            Find.WindowStack.WindowStackOnGUI();
        }

        /// <summary>A repaint frame; returns its log, only the lines containing the filter if one is given.</summary>
        public static string Draw(string filter)
        {
            // Input never clears the log, so Click later sees this repaint's controls plus any
            // controls recorded by input frames since.
            Frame.Log.Clear();
            Input(new Event { type = EventType.Repaint });
            IEnumerable<string> lines = Frame.Log.Select(r => r.ToString());
            // The filter ignores case, unlike the label lookup in Click.
            if (filter != null) lines = lines.Where(l => l.Contains(filter, StringComparison.OrdinalIgnoreCase));
            return string.Join("\n", lines);
        }

        /// <summary>The render pass of the pawn, one line per node.</summary>
        public string Render(Rot4 facing)
        {
            PreRenderResults res = pawn.Drawer.renderer.RenderPawn(facing);
            StringBuilder sb = new StringBuilder("facing " + res.facing + (res.fromCache ? " (cached)" : ""));
            foreach (PawnRenderNodeResult r in res.nodes)
                sb.Append('\n').Append(string.Format(CultureInfo.InvariantCulture,
                    "{0} {1} layer {2:0.##} offset {3} pivot {4} angle {5:0.##} scale {6} material {7}",
                    r.node, r.drawn ? "drawn" : "hidden", r.layer, r.offset, r.pivot, r.rotation.eulerAngles.y, r.scale, r.material == null ? "-" : r.material.name + " shader " + r.material.shader?.name));
            return sb.ToString();
        }
    }
}
