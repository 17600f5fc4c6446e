/*
 * Makes pawns that have a pose controller skip cached render results, so pose edits are recomputed
 * rather than read from the cache.
 */
using HarmonyLib;
using Verse;

namespace BRAVINOR
{
    [HarmonyPatch(typeof(PawnRenderer), "ParallelGetPreRenderResults")]
    public static class Patch_PawnRenderer_ParallelGetPreRenderResults
    {
        public static void Prefix(PawnRenderer __instance, ref bool disableCache)
        {
            // The renderer's pawn field is private, so it is read by reflection.
            Pawn pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
            if (PawnPoseUtility.GetPoseController(pawn) != null)
                disableCache = true;
        }
    }
}
