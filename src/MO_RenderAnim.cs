/*
 * Defines animation clips as defs and plays them on pawns by rewriting pose-controller nodes every
 * tick. A clip holds timed tracks plus filters: race and pawn kind, condition tags that must all
 * pass, and job or hediff lists of which any one must match. MO_RenderAnimRuntime keeps one active
 * entry per pawn ID. Play snapshots the controller's nodes, Apply restores that snapshot and
 * writes each track's evaluated pose on top at the clip's current time, and Stop puts the snapshot
 * back and drops the entry. A Harmony postfix on Pawn.Tick calls TickPawn, which keeps manually
 * played clips running and otherwise chooses an auto clip by highest priority and weighted chance,
 * switching only after the running clip's minimum play time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace BRAVINOR
{
    public class RenderNodeView
    {
        public PawnRenderNode node;

        public int depth;
        public string path;
        public string key;
    }
    public class MO_RenderAnimClipDef : Def
    {
        /// <summary>
        /// Length in game ticks. Apply floors it at 1, and loop decides whether time wraps around
        /// or ends at this value.
        /// </summary>
        public int duration = 60;
        public bool loop = true;

        /// <summary>
        /// Tags are trimmed and lowercased before matching, and every non-empty tag must pass. An
        /// unrecognized tag always fails, so one such tag keeps the clip from matching at all.
        /// </summary>
        public List<string> conditionTags;

        /// <summary>
        /// Null or empty means any race or kind is accepted; otherwise the pawn's def or kindDef
        /// must be in the list.
        /// </summary>
        public List<ThingDef> raceDefs;
        public List<PawnKindDef> pawnKinds;

        /// <summary>
        /// MatchesAutoCondition reads the sets below, which ResolveReferences copies from these
        /// lists. A clip with neither list non-empty is left out of automatic selection entirely.
        /// </summary>
        public List<JobDef> jobDefs;
        public List<HediffDef> hediffDefs;

        /// <summary>
        /// Among matching auto clips, only those with the highest priority compete. randomWeight
        /// then splits the chance between them, with weights below 0.01 counted as 0.01.
        /// </summary>
        public int priority = 0;
        public float randomWeight = 1f;
        public string selectionGroup = "Main";
        /// <summary>
        /// Ticks an auto-started clip must run before TickPawn may replace or stop it; the value is
        /// floored at 1.
        /// </summary>
        public int minPlayTicks = 60;

        public List<MO_RenderAnimTrack> tracks = new List<MO_RenderAnimTrack>();

        /// <summary>
        /// Built from the lists during ResolveReferences and not saved.
        /// </summary>
        [Unsaved(false)]
        public HashSet<JobDef> jobDefSet = new HashSet<JobDef>();

        [Unsaved(false)]
        public HashSet<HediffDef> hediffDefSet = new HashSet<HediffDef>();

        /// <summary>
        /// A missing or empty tag list passes any live pawn. Example: the tags " Night " and
        /// "outdoors" become "night" and "outdoors", and the pawn must meet both.
        /// </summary>
        public bool ConditionsPass(Pawn pawn)
        {
            if (pawn == null ||
                pawn.Destroyed ||
                pawn.Dead)
            {
                return false;
            }

            if (
                conditionTags == null ||
                conditionTags.Count == 0
            )
            {
                return true;
            }

            foreach (
                string tag in conditionTags
            )
            {
                if (tag.NullOrEmpty())
                {
                    continue;
                }

                string normalized =
                    tag.Trim().ToLowerInvariant();

                if (
                    !ConditionPass(
                        pawn,
                        normalized
                    )
                )
                {
                    return false;
                }
            }

            return true;
        }

        private bool ConditionPass(
            Pawn pawn,
            string tag
        )
        {
            // Null for a pawn that is not on a map, which makes the roof and weather tags fail.
            Map map =
                pawn.Map;

            switch (tag)
            {
                case "moving":
                    return
                        pawn.pather != null &&
                        pawn.pather.Moving;

                case "standing":
                    // The pawn must be both not downed and in standing posture.
                    return
                        !pawn.Downed &&
                        pawn.GetPosture() ==
                        PawnPosture.Standing;

                case "downed":
                    return pawn.Downed;

                case "drafted":
                    return pawn.Drafted;

                case "notdrafted":
                    return !pawn.Drafted;

                case "combat":
                    return
                        pawn.mindState != null &&
                        pawn.mindState.enemyTarget != null;

                // Indoors means the pawn's cell is roofed. An off-map pawn is neither indoors nor
                // outdoors.
                case "indoors":
                    return
                        map != null &&
                        pawn.Position.Roofed(map);

                case "outdoors":
                    return
                        map != null &&
                        !pawn.Position.Roofed(map);

                case "rain":
                    // Rain counts above a rain rate of 0.1, and snow counts when the current
                    // weather's snow rate is above 0.01.
                    return
                        map != null &&
                        map.weatherManager != null &&
                        map.weatherManager.RainRate >
                        0.1f;

                case "snow":
                    return
                        map != null &&
                        map.weatherManager != null &&
                        map.weatherManager.curWeather != null &&
                        map.weatherManager.curWeather.snowRate > 0.01f;

                case "night":
                {
                    // Hour of day at the pawn's location. Night is 20:00 to 05:59 and day is 06:00
                    // to 19:59, so exactly one of the two holds.
                    int hour =
                        GenLocalDate.HourOfDay(pawn);

                    return
                        hour < 6 ||
                        hour >= 20;
                }

                case "day":
                {
                    int hour =
                        GenLocalDate.HourOfDay(pawn);

                    return
                        hour >= 6 &&
                        hour < 20;
                }

                default:
                    return false;
            }
        }

        public override void ResolveReferences()
        {
            base.ResolveReferences();

            // The sets are cleared first so a second resolve does not keep stale entries. Null
            // entries in the lists are skipped.
            jobDefSet.Clear();
            hediffDefSet.Clear();

            if (jobDefs != null)
            {
                foreach (JobDef def in jobDefs)
                {
                    if (def != null)
                    {
                        jobDefSet.Add(def);
                    }
                }
            }

            if (hediffDefs != null)
            {
                foreach (HediffDef def in hediffDefs)
                {
                    if (def != null)
                    {
                        hediffDefSet.Add(def);
                    }
                }
            }

            // Ensures tracks is non-null so Apply can iterate it without a check. Each track's
            // keys are sorted once here at load.
            if (tracks == null)
            {
                tracks =
                    new List<MO_RenderAnimTrack>();
            }

            foreach (
                MO_RenderAnimTrack track in tracks
            )
            {
                if (track != null)
                {
                    track.SortKeys();
                }
            }
        }

        public bool CanApplyTo(Pawn pawn)
        {
            if (pawn == null || pawn.Dead || pawn.Destroyed)
            {
                return false;
            }

            // pawn.def is the pawn's race ThingDef.
            if (
                raceDefs != null &&
                raceDefs.Count > 0 &&
                !raceDefs.Contains(pawn.def)
            )
            {
                return false;
            }

            if (
                pawnKinds != null &&
                pawnKinds.Count > 0 &&
                !pawnKinds.Contains(pawn.kindDef)
            )
            {
                return false;
            }

            return true;
        }

        public bool MatchesAutoCondition(Pawn pawn)
        {
            if (!CanApplyTo(pawn))
            {
                return false;
            }

            if (!ConditionsPass(pawn))
            {
                return false;
            }

            // Either set can make the clip match. The current job's def is checked first, then
            // each hediff def against the pawn's hediffs. Example: jobs {A} and hediffs {B} match
            // a pawn doing A or one carrying B, and fail a pawn with neither.
            Job curJob = pawn.jobs?.curJob;
            JobDef jobDef = curJob?.def;

            bool hasAnyCondition = false;

            if (
                jobDefSet != null &&
                jobDefSet.Count > 0
            )
            {
                hasAnyCondition = true;

                if (
                    jobDef != null &&
                    jobDefSet.Contains(jobDef)
                )
                {
                    return true;
                }
            }

            if (
                hediffDefSet != null &&
                hediffDefSet.Count > 0
            )
            {
                hasAnyCondition = true;

                if (
                    pawn.health?.hediffSet != null
                )
                {
                    foreach (
                        HediffDef def in
                        hediffDefSet
                    )
                    {
                        if (
                            pawn.health.hediffSet.GetFirstHediffOfDef(
                                def
                            ) != null
                        )
                        {
                            return true;
                        }
                    }
                }
            }

            // True only when both sets are empty, so the clip rests on the filters and tags alone.
            // This can happen for a clip whose lists held only null entries, because AutoClips
            // tests the lists rather than the sets.
            return !hasAnyCondition;
        }
    }

    public static class MO_RenderAnimRuntime
    {
        /// <summary>
        /// One running clip on one pawn. backupNodes is the pose from before the clip started;
        /// Apply rebuilds from it every tick and Stop restores it.
        /// </summary>
        private sealed class ActiveAnim
        {
            public MO_RenderAnimClipDef clip;
            public int startTick;
            public bool autoStarted;
            public List<PawnPoseNodeData> backupNodes;

            public int LastedTicks =>
                Find.TickManager.TicksGame - startTick;
        }

        /// <summary>
        /// Keyed by thingIDNumber, with at most one active clip per pawn. Entries are removed only
        /// by Stop.
        /// </summary>
        private static readonly
        Dictionary<int, ActiveAnim>
        activeByPawn =
            new Dictionary<int, ActiveAnim>();

        /// <summary>
        /// The four facings that per-facing tracks are evaluated for.
        /// </summary>
        private static readonly Rot4[]
        AllFacings =
        {
            Rot4.North,
            Rot4.East,
            Rot4.South,
            Rot4.West
        };

        private static List<MO_RenderAnimClipDef>
        cachedAutoClips;

        private static
        List<MO_RenderAnimClipDef>
        AutoClips
        {
            get
            {
                // Built on first access and kept afterwards, so defs added later are not seen.
                // Only clips with a non-empty job or hediff list qualify, so clips filtered by
                // tags alone never auto-start. OrderByDescending is stable, so clips with equal
                // priority keep database order.
                if (cachedAutoClips == null)
                {
                    cachedAutoClips =
                        DefDatabase<
                            MO_RenderAnimClipDef
                        >
                        .AllDefsListForReading
                        .Where(x =>
                            (
                                x.jobDefs != null &&
                                x.jobDefs.Count > 0
                            ) ||
                            (
                                x.hediffDefs != null &&
                                x.hediffDefs.Count > 0
                            )
                        )
                        .OrderByDescending(x =>
                            x.priority
                        )
                        .ToList();
                }

                return cachedAutoClips;
            }
        }

        public static void Play(
            Pawn pawn,
            MO_RenderAnimClipDef clip,
            bool autoStarted = false
        )
        {
            if (pawn == null || clip == null)
            {
                return;
            }

            // Requested with true, as in Apply, while Stop passes false. If there is no
            // controller, nothing is recorded.
            Hediff_PawnPoseController poseController =
                pawn.GetPoseController(true);

            if (poseController == null)
            {
                return;
            }

            // The backup is taken from the nodes as they stand now. Replacing an existing entry
            // does not call Stop first, which is why TickPawn stops an old auto clip before
            // playing a new one, keeping the old clip's pose out of the backup.
            ActiveAnim anim =
                new ActiveAnim
                {
                    clip = clip,
                    startTick =
                        Find.TickManager.TicksGame,
                    autoStarted = autoStarted,
                    backupNodes =
                        MO_RenderAnimUtility.CloneNodes(
                            poseController.nodes
                        )
                };

            activeByPawn[pawn.thingIDNumber] =
                anim;

            // Applied at once so the pose shows on the tick the clip starts.
            Apply(
                pawn,
                anim
            );
        }

        public static void Stop(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            if (
                !activeByPawn.TryGetValue(
                    pawn.thingIDNumber,
                    out ActiveAnim anim
                )
            )
            {
                return;
            }

            Hediff_PawnPoseController poseController =
                pawn.GetPoseController(false);

            if (poseController != null)
            {
                // Restores the pre-clip pose. The entry is removed below even when the controller
                // is gone.
                poseController.nodes =
                    MO_RenderAnimUtility.CloneNodes(
                        anim.backupNodes
                    );

                DirtyPawn(pawn);
            }

            activeByPawn.Remove(
                pawn.thingIDNumber
            );
        }

        public static void TickPawn(Pawn pawn)
        {
            if (
                pawn == null ||
                pawn.Destroyed ||
                pawn.Dead
            )
            {
                return;
            }

            int id = pawn.thingIDNumber;

            activeByPawn.TryGetValue(
                id,
                out ActiveAnim active
            );

            // A manually played clip takes precedence, and auto selection is skipped entirely
            // until it is stopped.
            if (
                active != null &&
                !active.autoStarted
            )
            {
                Apply(pawn, active);
                return;
            }

            // Re-evaluated every tick, even while an auto clip runs. Because ties are rolled again
            // each time, a different pick among clips of equal priority can also end the current
            // one.
            MO_RenderAnimClipDef wanted =
                FindAutoClip(pawn);

            if (
                active != null &&
                active.autoStarted
            )
            {
                // Example: with minPlayTicks 60 and startTick 1000, the clip is kept through tick
                // 1059 even if it no longer matches. From tick 1060 on, a null or different pick
                // stops it. A clip that is still picked keeps running.
                bool minTimeDone =
                    active.LastedTicks >=
                    Mathf.Max(
                        1,
                        active.clip.minPlayTicks
                    );

                if (
                    minTimeDone &&
                    (
                        wanted == null ||
                        wanted != active.clip
                    )
                )
                {
                    Stop(pawn);
                    active = null;
                }
            }

            if (
                active == null &&
                wanted != null
            )
            {
                Play(
                    pawn,
                    wanted,
                    true
                );

                // Read back from the dictionary because Play returns without adding an entry when
                // the pawn has no pose controller.
                activeByPawn.TryGetValue(
                    id,
                    out active
                );
            }

            // On the tick a clip starts, Play has already applied it, so the same pose is written
            // twice at time 0.
            if (active != null)
            {
                Apply(pawn, active);
            }
        }

        private static
        MO_RenderAnimClipDef
        FindAutoClip(Pawn pawn)
        {
            // Example: matches with priorities 5, 5 and 2 leave the two priority-5 clips as
            // candidates.
            List<MO_RenderAnimClipDef> matched =
                AutoClips
                .Where(x =>
                    x.MatchesAutoCondition(
                        pawn
                    )
                )
                .ToList();

            if (matched.Count == 0)
            {
                return null;
            }

            int maxPriority =
                matched.Max(x =>
                    x.priority
                );

            List<MO_RenderAnimClipDef> candidates =
                matched
                .Where(x =>
                    x.priority ==
                    maxPriority
                )
                .ToList();

            return WeightedRandom(
                candidates
            );
        }

        private static
        MO_RenderAnimClipDef
        WeightedRandom(
            List<MO_RenderAnimClipDef> clips
        )
        {
            if (
                clips == null ||
                clips.Count == 0
            )
            {
                return null;
            }

            // Weights are floored at 0.01, so a zero or negative weight still has a small chance
            // and the total is never zero. Example: weights 3 and 1 give a total of 4. A roll of
            // 2.5 falls within the first clip's running sum of 3, and a roll of 3.5 reaches the
            // second at 4.
            float total =
                0f;

            foreach (MO_RenderAnimClipDef clip in clips)
            {
                total +=
                    Mathf.Max(
                        0.01f,
                        clip.randomWeight
                    );
            }

            float roll =
                Rand.Value * total;

            float current =
                0f;

            foreach (MO_RenderAnimClipDef clip in clips)
            {
                current +=
                    Mathf.Max(
                        0.01f,
                        clip.randomWeight
                    );

                if (roll <= current)
                {
                    return clip;
                }
            }

            // Reached only if float rounding leaves the roll above the final running sum.
            return
                clips[clips.Count - 1];
        }

        private static void Apply(
            Pawn pawn,
            ActiveAnim active
        )
        {
            if (
                pawn == null ||
                active == null ||
                active.clip == null
            )
            {
                return;
            }

            Hediff_PawnPoseController poseController =
                pawn.GetPoseController(true);

            if (poseController == null)
            {
                return;
            }

            int lasted =
                active.LastedTicks;

            // Time is counted in ticks since the start. Looping wraps it: duration 60 at 130 ticks
            // gives 10. A non-looping clip plays up to and including time = duration. After that,
            // an auto-started clip holds its last pose until TickPawn replaces it, and a manual
            // clip stops and restores the backup.
            int duration =
                Mathf.Max(
                    1,
                    active.clip.duration
                );

            float time;

            if (active.clip.loop)
            {
                time = lasted % duration;
            }
            else
            {
                if (lasted > duration)
                {
                    if (active.autoStarted)
                    {
                        time = duration;
                    }
                    else
                    {
                        Stop(pawn);
                        return;
                    }
                }
                else
                {
                    time = lasted;
                }
            }

            // Each tick starts from the pre-clip pose, so nodes without a track revert to it and
            // track values replace earlier ones instead of building up.
            poseController.nodes =
                MO_RenderAnimUtility.CloneNodes(
                    active.backupNodes
                );

            foreach (
                MO_RenderAnimTrack track in
                active.clip.tracks
            )
            {
                // Tracks with no node key are skipped. The node is created if missing and then
                // enabled, so a track can pose a node the base pose did not contain.
                if (
                    track == null ||
                    track.nodeKey.NullOrEmpty()
                )
                {
                    continue;
                }

                PawnPoseNodeData node =
                    poseController.GetOrCreateNode(
                        track.nodeKey
                    );

                node.enabled = true;

                // A per-facing track is evaluated once for each of the four facings into that
                // facing's data. Otherwise one evaluation, with South passed as the facing, fills
                // the shared common data.
                if (track.usePerFacing)
                {
                    node.usePerFacing = true;

                    foreach (Rot4 facing in AllFacings)
                    {
                        PawnPoseDirectionalData data =
                            MO_RenderAnimUtility.EvaluateTrack(
                                track,
                                time,
                                true,
                                facing
                            );

                        MO_RenderAnimUtility.CopyData(
                            data,
                            node.DataFor(facing)
                        );
                    }
                }
                else
                {
                    node.usePerFacing = false;

                    PawnPoseDirectionalData data =
                        MO_RenderAnimUtility.EvaluateTrack(
                            track,
                            time,
                            false,
                            Rot4.South
                        );

                    MO_RenderAnimUtility.CopyData(
                        data,
                        node.common
                    );
                }
            }

            DirtyPawn(pawn);
        }

        /// <summary>
        /// Marks the render tree and the pawn's atlas frame set dirty so that rendering picks up
        /// the new node values.
        /// </summary>
        private static void DirtyPawn(Pawn pawn)
        {
            if (
                pawn?.Drawer?.renderer?.renderTree !=
                null
            )
            {
                pawn
                    .Drawer
                    .renderer
                    .renderTree
                    .SetDirty();
            }

            GlobalTextureAtlasManager
                .TryMarkPawnFrameSetDirty(
                    pawn
                );
        }
    }

    /// <summary>
    /// Harmony resolves the target through TargetMethod, here Pawn.Tick, and runs Postfix after
    /// each call. So every ticking pawn goes through TickPawn, and unless a manual clip is active,
    /// that includes a full scan of AutoClips.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    public static class Patch_Pawn_Tick_RenderAnimRuntime
    {
        public static
        System.Reflection.MethodBase
        TargetMethod()
        {
            return HarmonyLib.AccessTools.Method(
                typeof(Pawn),
                nameof(Pawn.Tick)
            );
        }

        public static void Postfix(
            Pawn __instance
        )
        {
            MO_RenderAnimRuntime.TickPawn(
                __instance
            );
        }
    }
}
