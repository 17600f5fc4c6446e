/*
 * Before the node's material is chosen, replaces the draw facing with the node's locked facing, so
 * the sprite for that side is picked. The changed facing reaches the original method through the
 * ref parameter.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace BRAVINOR
{
    [HarmonyPatch(typeof(PawnRenderNodeWorker), "GetFinalizedMaterial")]
    public static class Patch_PawnRenderNodeWorker_GetFinalizedMaterial
    {
        public static void Prefix(PawnRenderNode node, ref PawnDrawParms parms)
        {
            var ctrl = PawnPoseUtility.GetPoseController(parms.pawn);
            if (ctrl == null) return;

            var data = ctrl.GetNode(PawnPoseUtility.GetNodeKey(node));
            if (data == null || !data.enabled) return;
            if (!data.overrideFacing) return;

            parms.facing = data.facing;
        }
    }
}
