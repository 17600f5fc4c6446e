/*
 * Keeps animation clips as plain data: a clip holds tracks for body-part render nodes, each track
 * holds keyframes, and each keyframe holds one pose sample plus how long it is held. A track has a
 * shared keyframe list and four per-facing lists, and callers choose between them through a
 * direction-mode flag. Saving and loading go through RimWorld's Scribe system, and every level
 * fixes null lists and bad values after loading. MO_RenderAnimUtility samples a track at any tick
 * by holding keys and blending between them, and it copies pose data so that samples never alias
 * stored keyframes. A Harmony postfix adds a button to every pawn's gizmos that opens the editor
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Verse;

namespace BRAVINOR
{
    /// <summary>
    /// One pose sample on a track, starting at tick and held for length ticks before blending
    /// toward the next key starts.
    /// </summary>
    public class MO_RenderAnimKeyframe : IExposable
    {
        public int tick;
        /// <summary>
        /// A key is held for at least one tick; loading and EvaluateTrack both treat anything below
        /// 1 as 1.
        /// </summary>
        public int length = 1;
        public PawnPoseDirectionalData data = new PawnPoseDirectionalData();

        public MO_RenderAnimKeyframe()
        {
        }

        public MO_RenderAnimKeyframe(int tick)
        {
            this.tick = tick;
            // This constructor leaves data at its default pose; AddKey then replaces it with the
            // sampled pose.
            this.length = 1;
        }

        /// <summary>
        /// Copies the pose data through CloneData, so editing the copy leaves this keyframe
        /// unchanged.
        /// </summary>
        public MO_RenderAnimKeyframe Clone()
        {
            return new MO_RenderAnimKeyframe
            {
                tick = tick,
                length = length,
                data = MO_RenderAnimUtility.CloneData(data)
            };
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref tick, "tick", 0);
            Scribe_Values.Look(ref length, "length", 1);
            Scribe_Deep.Look(ref data, "data");

            // After loading, an absent data node becomes a default pose and a zero or negative
            // length is raised to 1, so later code can skip null and range checks.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (data == null)
                {
                    data = new PawnPoseDirectionalData();
                }

                if (length < 1)
                {
                    length = 1;
                }
            }
        }
    }

    /// <summary>
    /// Animation for one render node, found by nodeKey and nodePath. The shared list is used when
    /// direction mode is off, and the per-facing lists are used when it is on.
    /// </summary>
    public class MO_RenderAnimTrack : IExposable
    {
        public string nodeKey;
        public string nodePath;

        public bool usePerFacing = false;
        /// <summary>
        /// Only written to saves and copied here; nothing shown reads it.
        /// </summary>
        public bool expandedDirections = true;

        public List<MO_RenderAnimKeyframe> keyframes = new List<MO_RenderAnimKeyframe>();
        public List<MO_RenderAnimKeyframe> keyframesNorth = new List<MO_RenderAnimKeyframe>();
        public List<MO_RenderAnimKeyframe> keyframesEast = new List<MO_RenderAnimKeyframe>();
        public List<MO_RenderAnimKeyframe> keyframesSouth = new List<MO_RenderAnimKeyframe>();
        public List<MO_RenderAnimKeyframe> keyframesWest = new List<MO_RenderAnimKeyframe>();

        public MO_RenderAnimTrack()
        {
        }

        /// <summary>
        /// A new track starts with one default key at tick 0, so it can be sampled at once.
        /// </summary>
        public MO_RenderAnimTrack(string nodeKey, string nodePath)
        {
            this.nodeKey = nodeKey;
            this.nodePath = nodePath;
            this.keyframes.Add(new MO_RenderAnimKeyframe(0));
        }

        /// <summary>
        /// This returns the live list, not a copy, so callers that add to or sort it change the
        /// track. A facing that matches none of the four directions falls back to the shared list.
        /// </summary>
        public List<MO_RenderAnimKeyframe> GetKeyframes(bool directionMode, Rot4 facing)
        {
            if (!directionMode)
            {
                return keyframes;
            }

            if (facing == Rot4.North) return keyframesNorth;
            if (facing == Rot4.East) return keyframesEast;
            if (facing == Rot4.South) return keyframesSouth;
            if (facing == Rot4.West) return keyframesWest;

            return keyframes;
        }

        /// <summary>
        /// Seeds each empty per-facing list with deep copies of the shared keys, so switching to
        /// direction mode starts from the current shared animation. Lists that already have keys
        /// are left alone.
        /// </summary>
        public void EnsureDirectionalKeys()
        {
            if (keyframesNorth.Count == 0) keyframesNorth = keyframes.Select(k => k.Clone()).ToList();
            if (keyframesEast.Count == 0) keyframesEast = keyframes.Select(k => k.Clone()).ToList();
            if (keyframesSouth.Count == 0) keyframesSouth = keyframes.Select(k => k.Clone()).ToList();
            if (keyframesWest.Count == 0) keyframesWest = keyframes.Select(k => k.Clone()).ToList();
        }

        /// <summary>
        /// All five lists are sorted, not only the one just edited, because AddKey does not track
        /// which list it changed.
        /// </summary>
        public void SortKeys()
        {
            keyframes.Sort((a, b) => a.tick.CompareTo(b.tick));
            keyframesNorth.Sort((a, b) => a.tick.CompareTo(b.tick));
            keyframesEast.Sort((a, b) => a.tick.CompareTo(b.tick));
            keyframesSouth.Sort((a, b) => a.tick.CompareTo(b.tick));
            keyframesWest.Sort((a, b) => a.tick.CompareTo(b.tick));
        }

        public MO_RenderAnimKeyframe GetKeyAtTick(int tick, bool directionMode, Rot4 facing)
        {
            List<MO_RenderAnimKeyframe> list = GetKeyframes(directionMode, facing);
            // Returns null when no key starts exactly at this tick; being inside another key's
            // hold does not count.
            return list.FirstOrDefault(k => k.tick == tick);
        }

        /// <summary>
        /// Never makes two keys on the same tick: an existing key at that tick is returned as it
        /// is.
        /// </summary>
        public MO_RenderAnimKeyframe AddKey(int tick, bool directionMode, Rot4 facing)
        {
            List<MO_RenderAnimKeyframe> list = GetKeyframes(directionMode, facing);
            MO_RenderAnimKeyframe found = list.FirstOrDefault(k => k.tick == tick);

            if (found != null)
            {
                return found;
            }

            MO_RenderAnimKeyframe key = new MO_RenderAnimKeyframe(tick);
            // The new key takes the pose the track shows right now at this tick. Sampling runs
            // before the Add, so inserting the key does not change how the animation looks.
            key.data = MO_RenderAnimUtility.EvaluateTrack(this, tick, directionMode, facing);
            list.Add(key);

            SortKeys();
            return key;
        }

        /// <summary>
        /// Deep copy: every keyframe in all five lists is cloned, so the copy can be edited freely.
        /// </summary>
        public MO_RenderAnimTrack Clone()
        {
            return new MO_RenderAnimTrack
            {
                nodeKey = nodeKey,
                nodePath = nodePath,
                usePerFacing = usePerFacing,
                expandedDirections = expandedDirections,
                keyframes = keyframes.Select(k => k.Clone()).ToList(),
                keyframesNorth = keyframesNorth.Select(k => k.Clone()).ToList(),
                keyframesEast = keyframesEast.Select(k => k.Clone()).ToList(),
                keyframesSouth = keyframesSouth.Select(k => k.Clone()).ToList(),
                keyframesWest = keyframesWest.Select(k => k.Clone()).ToList()
            };
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref nodeKey, "nodeKey");
            Scribe_Values.Look(ref nodePath, "nodePath");
            Scribe_Values.Look(ref usePerFacing, "usePerFacing", false);
            Scribe_Values.Look(ref expandedDirections, "expandedDirections", true);

            Scribe_Collections.Look(ref keyframes, "keyframes", LookMode.Deep);
            Scribe_Collections.Look(ref keyframesNorth, "keyframesNorth", LookMode.Deep);
            Scribe_Collections.Look(ref keyframesEast, "keyframesEast", LookMode.Deep);
            Scribe_Collections.Look(ref keyframesSouth, "keyframesSouth", LookMode.Deep);
            Scribe_Collections.Look(ref keyframesWest, "keyframesWest", LookMode.Deep);

            // The Scribe collection lookups leave null when a list node is missing, for example in
            // saves that have no per-facing data, so each list is recreated empty.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (keyframes == null) keyframes = new List<MO_RenderAnimKeyframe>();
                if (keyframesNorth == null) keyframesNorth = new List<MO_RenderAnimKeyframe>();
                if (keyframesEast == null) keyframesEast = new List<MO_RenderAnimKeyframe>();
                if (keyframesSouth == null) keyframesSouth = new List<MO_RenderAnimKeyframe>();
                if (keyframesWest == null) keyframesWest = new List<MO_RenderAnimKeyframe>();
            }
        }
    }

    /// <summary>
    /// A named clip with match filters stored as comma-separated text, a duration, a loop flag and
    /// one track per animated node.
    /// </summary>
    public class MO_RenderAnimClip : IExposable
    {
        public string clipName = "NewRenderAnimation";
        public string defName = "MO_Anim_NewRenderAnimation";
        public string label = "new render animation";
        public int priority = 0;
        /// <summary>
        /// The four Csv fields are stored as raw text here; this class does not split or check
        /// them.
        /// </summary>
        public string jobDefsCsv = "";
        public string hediffDefsCsv = "";
        public string raceDefsCsv = "";
        public string pawnKindsCsv = "";
        public int duration = 60;
        public bool loop = true;
        public List<MO_RenderAnimTrack> tracks = new List<MO_RenderAnimTrack>();

        public MO_RenderAnimClip()
        {
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref clipName, "clipName", "NewRenderAnimation");
            Scribe_Values.Look(ref defName, "defName", "MO_Anim_NewRenderAnimation");
            Scribe_Values.Look(ref label, "label", "new render animation");
            Scribe_Values.Look(ref priority, "priority", 0);
            Scribe_Values.Look(ref jobDefsCsv, "jobDefsCsv", "");
            Scribe_Values.Look(ref hediffDefsCsv, "hediffDefsCsv", "");
            Scribe_Values.Look(ref raceDefsCsv, "raceDefsCsv", "");
            Scribe_Values.Look(ref pawnKindsCsv, "pawnKindsCsv", "");
            Scribe_Values.Look(ref duration, "duration", 60);
            Scribe_Values.Look(ref loop, "loop", true);
            Scribe_Collections.Look(ref tracks, "tracks", LookMode.Deep);

            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (tracks == null)
                {
                    tracks = new List<MO_RenderAnimTrack>();
                }

                // Rebuilds an empty defName from clipName, so a clip named "Sit Down!" becomes
                // "MO_Anim_SitDown".
                if (defName.NullOrEmpty())
                {
                    defName = "MO_Anim_" + MakeSafeDefName(clipName);
                }
            }
        }

        /// <summary>
        /// Keeps only letters, digits and underscores. char.IsLetterOrDigit also accepts non-Latin
        /// letters, so such letters stay in the result. An input with no allowed characters gives
        /// the same fallback name as an empty input.
        /// </summary>
        private static string MakeSafeDefName(string raw)
        {
            if (raw.NullOrEmpty())
            {
                return "NewRenderAnimation";
            }

            string s = "";

            foreach (char c in raw)
            {
                if (char.IsLetterOrDigit(c) || c == '_')
                {
                    s += c;
                }
            }

            return s.NullOrEmpty() ? "NewRenderAnimation" : s;
        }
    }

    /// <summary>
    /// A plain holder that pairs a render node with its tree depth, path and key.
    /// </summary>
    public class MO_RenderAnimNodeView
    {
        public PawnRenderNode node;
        public int depth;
        public string path;
        public string key;
    }
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.GetGizmos))]
    public static class Patch_Pawn_GetGizmos_RenderAnimationEditor
    {
        /// <summary>
        /// Passes through every gizmo the game produced and then appends the editor button, so
        /// existing buttons keep their order.
        /// </summary>
        public static IEnumerable<Gizmo> Postfix(
            IEnumerable<Gizmo> __result,
            Pawn __instance)
        {
            foreach (Gizmo gizmo in __result)
            {
                yield return gizmo;
            }

            yield return new Command_Action
            {
                defaultLabel = "MO_RenderAnimation_EditorGizmoLabel".Translate(),
                defaultDesc = "MO_RenderAnimation_EditorGizmoDesc".Translate(),
                icon = ContentFinder<Texture2D>.Get(MO_SettingsUtility.JoinTexPath("ContextMenu", "OpenEditor.png"), false),
                action = delegate
                {
                    // The controller is created on demand here, so opening the editor can add a
                    // pose hediff to a pawn that had none.
                    Hediff_PawnPoseController ctrl = PawnPoseUtility.GetPoseController(__instance, createIfMissing: true);
                    Find.WindowStack.Add(new Dialog_RenderAnimationEditor(__instance, ctrl));
                }
            };
        }
    }
    public static class MO_RenderAnimUtility
    {
        /// <summary>
        /// A null source gives a fresh default pose rather than null, so callers can always write
        /// to the result. The fields are copied by value because Unity vectors are structs.
        /// </summary>
        public static PawnPoseDirectionalData CloneData(PawnPoseDirectionalData source)
        {
            if (source == null)
            {
                return new PawnPoseDirectionalData();
            }

            return new PawnPoseDirectionalData
            {
                angle = source.angle,
                offset = source.offset,
                scale = source.scale,
                pivotOffset = source.pivotOffset,
                layerOffset = source.layerOffset
            };
        }

        /// <summary>
        /// Writes into an existing instance so that other holders of that reference see the change.
        /// It does nothing when either side is null.
        /// </summary>
        public static void CopyData(PawnPoseDirectionalData from, PawnPoseDirectionalData to)
        {
            if (from == null || to == null) return;

            to.angle = from.angle;
            to.offset = from.offset;
            to.scale = from.scale;
            to.pivotOffset = from.pivotOffset;
            to.layerOffset = from.layerOffset;
        }

        /// <summary>
        /// Unlike CloneData, this returns null for a null source, and CloneNodes then drops those
        /// entries.
        /// </summary>
        public static PawnPoseNodeData CloneNode(PawnPoseNodeData source)
        {
            if (source == null)
            {
                return null;
            }

            return new PawnPoseNodeData(source.nodeKey)
            {
                enabled = source.enabled,
                hidden = source.hidden,
                overrideFacing = source.overrideFacing,
                facing = source.facing,
                usePerFacing = source.usePerFacing,
                common = CloneData(source.common),
                north = CloneData(source.north),
                east = CloneData(source.east),
                south = CloneData(source.south),
                west = CloneData(source.west),
                overrideShaderType = source.overrideShaderType,
                shaderTypeDef = source.shaderTypeDef
            };
        }

        /// <summary>
        /// Null entries in the source are skipped, so the result can be shorter than the source.
        /// </summary>
        public static List<PawnPoseNodeData> CloneNodes(List<PawnPoseNodeData> source)
        {
            if (source == null)
            {
                return new List<PawnPoseNodeData>();
            }

            return source
                .Select(CloneNode)
                .Where(n => n != null)
                .ToList();
        }

        /// <summary>
        /// Samples a track at a possibly fractional tick and always returns a new object. Before
        /// the first key it returns the first pose, and after the last key's hold it returns the
        /// last pose. It does not wrap for looping, so the caller must reduce the tick into the
        /// clip's range.
        /// </summary>
        public static PawnPoseDirectionalData EvaluateTrack(MO_RenderAnimTrack track, float tick, bool directionMode = false, Rot4 facing = default)
        {
            if (track == null)
            {
                return new PawnPoseDirectionalData();
            }

            List<MO_RenderAnimKeyframe> list = track.GetKeyframes(directionMode, facing);

            if (list == null || list.Count == 0)
            {
                return new PawnPoseDirectionalData();
            }

            // Sorts the track's own list in place, because the scan below requires ascending
            // ticks.
            list.Sort((a, b) => a.tick.CompareTo(b.tick));

            if (list.Count == 1)
            {
                return CloneData(list[0].data);
            }

            if (tick <= list[0].tick)
            {
                return CloneData(list[0].data);
            }

            for (int i = 0; i < list.Count; i++)
            {
                MO_RenderAnimKeyframe a = list[i];
                // The hold range is inclusive at both ends. A key at tick 0 with length 10 covers
                // ticks 0 through 10.
                int aEnd = a.tick + Mathf.Max(1, a.length);

                // Earlier keys are tested first, so when a hold runs past the next key's start,
                // the earlier key wins inside its hold.
                if (tick >= a.tick && tick <= aEnd)
                {
                    return CloneData(a.data);
                }

                if (i < list.Count - 1)
                {
                    MO_RenderAnimKeyframe b = list[i + 1];

                    if (tick < b.tick)
                    {
                        if (tick <= aEnd)
                        {
                            return CloneData(a.data);
                        }

                        // Blending runs from the end of a's hold to the start of b. With a at tick
                        // 0, length 10, and b at tick 30, tick 20 gives (20 - 10) / 20 = 0.5.
                        float durationBetween = b.tick - aEnd;
                        float t = durationBetween > 0f
                            ? (tick - aEnd) / durationBetween
                            : 1f;

                        return Lerp(a.data, b.data, Mathf.Clamp01(t));
                    }
                }
            }

            return CloneData(list[list.Count - 1].data);
        }

        /// <summary>
        /// Each field is blended linearly and on its own, with a missing side treated as the
        /// default pose. Angle uses plain Mathf.Lerp, so 350 to 10 passes through 180 instead of
        /// taking the short way through 0.
        /// </summary>
        public static PawnPoseDirectionalData Lerp(PawnPoseDirectionalData a, PawnPoseDirectionalData b, float t)
        {
            if (a == null) a = new PawnPoseDirectionalData();
            if (b == null) b = new PawnPoseDirectionalData();

            return new PawnPoseDirectionalData
            {
                offset = Vector3.Lerp(a.offset, b.offset, t),
                pivotOffset = Vector2.Lerp(a.pivotOffset, b.pivotOffset, t),
                scale = Vector2.Lerp(a.scale, b.scale, t),
                angle = Mathf.Lerp(a.angle, b.angle, t),
                layerOffset = Mathf.Lerp(a.layerOffset, b.layerOffset, t)
            };
        }
    }
}
