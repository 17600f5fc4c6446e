/*
 * Binds the MO_PawnPoseController hediff def by field name once defs load.
 */
using RimWorld;
using Verse;

namespace BRAVINOR
{
    [DefOf]
    public static class MO_DefOf
    {
        public static HediffDef MO_PawnPoseController;

        static MO_DefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(MO_DefOf));
        }
    }
}
