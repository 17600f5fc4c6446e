/*
 * Holds each render node's pose settings and the helpers the render patches share. PawnPoseUtility
 * finds or makes the controller hediff and turns a render node into the string key under which its
 * PawnPoseNodeData is stored. DataFor then picks one PawnPoseDirectionalData set, either the
 * common one or the one for the facing. All of it saves through the game's Scribe system, and the
 * defaults leave a node drawn as it was.
 */
using UnityEngine;
using Verse;

namespace BRAVINOR
{
    /// <summary>
    /// Defaults are identity values, zero angle, offsets and layer shift plus unit scale, so a
    /// fresh set changes nothing.
    /// </summary>
    public class PawnPoseDirectionalData : IExposable
    {
        // 旋转（绕 Y 轴）
        public float angle = 0f;

        // 本地轻微位移
        public Vector3 offset = Vector3.zero;

        // 本地缩放（宽长）
        public Vector2 scale = Vector2.one;

        // 支点轻微偏移（只作用于 X/Z）
        public Vector2 pivotOffset = Vector2.zero;

        // 绘制顺序
        public float layerOffset = 0f;

        /// <summary>
        /// Each default passed to Look matches its field initializer, so untouched values are not
        /// written and load back the same.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref angle, "angle", 0f);
            Scribe_Values.Look(ref offset, "offset", Vector3.zero);
            Scribe_Values.Look(ref scale, "scale", Vector2.one);
            Scribe_Values.Look(ref pivotOffset, "pivotOffset", Vector2.zero);
            Scribe_Values.Look(ref layerOffset, "layerOffset", 0f);
        }
    }

    public class PawnPoseNodeData : IExposable
    {
        /// <summary>
        /// Produced by GetNodeKey; the hediff finds settings by exact match on this key.
        /// </summary>
        public string nodeKey;
        public ShaderTypeDef shaderTypeDef;

        /// <summary>
        /// When false, every patch ignores this node, including its hidden flag and facing lock.
        /// </summary>
        public bool enabled = true;
        public bool hidden = false;

        // 可选：固定某个渲染节点的朝向
        public bool overrideFacing = false;
        public Rot4 facing = Rot4.South;

        /// <summary>
        /// Chooses in DataFor between the shared common set and the four per-facing sets.
        /// </summary>
        public bool usePerFacing = false;

        public PawnPoseDirectionalData common = new PawnPoseDirectionalData();
        public PawnPoseDirectionalData north = new PawnPoseDirectionalData();
        public PawnPoseDirectionalData east = new PawnPoseDirectionalData();
        public PawnPoseDirectionalData south = new PawnPoseDirectionalData();
        public PawnPoseDirectionalData west = new PawnPoseDirectionalData();

        public bool overrideShaderType = false;

        public PawnPoseNodeData() { }

        public PawnPoseNodeData(string nodeKey)
        {
            this.nodeKey = nodeKey;
        }

        public PawnPoseDirectionalData DataFor(Rot4 rot)
        {
            // With per-facing off, every facing shares common; a 30 degree angle set there applies
            // whether the pawn faces north or west.
            if (!usePerFacing) return common;

            if (rot == Rot4.North) return north;
            if (rot == Rot4.East) return east;
            if (rot == Rot4.South) return south;
            if (rot == Rot4.West) return west;

            // Reached only for a rotation that is none of the four, such as an invalid one.
            return common;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref nodeKey, "nodeKey");
            Scribe_Values.Look(ref enabled, "enabled", true);
            Scribe_Values.Look(ref hidden, "hidden", false);

            Scribe_Values.Look(ref overrideFacing, "overrideFacing", false);
            Scribe_Values.Look(ref facing, "facing", Rot4.South);

            Scribe_Values.Look(ref usePerFacing, "usePerFacing", false);

            Scribe_Deep.Look(ref common, "common");
            Scribe_Deep.Look(ref north, "north");
            Scribe_Deep.Look(ref east, "east");
            Scribe_Deep.Look(ref south, "south");
            Scribe_Deep.Look(ref west, "west");

            Scribe_Values.Look(ref overrideShaderType, "overrideShaderType", false);
            Scribe_Defs.Look(ref shaderTypeDef, "shaderTypeDef");

            // Sets missing from a save load as null; replacing them means DataFor never hands null
            // to the render patches.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (common == null) common = new PawnPoseDirectionalData();
                if (north == null) north = new PawnPoseDirectionalData();
                if (east == null) east = new PawnPoseDirectionalData();
                if (south == null) south = new PawnPoseDirectionalData();
                if (west == null) west = new PawnPoseDirectionalData();
            }
        }
    }

    public static class PawnPoseUtility
    {
        public static Hediff_PawnPoseController GetPoseController(this Pawn pawn, bool createIfMissing = false)
        {
            // Returns null for a null pawn or one without a hediff set, and every patch treats
            // that as no changes.
            if (pawn == null || pawn.health?.hediffSet == null)
                return null;

            var h = pawn.health.hediffSet.GetFirstHediffOfDef(MO_DefOf.MO_PawnPoseController) as Hediff_PawnPoseController;
            if (h == null && createIfMissing)
            {
                // In these files only the gizmo button passes createIfMissing, so rendering alone
                // never adds the hediff.
                h = HediffMaker.MakeHediff(MO_DefOf.MO_PawnPoseController, pawn) as Hediff_PawnPoseController;
                pawn.health.AddHediff(h);
            }
            return h;
        }

        /// <summary>
        /// Key precedence is the render tag def name, then the debug label, then BodyPart_ plus the
        /// body part def name, then the node class name. Nodes that share a tag share one settings
        /// entry.
        /// </summary>
        public static string GetNodeKey(PawnRenderNode node)
        {
            if (node == null) return "NullNode";

            if (node.Props?.tagDef != null)
                return node.Props.tagDef.defName;

            // The negated null-conditional is true only when Props exists and the label is
            // non-empty; a null Props yields null, which fails the == true test.
            if (!node.Props?.debugLabel.NullOrEmpty() == true)
                return node.Props.debugLabel;

            if (node.bodyPart != null)
                return "BodyPart_" + node.bodyPart.def.defName;

            return node.GetType().Name;
        }

        /// <summary>
        /// Returns a one-character label for each of the four facings, or ? for anything else.
        /// </summary>
        public static string FacingLabel(Rot4 rot)
        {
            if (rot == Rot4.South) return "南";
            if (rot == Rot4.North) return "北";
            if (rot == Rot4.East) return "东";
            if (rot == Rot4.West) return "西";
            return "?";
        }

        /// <summary>
        /// Cycles south, east, north, west and back to south; any other value, including an invalid
        /// rotation, goes to south.
        /// </summary>
        public static Rot4 NextFacing(Rot4 rot)
        {
            if (rot == Rot4.South) return Rot4.East;
            if (rot == Rot4.East) return Rot4.North;
            if (rot == Rot4.North) return Rot4.West;
            return Rot4.South;
        }

        /// <summary>
        /// Reverse of NextFacing, so PrevFacing(NextFacing(r)) returns r for each of the four
        /// facings, e.g. south goes to east and back to south.
        /// </summary>
        public static Rot4 PrevFacing(Rot4 rot)
        {
            if (rot == Rot4.South) return Rot4.West;
            if (rot == Rot4.West) return Rot4.North;
            if (rot == Rot4.North) return Rot4.East;
            return Rot4.South;
        }
    }
}
