/*
 * Applies every Harmony patch in this assembly once, when the game starts up.
 */
using HarmonyLib;
using Verse;
using RimWorld;

namespace BRAVINOR
{
    [StaticConstructorOnStartup]
    public static class MO_PawnPoseModInit
    {
        static MO_PawnPoseModInit()
        {
            new Harmony("MO.PawnPoseController").PatchAll();
        }
    }
}
