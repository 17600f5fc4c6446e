/*
 * Loads the editor's icon textures once at startup. StaticConstructorOnStartup makes the game run
 * this static constructor on the main thread after content loads, which texture loading needs. Any
 * missing texture becomes BaseContent.BadTex rather than null.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace BRAVINOR
{
    [StaticConstructorOnStartup]
    public static class MO_PoseTex
    {
        public static readonly Texture2D HideHeadgear = ContentFinder<Texture2D>.Get("UI/Icons/RPG_Hide_Headgear", false) ?? BaseContent.BadTex;
        public static readonly Texture2D ShowHeadgear = ContentFinder<Texture2D>.Get("UI/Icons/RPG_Show_Headgear", false) ?? BaseContent.BadTex;
        public static readonly Texture2D ArrowLeft = ContentFinder<Texture2D>.Get("UI/ArrowLeft", false) ?? BaseContent.BadTex;
        public static readonly Texture2D ArrowRight = ContentFinder<Texture2D>.Get("UI/ArrowRight", false) ?? BaseContent.BadTex;
        public static readonly Texture2D Reset = ContentFinder<Texture2D>.Get("UI/RE", false) ?? BaseContent.BadTex;
        public static readonly Texture2D CloseX = TexButton.CloseXBig;
    }
}
