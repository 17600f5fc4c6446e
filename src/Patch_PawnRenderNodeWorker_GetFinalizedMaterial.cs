/*
 * Before the node's material is chosen, replaces the draw facing with the node's locked facing, so
 * the sprite for that side is picked. The changed facing reaches the original method through the
 * ref parameter. After it, a node record that overrides its shader gets the game's material for the
 * same texture and colour with that ShaderTypeDef's shader; other nodes keep their material.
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

        public static void Postfix(PawnRenderNode node, PawnDrawParms parms, ref Material __result)
        {
            if (__result == null) return;

            var ctrl = PawnPoseUtility.GetPoseController(parms.pawn);
            if (ctrl == null) return;

            var data = ctrl.GetNode(PawnPoseUtility.GetNodeKey(node));
            if (data == null || !data.enabled) return;
            if (!data.overrideShaderType || data.shaderTypeDef == null) return;

            __result = MaterialPool.MatFrom((Texture2D)__result.mainTexture, data.shaderTypeDef.Shader, __result.color);
        }
    }
}
