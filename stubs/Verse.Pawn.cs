/*
 * Stand-in for the game's pawns and pawn rendering (Verse, Verse.AI, RimWorld), which cannot be
 * had here: a pawn with health and hediffs, jobs, map and time, and a render tree built from its
 * race def. The renderer's draw pass calls each node's worker and transform, so Harmony patches on
 * them take effect; the methods patched are kept from inlining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public struct Rot4 : IEquatable<Rot4>
    {
        private readonly byte rotInt;
        public Rot4(int rot) { rotInt = (byte)rot; }
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public static Rot4 Invalid => new Rot4(200);
        public int AsInt => rotInt;
        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public bool Equals(Rot4 o) => rotInt == o.rotInt;
        public override bool Equals(object o) => o is Rot4 r && r.rotInt == rotInt;
        public override int GetHashCode() => rotInt;
        public override string ToString() => rotInt switch { 0 => "North", 1 => "East", 2 => "South", 3 => "West", _ => "Invalid" };
        public static Rot4 FromString(string s) => Array.IndexOf(new[] { "north", "east", "south", "west" }, s.Trim().ToLowerInvariant()) is int i && i >= 0 ? new Rot4(i) : new Rot4(int.Parse(s));
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public static class GridsUtility
    {
        public static bool Roofed(this IntVec3 c, Map map) => map.roofedCells.Contains(c);
    }

    public class WeatherManager
    {
        public WeatherDef curWeather;
        public float RainRate => curWeather?.rainRate ?? 0f;
    }

    public class Map
    {
        public WeatherManager weatherManager = new WeatherManager();
        public readonly HashSet<IntVec3> roofedCells = new HashSet<IntVec3>();
    }

    public class TickManager
    {
        public int TicksGame;
        /// <summary>Absolute ticks at game start; 2500 ticks make an hour.</summary>
        public int gameStartAbsTick;
        public int TicksAbs => TicksGame + gameStartAbsTick;
    }

    public static class Find
    {
        public static WindowStack WindowStack = new WindowStack();
        public static TickManager TickManager = new TickManager();
    }

    public class Thing
    {
        private static int nextId;
        public ThingDef def;
        public int thingIDNumber = ++nextId;
        public bool Destroyed { get; set; }
        public Map Map { get; set; }
        public IntVec3 Position { get; set; }
    }

    public class Pawn : Thing, IExposable
    {
        public string name;
        public PawnKindDef kindDef;
        public Pawn_HealthTracker health;
        public Pawn_DrawTracker Drawer;
        public Pawn_PathFollower pather = new Pawn_PathFollower();
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_JobTracker jobs = new Pawn_JobTracker();
        public bool Dead { get; set; }
        public bool Downed { get; set; }
        public bool Drafted { get; set; }

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            Drawer = new Pawn_DrawTracker(this);
        }

        public string LabelShort => name ?? def?.label ?? "pawn";
        public string LabelShortCap => LabelShort.Length == 0 ? "" : char.ToUpper(LabelShort[0]) + LabelShort.Substring(1);

        /// <summary>
        /// Tick is empty here, while the game's pawn ticks its trackers every game tick; GetGizmos
        /// below likewise returns an empty list instead of the pawn's commands.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Tick() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IEnumerable<Gizmo> GetGizmos() => new List<Gizmo>();

        public void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref name, "name");
            Scribe_Defs.Look(ref def, "def");
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Collections.Look(ref health.hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                health.hediffSet.hediffs ??= new List<Hediff>();
                foreach (Hediff h in health.hediffSet.hediffs) h.pawn = this;
            }
        }
    }

    public class Pawn_PathFollower { public bool Moving { get; set; } }
    public class Pawn_MindState { public Thing enemyTarget; }
    public class Pawn_JobTracker { public Job curJob; }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;

        public virtual void ExposeData() => Scribe_Defs.Look(ref def, "def");
    }

    public class HediffWithComps : Hediff { }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        /// <summary>
        /// The mustBeVisible argument is ignored in this stub, so hidden hediffs are returned too,
        /// unlike the game, which then returns only visible ones.
        /// </summary>
        public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// The part argument is ignored and the hediff is only appended, while the game also
        /// assigns the body part and runs the hediff's post-add logic.
        /// </summary>
        public void AddHediff(Hediff hediff, BodyPartRecord part = null)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }
    }

    public static class HediffMaker
    {
        /// <summary>
        /// The partRecord argument is ignored here, while the game's HediffMaker sets it as the new
        /// hediff's body part.
        /// </summary>
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            Hediff h = (Hediff)Activator.CreateInstance(def.hediffClass ?? typeof(Hediff));
            h.def = def;
            h.pawn = pawn;
            return h;
        }
    }

    public class BodyPartRecord { public BodyPartDef def; }

    public class Pawn_DrawTracker
    {
        public PawnRenderer renderer;
        public Pawn_DrawTracker(Pawn pawn) { renderer = new PawnRenderer(pawn); }
    }

    public struct PawnDrawParms
    {
        public Pawn pawn;
        public Rot4 facing;
        public static PawnDrawParms DefaultFor(Pawn pawn) => new PawnDrawParms { pawn = pawn, facing = Rot4.South };
    }

    /// <summary>One node's outcome in a draw pass.</summary>
    public class PawnRenderNodeResult
    {
        public PawnRenderNode node;
        public bool drawn;
        public float layer;
        public Vector3 offset, pivot, scale;
        public Quaternion rotation;
        public Material material;
    }

    public class PreRenderResults
    {
        public Rot4 facing;
        public bool fromCache;
        public List<PawnRenderNodeResult> nodes = new List<PawnRenderNodeResult>();
    }

    public class PawnRenderer
    {
        private readonly Pawn pawn;
        public PawnRenderTree renderTree;
        private PreRenderResults cached;

        public PawnRenderer(Pawn pawn)
        {
            this.pawn = pawn;
            renderTree = new PawnRenderTree(pawn);
        }

        public void EnsureGraphicsInitialized()
        {
            if (!renderTree.Resolved) renderTree.SetupNodes();
        }

        /// <summary>The draw pass: results come from the cache unless the tree is dirty or the cache is disabled.</summary>
        public PreRenderResults RenderPawn(Rot4 facing)
        {
            EnsureGraphicsInitialized();
            return ParallelGetPreRenderResults(facing);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private PreRenderResults ParallelGetPreRenderResults(Rot4 facing, bool disableCache = false)
        {
            if (!disableCache && !renderTree.dirty && cached != null && cached.facing == facing)
            {
                cached.fromCache = true;
                return cached;
            }
            PreRenderResults results = new PreRenderResults { facing = facing };
            PawnDrawParms parms = new PawnDrawParms { pawn = pawn, facing = facing };
            foreach (PawnRenderNode node in renderTree.AllNodes)
            {
                PawnRenderNodeResult r = new PawnRenderNodeResult { node = node };
                r.drawn = node.Worker.CanDrawNow(node, parms);
                r.layer = node.Worker.LayerFor(node, parms);
                node.GetTransform(parms, out r.offset, out r.pivot, out r.rotation, out r.scale);
                if (r.drawn) r.material = node.Worker.GetFinalizedMaterial(node, parms);
                results.nodes.Add(r);
            }
            renderTree.dirty = false;
            return cached = results;
        }
    }

    public class PawnRenderTree
    {
        private readonly Pawn pawn;
        private PawnRenderNode rootNode;
        internal bool dirty = true;

        public PawnRenderTree(Pawn pawn) { this.pawn = pawn; }

        public bool Resolved => rootNode != null;

        public void SetDirty() => dirty = true;

        internal void SetupNodes()
        {
            if (pawn.def?.renderTree != null) rootNode = new PawnRenderNode(pawn, pawn.def.renderTree, this);
            dirty = true;
        }

        internal IEnumerable<PawnRenderNode> AllNodes => rootNode?.SelfAndDescendants() ?? Enumerable.Empty<PawnRenderNode>();
    }

    public class PawnRenderNodeProperties
    {
        public PawnRenderNodeTagDef tagDef;
        public string debugLabel;
        public string texPath;
        public float baseLayer;
        public Vector3 drawOffset;
        public List<PawnRenderNodeProperties> children;
    }

    public static class MaterialPool
    {
        /// <summary>
        /// A new material is made on every call, whereas the game's MaterialPool hands back the
        /// same pooled material for an identical request.
        /// </summary>
        public static Material MatFrom(Texture2D tex, Shader shader, Color color) =>
            new Material { name = tex.name, mainTexture = tex, shader = shader, color = color };
    }

    public class Graphic
    {
        private readonly string path;
        public Graphic(string path) { this.path = path; }

        public Material MatSingle => MatAt(Rot4.South);

        public Material MatAt(Rot4 rot) => new Material
        {
            name = path + "_" + rot.ToString().ToLowerInvariant(),
            mainTexture = new Texture2D(path + "_" + rot.ToString().ToLowerInvariant()),
            shader = new Shader { name = "Custom/Cutout" }
        };
    }

    public class PawnRenderNode
    {
        private readonly PawnRenderNode[] children;
        public readonly PawnRenderNodeProperties Props;
        public readonly PawnRenderTree tree;
        public BodyPartRecord bodyPart;
        public PawnRenderNodeWorker Worker = PawnRenderNodeWorker.Shared;

        public PawnRenderNode(Pawn pawn, PawnRenderNodeProperties props, PawnRenderTree tree)
        {
            Props = props;
            this.tree = tree;
            children = (props.children ?? new List<PawnRenderNodeProperties>()).Select(p => new PawnRenderNode(pawn, p, tree)).ToArray();
        }

        public Graphic PrimaryGraphic => Props.texPath == null ? null : new Graphic(Props.texPath);

        internal IEnumerable<PawnRenderNode> SelfAndDescendants() => new[] { this }.Concat(children.SelectMany(c => c.SelfAndDescendants()));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetTransform(PawnDrawParms parms, out Vector3 offset, out Vector3 pivot, out Quaternion rotation, out Vector3 scale)
        {
            offset = Props.drawOffset;
            pivot = Vector3.zero;
            rotation = Quaternion.identity;
            scale = Vector3.one;
        }

        public bool FlipGraphic(PawnDrawParms parms) => parms.facing == Rot4.West;

        public override string ToString() => Props.tagDef?.defName ?? Props.debugLabel ?? GetType().Name;
    }

    public class PawnRenderNodeWorker
    {
        internal static readonly PawnRenderNodeWorker Shared = new PawnRenderNodeWorker();

        /// <summary>A node draws when it has a graphic.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanDrawNow(PawnRenderNode node, PawnDrawParms parms) => node.Props.texPath != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float LayerFor(PawnRenderNode node, PawnDrawParms parms) => node.Props.baseLayer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Material GetFinalizedMaterial(PawnRenderNode node, PawnDrawParms parms) => node.PrimaryGraphic?.MatAt(parms.facing);
    }

    public static class GlobalTextureAtlasManager
    {
        /// <summary>There is no texture atlas in this stand-in, so there is never a frame set to mark.</summary>
        public static bool TryMarkPawnFrameSetDirty(Pawn pawn) => false;
    }
}

namespace Verse.AI
{
    public class Job
    {
        public JobDef def;
        public Job(JobDef def) { this.def = def; }
    }
}

namespace RimWorld
{
    using Verse;

    public enum PawnPosture { Standing, LayingOnGroundNormal }

    public static class PawnUtility
    {
        /// <summary>
        /// Only Downed is checked here, while the game's GetPosture also considers whether the pawn
        /// is dead and the posture set by its current job.
        /// </summary>
        public static PawnPosture GetPosture(this Pawn p) => p.Downed ? PawnPosture.LayingOnGroundNormal : PawnPosture.Standing;
    }

    public static class GenLocalDate
    {
        /// <summary>
        /// The thing is ignored and the hour comes from absolute ticks alone, while the game shifts
        /// it by the longitude of the thing's map tile; TicksAbs 62500 gives 62500 / 2500 = 25, and
        /// 25 % 24 = 1.
        /// </summary>
        public static int HourOfDay(Thing thing) => Find.TickManager.TicksAbs / 2500 % 24;
    }

    /// <summary>Portraits run the renderer's draw pass; a portrait is kept until its pawn is marked dirty.</summary>
    public static class PortraitsCache
    {
        private static readonly Dictionary<Pawn, RenderTexture> cache = new Dictionary<Pawn, RenderTexture>();

        public static RenderTexture Get(Pawn pawn, Vector2 size, Rot4 rotation, Vector3 cameraOffset = default, float cameraZoom = 1f,
            bool supersample = true, bool compensateForUIRotation = true, bool renderHeadgear = true, bool renderClothes = true)
        {
            string name = "Portrait " + pawn.LabelShort + " " + rotation + " zoom " + cameraZoom.ToString("0.00") + " offset " + cameraOffset;
            if (cache.TryGetValue(pawn, out RenderTexture tex) && tex.name == name) return tex;
            pawn.Drawer.renderer.RenderPawn(rotation);
            return cache[pawn] = new RenderTexture { name = name };
        }

        public static void SetDirty(Pawn pawn) => cache.Remove(pawn);
    }
}
