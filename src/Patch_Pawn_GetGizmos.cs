/*
 * Appends one command button after the pawn's existing gizmos; pressing it opens
 * Dialog_PawnPoseEditor for that pawn. The controller hediff is created only when the button is
 * pressed, not when gizmos are listed.
 */
using System.Collections.Generic;
using HarmonyLib;
using Verse;
using RimWorld;
using UnityEngine;

namespace BRAVINOR
{
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.GetGizmos))]
    public static class Patch_Pawn_GetGizmos
    {
        public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result, Pawn __instance)
        {
            foreach (var g in __result)
                yield return g;

            yield return new Command_Action
            {
                defaultLabel = "MO_PawnPoseEditor_Gizmo".Translate(),
                defaultDesc = "MO_PawnPoseEditor_Desc".Translate(),
                icon = ContentFinder<Texture2D>.Get("ItemIcons/RPG_Pose", false) ?? BaseContent.BadTex,
                action = delegate
                {
                    // Passing true creates and attaches the controller on first use, so the editor
                    // always gets one.
                    var ctrl = PawnPoseUtility.GetPoseController(__instance, true);
                    Find.WindowStack.Add(new Dialog_PawnPoseEditor(__instance, ctrl));
                }
            };
        }
    }
}
