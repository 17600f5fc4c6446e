/*
 * A hediff on the pawn that holds its per-node pose settings, found by node key and saved with the
 * pawn.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace BRAVINOR
{
    public class Hediff_PawnPoseController : HediffWithComps
    {
        public List<PawnPoseNodeData> nodes = new List<PawnPoseNodeData>();

        /// <summary>
        /// Used when editing. Empty keys share the Unknown entry, and a missing key gets a fresh
        /// default entry appended, so this method never makes two entries with the same key.
        /// </summary>
        public PawnPoseNodeData GetOrCreateNode(string key)
        {
            if (key.NullOrEmpty()) key = "Unknown";

            PawnPoseNodeData node = nodes.FirstOrDefault(x => x.nodeKey == key);
            if (node == null)
            {
                node = new PawnPoseNodeData(key);
                nodes.Add(node);
            }
            return node;
        }

        /// <summary>
        /// Used when rendering, and never creates entries. Empty keys find the Unknown entry, as in
        /// GetOrCreateNode. Nodes without settings return null, and the patches then leave them
        /// alone.
        /// </summary>
        public PawnPoseNodeData GetNode(string key)
        {
            if (nodes == null) return null;
            if (key.NullOrEmpty()) key = "Unknown";
            return nodes.FirstOrDefault(x => x.nodeKey == key);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref nodes, "nodes", LookMode.Deep);
            // A save with no nodes entry loads as null; this restores an empty list so later
            // lookups and adds work.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && nodes == null)
                nodes = new List<PawnPoseNodeData>();
        }
    }
}
