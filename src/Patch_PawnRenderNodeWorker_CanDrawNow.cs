/*
 * Hides render nodes marked hidden by turning the game's draw check false. It never makes a node
 * drawable that the game had already refused, and disabled entries are ignored.
 */
using HarmonyLib;
using Verse;

namespace BRAVINOR
{
    [HarmonyPatch(typeof(PawnRenderNodeWorker), nameof(PawnRenderNodeWorker.CanDrawNow))]
    public static class Patch_PawnRenderNodeWorker_CanDrawNow
    {
        public static void Postfix(
            PawnRenderNode node,
            PawnDrawParms parms,
            ref bool __result)
        {
            // Nodes the game already skips stay skipped, and returning here also avoids the hediff
            // lookup.
            if (!__result) return;

            var ctrl = PawnPoseUtility.GetPoseController(parms.pawn);
            if (ctrl == null) return;

            var data = ctrl.GetNode(PawnPoseUtility.GetNodeKey(node));
            if (data == null || !data.enabled) return;

            if (data.hidden)
            {
                __result = false;
            }
        }
    }
}
