/*
 * Shifts a render node's draw-order layer by the stored layerOffset for the facing in use. For
 * example, a base layer of 10 with a layerOffset of 2 becomes 12. Pawns without the controller,
 * and disabled entries, are left untouched.
 */
using HarmonyLib;
using Verse;

namespace BRAVINOR
{
    [HarmonyPatch(typeof(PawnRenderNodeWorker), nameof(PawnRenderNodeWorker.LayerFor))]
    public static class Patch_PawnRenderNodeWorker_LayerFor
    {
        public static void Postfix(
            PawnRenderNode node,
            PawnDrawParms parms,
            ref float __result)
        {
            var ctrl = PawnPoseUtility.GetPoseController(parms.pawn);
            if (ctrl == null) return;

            var data = ctrl.GetNode(PawnPoseUtility.GetNodeKey(node));
            if (data == null || !data.enabled) return;

            Rot4 useFacing = data.overrideFacing ? data.facing : parms.facing;
            var d = data.DataFor(useFacing);

            __result += d.layerOffset;
        }
    }
}
