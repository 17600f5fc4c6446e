/*
 * Adds a pawn's stored pose adjustments for a render node onto the transform the game has already
 * computed for it. When the node locks a facing, the settings for that facing are used instead of
 * the pawn's own.
 */
using HarmonyLib;
using UnityEngine;
using Verse;

namespace BRAVINOR
{
    [HarmonyPatch(typeof(PawnRenderNode), nameof(PawnRenderNode.GetTransform))]
    public static class Patch_PawnRenderNode_GetTransform
    {
        public static void Postfix(
            PawnRenderNode __instance,
            PawnDrawParms parms,
            ref Vector3 offset,
            ref Vector3 pivot,
            ref Quaternion rotation,
            ref Vector3 scale)
        {
            var ctrl = PawnPoseUtility.GetPoseController(parms.pawn);
            if (ctrl == null) return;

            var data = ctrl.GetNode(PawnPoseUtility.GetNodeKey(__instance));
            if (data == null || !data.enabled) return;

            // With per-facing settings on, a node locked to South uses the south set even while
            // the pawn faces East.
            Rot4 useFacing = data.overrideFacing ? data.facing : parms.facing;
            var d = data.DataFor(useFacing);

            // Each adjustment builds on the game's values, so zero offset, zero pivot shift, zero
            // angle and unit scale leave the node unchanged.
            offset += d.offset;

            // 轻微平移支点：X/Z
            pivot += new Vector3(d.pivotOffset.x, 0f, d.pivotOffset.y);

            // 绕 Y 轴旋转
            rotation *= Quaternion.AngleAxis(d.angle, Vector3.up);

            // 本地缩放：宽长
            scale = scale.ScaledBy(new Vector3(d.scale.x, 1f, d.scale.y));
        }
    }
}
