/*
 * Edits a clip of per-render-node keyframe tracks and plays it back on a live pawn through its
 * pose controller. DoWindowContents redraws the toolbar, track list, portrait preview, property
 * panel and timeline on every call. Every edit that touches the clip or the playhead ends in
 * ApplyToRuntime. That method rebuilds pose.nodes from backupNodes, writes each track's value at
 * playTick into it, and then marks the pawn's renderers dirty. Four selection fields are shared by
 * the panels and resolved to one key list by CurrentKeyList: the track index, whether a facing
 * child row is selected, which facing, and the key index. Clips are written out as Def XML with a
 * StringBuilder and read back with XmlDocument, and PreClose restores the backed-up pose unless
 * the user chose to keep it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Xml;
using HarmonyLib;
using UnityEngine;
using Verse;
using RimWorld;
using Verse.AI;

namespace BRAVINOR
{



    /// <summary>
    /// Editor window that holds all clip, selection, playback and preview state in instance fields.
    /// Playback in DoWindowContents advances playTick by one per repaint of the window, not per game
    /// tick.
    /// </summary>
    public class Dialog_RenderAnimationEditor : Window
    {
        // ================= UI =================

        public override Vector2 InitialSize => new Vector2(1380f, 900f);
        protected override float Margin => 10f;

        // ================= Colors =================

        public static readonly Color C_Bg = new Color(0.075f, 0.082f, 0.094f);
        public static readonly Color C_Panel = new Color(0.105f, 0.115f, 0.132f);
        public static readonly Color C_Header = new Color(0.145f, 0.158f, 0.182f);
        public static readonly Color C_Border = new Color(0.245f, 0.265f, 0.300f);
        public static readonly Color C_Accent = new Color(0.420f, 0.820f, 0.760f);
        public static readonly Color C_AccentDim = new Color(0.180f, 0.400f, 0.430f);
        public static readonly Color C_Row0 = new Color(0.112f, 0.122f, 0.138f);
        public static readonly Color C_Row1 = new Color(0.092f, 0.102f, 0.118f);
        public static readonly Color C_Dim = new Color(0.580f, 0.620f, 0.670f);
        public static readonly Color C_Kf = new Color(0.980f, 0.740f, 0.250f);
        public static readonly Color C_KfSel = new Color(1.000f, 0.380f, 0.220f);
        public static readonly Color C_Playhead = new Color(1.000f, 0.270f, 0.340f);

        // ================= Runtime =================

        private Pawn pawn;
        /// <summary>
        /// Pose controller whose nodes list is overwritten on every ApplyToRuntime call. It can
        /// still be null if GetPoseController returned none, and DoWindowContents then closes the
        /// window.
        /// </summary>
        private Hediff_PawnPoseController pose;
        /// <summary>
        /// Baseline the animation is layered on. It is taken once in the constructor and again when
        /// the keep-pose button is pressed. ApplyToRuntime starts from it every time, and PreClose
        /// puts it back.
        /// </summary>
        private List<PawnPoseNodeData> backupNodes;

        /// <summary>
        /// The clip being edited. NewClip and ImportXmlFrom replace it as a whole, so nothing
        /// should keep a reference to an old clip or its tracks.
        /// </summary>
        private MO_RenderAnimClip clip = new MO_RenderAnimClip();
        /// <summary>
        /// Flat depth-first list of the pawn's render tree, rebuilt by RefreshNodeViews and read
        /// only by ShowNodePicker.
        /// </summary>
        private List<MO_RenderAnimNodeView> nodeViews = new List<MO_RenderAnimNodeView>();

        private Vector2 trackScroll;
        private Vector2 propertyScroll;
        /// <summary>Text typed into each slider's value box, by row label, with the value it gave.</summary>
        private readonly Dictionary<string, (string text, float value)> typedTexts = new Dictionary<string, (string text, float value)>();
        /// <summary>
        /// Timeline scroll position. The ruler and the name column are drawn outside the scroll
        /// view, so they subtract this value by hand to stay aligned with the scrolled rows.
        /// </summary>
        private Vector2 timelineScroll;

        /// <summary>
        /// Real time of the last left click on a per-facing parent row in the timeline. A second
        /// click within 0.35 s toggles that track's expansion.
        /// </summary>
        private float lastClickTime;

        /// <summary>
        /// -1 means no track; SelectedTrack also treats any out-of-range value as none.
        /// </summary>
        private int selectedTrackIndex = -1;
        /// <summary>
        /// Index into the list CurrentKeyList returns. It is reset to -1 or recomputed with IndexOf
        /// whenever that list or the selected row may change.
        /// </summary>
        private int selectedKeyIndex = -1;
        /// <summary>
        /// True when a facing child row (North/East/South/West) is selected rather than the track's
        /// own row.
        /// </summary>
        private bool selectedDirectionRow = false;
        /// <summary>
        /// Only consulted when selectedDirectionRow is true, but it is always written together with
        /// the other selection fields.
        /// </summary>
        private Rot4 selectedDirection = Rot4.South;

        /// <summary>
        /// Playhead position in ticks, kept within 0..clip.duration. It is fractional only after a
        /// ruler click; buttons and keys move it in whole ticks. Key placement rounds it, while
        /// evaluation receives it unrounded.
        /// </summary>
        private float playTick = 0f;
        private bool isPlaying = false;

        /// <summary>
        /// Preview camera settings passed to PortraitsCache. They are not part of the clip and are
        /// never exported.
        /// </summary>
        private Rot4 previewFacing = Rot4.South;
        private float previewScale = 1f;
        private float previewOffsetX = 0f;
        private float previewOffsetZ = 0f;

        /// <summary>
        /// Set by the keep-pose button so PreClose leaves the animated pose on the pawn.
        /// </summary>
        private bool keepCurrentPoseOnClose = false;
        /// <summary>
        /// Timeline zoom in pixels per tick. The mouse wheel keeps it within 2..40, and the ruler's
        /// tick step is chosen from it.
        /// </summary>
        private float timelinePixelsPerTick = 10f;

        /// <summary>
        /// Reflection handle to the render tree's private rootNode field. RefreshNodeViews uses ?.
        /// on it, so a missing field simply yields no nodes.
        /// </summary>
        private static readonly FieldInfo RootNodeField =
    AccessTools.Field(typeof(PawnRenderTree), "rootNode");

        /// <summary>
        /// Reflection handle to a render node's children array, used by TraverseNode to walk the
        /// tree.
        /// </summary>
        private static readonly FieldInfo ChildrenField =
            AccessTools.Field(typeof(PawnRenderNode), "children");

        /// <summary>
        /// Fixed order of the four child rows under an expanded per-facing track, and the order in
        /// which ApplyToRuntime evaluates facings.
        /// </summary>
        private static readonly Rot4[] AllFacings =
        {
    Rot4.North,
    Rot4.East,
    Rot4.South,
    Rot4.West
};

        /// <summary>
        /// Bounds-checked lookup, so a stale index left after a track is removed gives null instead
        /// of throwing.
        /// </summary>
        private MO_RenderAnimTrack SelectedTrack
        {
            get
            {
                if (clip?.tracks == null) return null;
                if (selectedTrackIndex < 0 || selectedTrackIndex >= clip.tracks.Count) return null;
                return clip.tracks[selectedTrackIndex];
            }
        }

        /// <summary>
        /// Resolves through CurrentKeyList, so it is null whenever a per-facing track's parent row
        /// is selected, even if selectedKeyIndex is set.
        /// </summary>
        private MO_RenderAnimKeyframe SelectedKey
        {
            get
            {
                List<MO_RenderAnimKeyframe> list = CurrentKeyList();
                if (list == null) return null;
                if (selectedKeyIndex < 0 || selectedKeyIndex >= list.Count) return null;
                return list[selectedKeyIndex];
            }
        }

        // ================= 构造 =================

        public Dialog_RenderAnimationEditor(Pawn pawn, Hediff_PawnPoseController pose)
        {
            // pose falls back to fetching or creating the controller on the pawn. The backup is
            // taken before any animation is applied, so closing without keeping restores the pose
            // the pawn had when the editor opened.
            this.pawn = pawn;
            this.pose = pose ?? PawnPoseUtility.GetPoseController(pawn, createIfMissing: true);
            this.backupNodes = this.pose != null ? MO_RenderAnimUtility.CloneNodes(this.pose.nodes) : new List<PawnPoseNodeData>();

            // Enter and Escape do not close the editor, the game keeps running, and clicks outside
            // the window still reach the map; only the close button ends the session.
            doCloseX = true;
            draggable = true;
            resizeable = true;
            forcePause = false;
            absorbInputAroundWindow = false;
            closeOnAccept = false;
            closeOnCancel = false;
            onlyOneOfTypeAllowed = true;
            optionalTitle = "渲染动画编辑器 - " + (pawn?.LabelShortCap ?? "???");

            // The node list is built first, and the empty clip is applied so the pose starts out
            // equal to the backup.
            RefreshNodeViews();
            ApplyToRuntime();
        }

        // ================= 窗口绘制 =================

        public override void DoWindowContents(Rect inRect)
        {
            // The editor closes itself when the pawn is gone or destroyed, since every panel below
            // dereferences pawn and pose.
            if (pawn == null || pawn.Destroyed || pose == null)
            {
                Close(doCloseSound: true);
                return;
            }

            Widgets.DrawBoxSolid(inRect, C_Bg);

            // Fixed strip sizes; the centre preview takes the rest. With the initial 1380x900 size
            // less a 10 px margin on each side, inRect is 1360x880. That gives topH = 880 - 42 -
            // 260 - 16 = 562 and a preview width of 1360 - 270 - 360 - 16 = 714.
            float toolbarH = 42f;
            float gap = 8f;
            float timelineH = 260f;
            float rightW = 360f;
            float leftW = 270f;

            Rect toolbarRect = new Rect(0f, 0f, inRect.width, toolbarH);
            DrawToolbar(toolbarRect);

            float topY = toolbarH + gap;
            float topH = inRect.height - toolbarH - timelineH - gap * 2f;

            Rect leftRect = new Rect(0f, topY, leftW, topH);
            PanelFrame(leftRect, "轨道 / 渲染节点");
            DrawTrackPanel(PanelInner(leftRect));

            Rect rightRect = new Rect(inRect.width - rightW, topY, rightW, topH);
            PanelFrame(rightRect, "关键帧属性");
            DrawPropertyPanel(PanelInner(rightRect));

            Rect previewRect = new Rect(leftW + gap, topY, inRect.width - leftW - rightW - gap * 2f, topH);
            PanelFrame(previewRect, "预览");
            DrawPawnPreview(PanelInner(previewRect));

            Rect timelineRect = new Rect(0f, inRect.height - timelineH, inRect.width, timelineH);
            // The panel title shows the rounded playhead, so a fractional playTick of 12.6 is
            // displayed as 13.
            PanelFrame(timelineRect, "时间线  Tick " + Mathf.RoundToInt(playTick) + "/" + clip.duration);
            DrawTimeline(PanelInner(timelineRect));

            // Hotkeys are handled after the widgets, so a focused text field takes its keys first.
            HandleHotkeys();

            // Playback step, taken once per repaint (once per drawn frame), not on the other GUI
            // events of the frame. Because only a value above duration wraps, the tick equal to
            // duration is shown as a frame. For duration 60 with loop on, the tick goes 59 → 60 →
            // 61 → 0; with loop off it stops at 60 and clears isPlaying. ApplyToRuntime runs on
            // every step, so the pose follows the playhead.
            if (isPlaying && Event.current.type == EventType.Repaint)
            {
                playTick += 1f;
                if (playTick > clip.duration)
                {
                    if (clip.loop) playTick = 0f;
                    else
                    {
                        playTick = clip.duration;
                        isPlaying = false;
                    }
                }
                ApplyToRuntime();
            }
        }

        // ================= 顶部工具栏 =================

        private void DrawToolbar(Rect rect)
        {
            // Left-hand items advance an x cursor from the left edge; the right-hand buttons are
            // placed by moving a separate `right` cursor leftward from the right edge.
            Widgets.DrawBoxSolid(rect, C_Header);
            Widgets.DrawBox(rect, 1);

            float x = rect.x + 8f;
            float y = rect.y + 6f;
            float h = rect.height - 12f;

            Text.Font = GameFont.Tiny;
            GUI.color = C_Accent;

            Widgets.Label(new Rect(x, y + 5f, 90f, h), pawn.LabelShortCap);
            GUI.color = Color.white;
            x += 96f;

            Widgets.Label(new Rect(x, y + 5f, 20f, h), "ID");
            x += 22f;
            // The clip name is bound directly to the text field. It feeds the fallback defName and
            // file name in export.
            clip.clipName = Widgets.TextField(new Rect(x, y, 150f, h), clip.clipName);
            x += 158f;

            Widgets.Label(new Rect(x, y + 5f, 32f, h), "时长");
            x += 34f;
            // The edit only takes effect when the text differs from the current value and parses
            // as an int. Clearing the field therefore leaves the old value, and typing 0 is
            // clamped to 1. The playhead is pulled back inside the new length before reapplying.
            string durStr = clip.duration.ToString();
            string newDur = Widgets.TextField(new Rect(x, y, 55f, h), durStr);
            if (newDur != durStr && int.TryParse(newDur, out int d))
            {
                clip.duration = Mathf.Clamp(d, 1, 9999);
                playTick = Mathf.Min(playTick, clip.duration);
                ApplyToRuntime();
            }
            x += 64f;

            // Toggles looping; the helper Button tints the button with the accent colour while
            // looping is on.
            if (Button(new Rect(x, y, 54f, h), clip.loop ? "循环" : "单次", clip.loop))
                clip.loop = !clip.loop;
            x += 62f;

            // Jump to start; it stops playback and reapplies so the pose shows tick 0 immediately.
            if (Widgets.ButtonText(new Rect(x, y, 32f, h), "|◀"))
            {
                playTick = 0f;
                isPlaying = false;
                ApplyToRuntime();
            }
            x += 36f;

            // Play/pause. It restarts from 0 when already at or past the end. It does not apply
            // here, because the playback branch in DoWindowContents applies on the next repaint.
            if (Widgets.ButtonText(new Rect(x, y, 38f, h), isPlaying ? "▐▐" : "▶"))
            {
                isPlaying = !isPlaying;
                if (isPlaying && playTick >= clip.duration) playTick = 0f;
            }
            x += 42f;

            if (Widgets.ButtonText(new Rect(x, y, 32f, h), "▶|"))
            {
                playTick = clip.duration;
                isPlaying = false;
                ApplyToRuntime();
            }
            x += 38f;

            // Single-step buttons stop playback and move one tick, clamped to 0 and duration
            // respectively.
            if (Widgets.ButtonText(new Rect(x, y, 32f, h), "◀"))
            {
                playTick = Mathf.Max(0f, playTick - 1f);
                isPlaying = false;
                ApplyToRuntime();
            }
            x += 36f;

            if (Widgets.ButtonText(new Rect(x, y, 32f, h), "▶"))
            {
                playTick = Mathf.Min(clip.duration, playTick + 1f);
                isPlaying = false;
                ApplyToRuntime();
            }

            float right = rect.xMax - 8f;

            right -= 86f;
            // Replaces the baseline with the current pose, which already contains the animated
            // values. Later applies then layer on that snapshot, and PreClose skips the restore.
            if (Widgets.ButtonText(new Rect(right, y, 80f, h), "保留姿势"))
            {
                keepCurrentPoseOnClose = true;
                backupNodes = MO_RenderAnimUtility.CloneNodes(pose.nodes);
                Messages.Message("当前动画帧已保留到静态调试数据。", MessageTypeDefOf.PositiveEvent, false);
            }

            right -= 84f;
            if (Widgets.ButtonText(new Rect(right, y, 78f, h), "导出XML"))
                ExportXml();

            right -= 64f;
            if (Widgets.ButtonText(new Rect(right, y, 58f, h), "导入"))
                OpenImportWindow();


            right -= 64f;
            if (Widgets.ButtonText(new Rect(right, y, 58f, h), "新建"))
                NewClip();
        }

        // ================= 左侧轨道 =================

        private void DrawTrackPanel(Rect rect)
        {
            Rect addRect = new Rect(rect.x, rect.y, rect.width, 28f);
            // Opens a float menu of render nodes that do not yet have a track.
            if (Widgets.ButtonText(addRect, "+ 从渲染树添加轨道"))
                ShowNodePicker();

            // The same row list drives the timeline, so row order and indices here match the
            // timeline rows.
            List<TimelineRow> rows = BuildTimelineRows();

            // The height leaves room for the 28 px add button and the 8 px gap above the list.
            Rect listRect = new Rect(
                rect.x,
                addRect.yMax + 8f,
                rect.width,
                rect.height - 36f);

            // Each row takes 34 px, a 30 px box plus a 4 px gap. The content is never shorter than
            // the visible list, so the scroll view only scrolls when rows overflow.
            Rect contentRect = new Rect(
                0f,
                0f,
                listRect.width - 16f,
                Mathf.Max(listRect.height, rows.Count * 34f + 8f));

            Widgets.BeginScrollView(listRect, ref trackScroll, contentRect);

            float y = 4f;

            for (int i = 0; i < rows.Count; i++)
            {
                TimelineRow row = rows[i];
                // Rows store positions in clip.tracks, so the list must not change during this
                // loop except in the delete branch, which breaks out immediately.
                MO_RenderAnimTrack track = clip.tracks[row.trackIndex];

                // A row is selected when its track and its kind (parent or facing) match. The
                // facing is compared only for facing rows, so selecting a parent row ignores
                // selectedDirection.
                bool selected =
                    selectedTrackIndex == row.trackIndex &&
                    selectedDirectionRow == row.directionRow &&
                    (!row.directionRow || selectedDirection == row.direction);

                Rect r = new Rect(4f, y, contentRect.width - 8f, 30f);

                Widgets.DrawBoxSolid(
                    r,
                    selected
                        ? C_AccentDim.ToTransparent(0.35f)
                        : (i % 2 == 0 ? C_Row0 : C_Row1));

                if (Mouse.IsOver(r))
                    Widgets.DrawHighlight(r);

                if (selected)
                    Widgets.DrawBoxSolid(new Rect(r.x, r.y, 3f, r.height), C_Accent);

                // Child rows are indented 18 px per depth level; facing rows have depth 1.
                float depthX = row.depth * 18f;

                Rect expanderRect = new Rect(r.x + depthX + 4f, r.y + 6f, 18f, 18f);

                // Only parent rows get the expander. On a shared track it shows a dot and clicking
                // it does nothing.
                if (!row.directionRow)
                {
                    string mark = track.usePerFacing
                        ? (track.expandedDirections ? "▼" : "▶")
                        : "•";

                    if (Widgets.ButtonText(expanderRect, mark))
                    {
                        if (track.usePerFacing)
                            track.expandedDirections = !track.expandedDirections;
                    }
                }

                Text.Font = GameFont.Tiny;
                GUI.color = selected ? C_Accent : Color.white;

                string label = row.directionRow
                    ? row.label
                    : track.nodeKey;

                Widgets.Label(
                    new Rect(r.x + depthX + 28f, r.y + 6f, r.width - depthX - 60f, 20f),
                    label);

                GUI.color = C_Dim;

                if (row.directionRow)
                {
                    // Facing rows show how many keys that facing's list currently holds.
                    int count = track.GetKeyframes(true, row.direction).Count;
                    Widgets.Label(new Rect(r.xMax - 80f, r.y + 6f, 70f, 20f), "关键帧 " + count);
                }
                else
                {
                    Widgets.Label(new Rect(r.xMax - 92f, r.y + 6f, 50f, 20f), track.usePerFacing ? "四向" : "共用");

                    Rect delRect = new Rect(r.xMax - 26f, r.y + 5f, 20f, 20f);

                    // Deleting shifts the indices of every later track, so the whole selection is
                    // cleared. The loop then breaks because the remaining rows point at stale
                    // indices. GUI.color is reset first because the reset at the end of the
                    // iteration is skipped.
                    if (Widgets.ButtonImage(delRect, TexButton.CloseXSmall))
                    {
                        clip.tracks.RemoveAt(row.trackIndex);

                        selectedTrackIndex = -1;
                        selectedDirectionRow = false;
                        selectedDirection = Rot4.South;
                        selectedKeyIndex = -1;

                        ApplyToRuntime();

                        GUI.color = Color.white;
                        break;
                    }
                }

                GUI.color = Color.white;

                // The click area stops 30 px short of the right edge, the strip where the delete
                // button sits.
                if (Widgets.ButtonInvisible(
                    new Rect(r.x, r.y, r.width - 30f, r.height)))
                {
                    selectedTrackIndex = row.trackIndex;
                    selectedDirectionRow = row.directionRow;
                    selectedDirection = row.direction;
                    selectedKeyIndex = -1;
                }

                y += 34f;
            }

            Widgets.EndScrollView();
        }

        // ================= 右侧属性 =================

        private void DrawPropertyPanel(Rect rect)
        {
            // The content height is fixed at 1200 px rather than measured from the rows drawn.
            Rect viewRect = new Rect(0f, 0f, rect.width - 16f, 1200f);
            Widgets.BeginScrollView(rect, ref propertyScroll, viewRect);

            float y = 0f;
            // Every control ORs its change into this flag. ApplyToRuntime then runs once at the
            // end, or at whichever early return is taken.
            bool changed = false;

            // ===== 导出设置 =====
            DrawExportSettings(ref y, viewRect);

            // Export settings are drawn above this divider whether or not a track is selected.
            y += 6f;
            Widgets.DrawLineHorizontal(viewRect.x, y, viewRect.width);
            y += 8f;

            // Every early return in this method must call EndScrollView to balance the
            // BeginScrollView above.
            if (SelectedTrack == null)
            {
                Widgets.Label(
                    new Rect(viewRect.x, y, viewRect.width, 60f),
                    "请选择左侧轨道，或从渲染树添加轨道。");

                Widgets.EndScrollView();
                return;
            }

            MO_RenderAnimTrack track = SelectedTrack;

            DrawSmallLabel(ref y, viewRect, "轨道节点: " + track.nodeKey);
            DrawSmallLabel(ref y, viewRect, "路径: " + track.nodePath);

            if (track.usePerFacing)
            {
                DrawSmallLabel(
                    ref y,
                    viewRect,
                    selectedDirectionRow
                        ? "当前方向轨道: " + PawnPoseUtility.FacingLabel(selectedDirection)
                        : "当前选中: 父轨道（只负责四方向开关/折叠）");
            }
            else
            {
                DrawSmallLabel(ref y, viewRect, "当前轨道: 四方向共用");
            }

            y += 6f;
            Widgets.DrawLineHorizontal(viewRect.x, y, viewRect.width);
            y += 8f;

            // The old value is captured because CheckboxLine writes usePerFacing through ref, and
            // switching in either direction needs extra selection changes.
            bool oldUsePerFacing = track.usePerFacing;

            changed |= CheckboxLine(
                ref y,
                viewRect,
                "启用四方向轨道",
                ref track.usePerFacing);

            // Turning per-facing on prepares the directional key lists, expands the track and
            // selects its South row, so keys can be edited straight away.
            if (!oldUsePerFacing && track.usePerFacing)
            {
                track.EnsureDirectionalKeys();
                track.expandedDirections = true;
                selectedDirectionRow = true;
                selectedDirection = Rot4.South;
                selectedKeyIndex = -1;
                changed = true;
            }

            // Turning per-facing off moves the selection back to the parent row, where the shared
            // key list applies.
            if (oldUsePerFacing && !track.usePerFacing)
            {
                selectedDirectionRow = false;
                selectedKeyIndex = -1;
                changed = true;
            }

            if (track.usePerFacing)
            {
                changed |= CheckboxLine(
                    ref y,
                    viewRect,
                    "展开四方向",
                    ref track.expandedDirections);

                Rect dirRect = new Rect(viewRect.x, y, viewRect.width, 30f);
                Widgets.Label(
                    new Rect(dirRect.x, dirRect.y + 5f, 120f, 24f),
                    "当前方向: " + PawnPoseUtility.FacingLabel(selectedDirection));

                // Rotating the facing also selects that facing's row and drops the key selection,
                // since the key list changes.
                if (Widgets.ButtonText(
                    new Rect(dirRect.xMax - 160f, dirRect.y, 70f, 28f),
                    "左转"))
                {
                    selectedDirection = PawnPoseUtility.PrevFacing(selectedDirection);
                    selectedDirectionRow = true;
                    selectedKeyIndex = -1;
                    changed = true;
                }

                if (Widgets.ButtonText(
                    new Rect(dirRect.xMax - 80f, dirRect.y, 70f, 28f),
                    "右转"))
                {
                    selectedDirection = PawnPoseUtility.NextFacing(selectedDirection);
                    selectedDirectionRow = true;
                    selectedKeyIndex = -1;
                    changed = true;
                }

                y += 38f;
            }

            y += 6f;
            Widgets.DrawLineHorizontal(viewRect.x, y, viewRect.width);
            y += 8f;

            // keys and key are fetched here and fetched again after the add and delete buttons,
            // because those buttons change the list.
            List<MO_RenderAnimKeyframe> keys = CurrentKeyList();
            MO_RenderAnimKeyframe key = SelectedKey;

            // A per-facing track's parent row has no key list of its own; CurrentKeyList returns
            // null for it. Any toggle changes made above are still applied before returning.
            if (track.usePerFacing && !selectedDirectionRow)
            {
                DrawSmallLabel(ref y, viewRect, "当前是父轨道，不直接编辑关键帧。");
                DrawSmallLabel(ref y, viewRect, "请在左侧或时间线里选择缩进的 北 / 东 / 南 / 西 子轨道。");

                if (changed) ApplyToRuntime();
                Widgets.EndScrollView();
                return;
            }

            Rect keyButtonRect = new Rect(viewRect.x, y, viewRect.width, 32f);

            if (Widgets.ButtonText(
                new Rect(keyButtonRect.x, keyButtonRect.y, 140f, 28f),
                "当前Tick添加关键帧"))
            {
                // The new key goes at the rounded playhead. Its index is then found by IndexOf,
                // wherever AddKey placed it; a result of -1 leaves nothing selected.
                MO_RenderAnimKeyframe added = track.AddKey(
                    Mathf.RoundToInt(playTick),
                    track.usePerFacing && selectedDirectionRow,
                    selectedDirection);

                keys = CurrentKeyList();
                if (keys != null)
                    selectedKeyIndex = keys.IndexOf(added);

                changed = true;
            }

            if (Widgets.ButtonText(
                new Rect(keyButtonRect.x + 150f, keyButtonRect.y, 120f, 28f),
                "删除关键帧"))
            {
                // Removes the selected key by reference from the freshly fetched list.
                keys = CurrentKeyList();
                key = SelectedKey;

                if (key != null && keys != null)
                {
                    keys.Remove(key);
                    selectedKeyIndex = -1;
                    changed = true;
                }
            }

            y += 38f;

            keys = CurrentKeyList();
            key = SelectedKey;

            DrawSmallLabel(ref y, viewRect, "关键帧数量: " + (keys?.Count ?? 0));

            if (key == null)
            {
                DrawSmallLabel(ref y, viewRect, "未选择关键帧。点击时间线某一帧可添加关键帧，或点击已有关键帧块。");

                if (changed) ApplyToRuntime();
                Widgets.EndScrollView();
                return;
            }

            y += 6f;
            Widgets.DrawLineHorizontal(viewRect.x, y, viewRect.width);
            y += 8f;

            DrawSmallLabel(ref y, viewRect, "关键帧属性");

            {
                // Changing the tick can reorder the list when SortKeys runs, so the selection is
                // found again by reference. For example, with keys at 0, 10 and 20 and index 0
                // selected, typing 15 gives the order 10, 15, 20, and selectedKeyIndex becomes 1.
                string tickStr = key.tick.ToString();
                Rect tickRect = new Rect(viewRect.x, y, viewRect.width, 30f);

                Widgets.Label(
                    new Rect(tickRect.x, tickRect.y + 5f, 70f, 24f),
                    "Tick");

                string newTickStr = Widgets.TextField(
                    new Rect(tickRect.x + 80f, tickRect.y, 80f, 26f),
                    tickStr);

                if (newTickStr != tickStr && int.TryParse(newTickStr, out int t))
                {
                    key.tick = Mathf.Clamp(t, 0, clip.duration);
                    track.SortKeys();

                    keys = CurrentKeyList();
                    if (keys != null)
                        selectedKeyIndex = keys.IndexOf(key);

                    changed = true;
                }

                if (Widgets.ButtonText(
                    new Rect(tickRect.x + 170f, tickRect.y, 110f, 26f),
                    "设为当前Tick"))
                {
                    // Moves the key to the rounded playhead, clamped to 0..duration, and re-finds
                    // its index after sorting.
                    key.tick = Mathf.Clamp(Mathf.RoundToInt(playTick), 0, clip.duration);
                    track.SortKeys();

                    keys = CurrentKeyList();
                    if (keys != null)
                        selectedKeyIndex = keys.IndexOf(key);

                    changed = true;
                }

                y += 38f;
            }

            {
                // The typed length is clamped to 1..duration. The -1 button floors at 1, and the
                // +1 button caps at duration.
                string lenStr = key.length.ToString();
                Rect lenRect = new Rect(viewRect.x, y, viewRect.width, 30f);

                Widgets.Label(
                    new Rect(lenRect.x, lenRect.y + 5f, 70f, 24f),
                    "长度");

                string newLenStr = Widgets.TextField(
                    new Rect(lenRect.x + 80f, lenRect.y, 80f, 26f),
                    lenStr);

                if (newLenStr != lenStr && int.TryParse(newLenStr, out int l))
                {
                    key.length = Mathf.Clamp(l, 1, clip.duration);
                    changed = true;
                }

                if (Widgets.ButtonText(
                    new Rect(lenRect.x + 170f, lenRect.y, 70f, 26f),
                    "-1"))
                {
                    key.length = Mathf.Max(1, key.length - 1);
                    changed = true;
                }

                if (Widgets.ButtonText(
                    new Rect(lenRect.x + 248f, lenRect.y, 70f, 26f),
                    "+1"))
                {
                    key.length = Mathf.Min(clip.duration, key.length + 1);
                    changed = true;
                }

                y += 38f;
            }

            // Each slider row returns the possibly edited value and sets changed. Offsets and
            // pivot reset to 0, and scale resets to 1. The row labelled Scale Z writes scale.y.
            // The offset's y component has no slider here but is still exported.
            key.data.offset.x = SliderLine(ref y, viewRect, "Offset X", key.data.offset.x, -1f, 1f, ref changed, 0.01f, 0f);
            key.data.offset.z = SliderLine(ref y, viewRect, "Offset Z", key.data.offset.z, -1f, 1f, ref changed, 0.01f, 0f);
            key.data.layerOffset = SliderLine(ref y, viewRect, "Layer", key.data.layerOffset, -100f, 100f, ref changed, 1f, 0f);
            key.data.pivotOffset.x = SliderLine(ref y, viewRect, "Pivot X", key.data.pivotOffset.x, -1f, 1f, ref changed, 0.01f, 0f);
            key.data.pivotOffset.y = SliderLine(ref y, viewRect, "Pivot Y", key.data.pivotOffset.y, -1f, 1f, ref changed, 0.01f, 0f);
            key.data.angle = SliderLine(ref y, viewRect, "Angle", key.data.angle, -180f, 180f, ref changed, 1f, 0f);
            key.data.scale.x = SliderLine(ref y, viewRect, "Scale X", key.data.scale.x, 0.1f, 3f, ref changed, 0.05f, 1f);
            key.data.scale.y = SliderLine(ref y, viewRect, "Scale Z", key.data.scale.y, 0.1f, 3f, ref changed, 0.05f, 1f);

            y += 8f;

            if (Widgets.ButtonText(
                new Rect(viewRect.x, y, 110f, 28f),
                "重置关键帧"))
            {
                // Replaces the key's data with a fresh default PawnPoseDirectionalData.
                key.data = new PawnPoseDirectionalData();
                changed = true;
            }

            if (Widgets.ButtonText(
                new Rect(viewRect.x + 120f, y, 120f, 28f),
                "随机小角度"))
            {
                // Randomises the angle within ±20° and the horizontal offset within ±0.06 on x and
                // z, with y set to 0, using the game's Rand.
                key.data.angle = Rand.Range(-20f, 20f);
                key.data.offset = new Vector3(
                    Rand.Range(-0.06f, 0.06f),
                    0f,
                    Rand.Range(-0.06f, 0.06f));
                changed = true;
            }

            if (Widgets.ButtonText(
                new Rect(viewRect.x + 250f, y, 90f, 28f),
                "复制值"))
            {
                // Copies a readable text summary of the selected key to the system clipboard.
                // Vectors use Unity's default ToString format.
                GUIUtility.systemCopyBuffer =
                    "nodeKey=" + track.nodeKey +
                    "\ndirection=" + (track.usePerFacing ? PawnPoseUtility.FacingLabel(selectedDirection) : "共用") +
                    "\ntick=" + key.tick +
                    "\nlength=" + key.length +
                    "\noffset=" + key.data.offset +
                    "\nlayerOffset=" + key.data.layerOffset.ToString("0.###") +
                    "\npivotOffset=" + key.data.pivotOffset +
                    "\nangle=" + key.data.angle.ToString("0.###") +
                    "\nscale=" + key.data.scale;
            }

            // Sorting here keeps every list ordered by tick after any edit, before the new values
            // are applied to the pawn.
            if (changed)
            {
                track.SortKeys();
                ApplyToRuntime();
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Binds the clip's Def metadata straight to text fields, 32 px per row. Priority changes
        /// only when the text parses as an int. The four list fields are stored as raw comma text
        /// and split only at export.
        /// </summary>
        private void DrawExportSettings(ref float y, Rect view)
        {
            Text.Font = GameFont.Tiny;
            GUI.color = C_Accent;
            Widgets.Label(
                new Rect(view.x, y, view.width, 20f),
                "导出 Def 设置");
            GUI.color = Color.white;
            y += 24f;

            // defName
            {
                Rect r = new Rect(view.x, y, view.width, 28f);

                Widgets.Label(new Rect(r.x, r.y + 5f, 70f, 24f), "defName");

                clip.defName = Widgets.TextField(
                    new Rect(r.x + 80f, r.y, r.width - 90f, 26f),
                    clip.defName);

                y += 32f;
            }

            // label
            {
                Rect r = new Rect(view.x, y, view.width, 28f);

                Widgets.Label(new Rect(r.x, r.y + 5f, 70f, 24f), "label");

                clip.label = Widgets.TextField(
                    new Rect(r.x + 80f, r.y, r.width - 90f, 26f),
                    clip.label);

                y += 32f;
            }

            // priority
            {
                Rect r = new Rect(view.x, y, view.width, 28f);

                Widgets.Label(new Rect(r.x, r.y + 5f, 70f, 24f), "priority");

                string str = clip.priority.ToString();

                string newStr = Widgets.TextField(
                    new Rect(r.x + 80f, r.y, 80f, 26f),
                    str);

                if (newStr != str && int.TryParse(newStr, out int p))
                    clip.priority = p;

                y += 32f;
            }

            // jobDefs
            {
                Rect r = new Rect(view.x, y, view.width, 28f);

                Widgets.Label(new Rect(r.x, r.y + 5f, 70f, 24f), "jobDefs");

                clip.jobDefsCsv = Widgets.TextField(
                    new Rect(r.x + 80f, r.y, r.width - 90f, 26f),
                    clip.jobDefsCsv);

                TooltipHandler.TipRegion(r, "用英文逗号分隔，例如：Wait, LayDown, MO_DelayedEquipWeapon");

                y += 32f;
            }

            // hediffDefs
            {
                Rect r = new Rect(view.x, y, view.width, 28f);

                Widgets.Label(new Rect(r.x, r.y + 5f, 70f, 24f), "hediffs");

                clip.hediffDefsCsv = Widgets.TextField(
                    new Rect(r.x + 80f, r.y, r.width - 90f, 26f),
                    clip.hediffDefsCsv);

                TooltipHandler.TipRegion(r, "用英文逗号分隔，例如：MO_PoweredLeg_RunBoost");

                y += 32f;
            }

            // raceDefs
            {
                Rect r = new Rect(view.x, y, view.width, 28f);

                Widgets.Label(new Rect(r.x, r.y + 5f, 70f, 24f), "raceDefs");

                clip.raceDefsCsv = Widgets.TextField(
                    new Rect(r.x + 80f, r.y, r.width - 90f, 26f),
                    clip.raceDefsCsv);

                TooltipHandler.TipRegion(r, "可空。用英文逗号分隔，例如：Human");

                y += 32f;
            }

            // pawnKinds
            {
                Rect r = new Rect(view.x, y, view.width, 28f);

                Widgets.Label(new Rect(r.x, r.y + 5f, 70f, 24f), "pawnKinds");

                clip.pawnKindsCsv = Widgets.TextField(
                    new Rect(r.x + 80f, r.y, r.width - 90f, 26f),
                    clip.pawnKindsCsv);

                TooltipHandler.TipRegion(r, "可空。用英文逗号分隔，例如：Colonist, Slave");

                y += 32f;
            }
        }

        // ================= 预览 =================

        private void DrawPawnPreview(Rect rect)
        {
            // The display area leaves 38 px at the right for the vertical slider and 96 px below
            // for the controls. Each camera change calls DirtyPawn so the cached portrait is
            // marked dirty.
            Widgets.DrawMenuSection(rect);

            float margin = 14f;
            float controlH = 96f;
            float sliderW = 30f;

            Rect displayRect = new Rect(
                rect.x + margin,
                rect.y + margin,
                rect.width - margin * 2f - sliderW - 8f,
                rect.height - margin * 2f - controlH);

            // 右侧上下位置滑块
            float sliderH = displayRect.height * 0.72f;

            // The vertical slider is 72% of the display height and centred against it.
            Rect verticalSliderRect = new Rect(
                displayRect.xMax + 8f,
                displayRect.y + (displayRect.height - sliderH) * 0.5f,
                sliderW,
                sliderH);

            Widgets.DrawBox(displayRect, 1);

            // Renders the pawn portrait at the display size, with previewOffsetX/Z as the camera
            // offset and previewScale as the zoom.
            Texture pawnTexture = PortraitsCache.Get(
                pawn,
                new Vector2(displayRect.width, displayRect.height),
                previewFacing,
                new Vector3(previewOffsetX, 0f, previewOffsetZ),
                cameraZoom: previewScale,
                supersample: true,
                compensateForUIRotation: true,
                renderHeadgear: true,
                renderClothes: true);

            GUI.DrawTexture(displayRect, pawnTexture, ScaleMode.ScaleToFit);

            // 右侧上下
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(
                new Rect(
                    verticalSliderRect.x,
                    verticalSliderRect.y - 18f,
                    verticalSliderRect.width,
                    18f),
                "上下");
            Text.Anchor = TextAnchor.UpperLeft;

            float oldOffsetZ = previewOffsetZ;

            // VerticalSlider：上方为 1，下方为 -1
            previewOffsetZ = GUI.VerticalSlider(
                verticalSliderRect,
                previewOffsetZ,
                1f,
                -1f);

            // Vertical changes are dirtied immediately; horizontal and scale changes are collected
            // and dirtied together at the end.
            if (!Mathf.Approximately(oldOffsetZ, previewOffsetZ))
                DirtyPawn();

            // 下方控制区
            Rect controlRect = new Rect(
                displayRect.x,
                displayRect.yMax + 8f,
                displayRect.width,
                controlH - 8f);

            // 第一排：左右滑块
            Rect xLineRect = new Rect(
                controlRect.x,
                controlRect.y + 2f,
                controlRect.width,
                24f);

            // The horizontal row is a 36 px label, then the slider, then a 52 px value readout,
            // with 6 px gaps between them.
            Rect xLabelRect = new Rect(
                xLineRect.x,
                xLineRect.y + 3f,
                36f,
                20f);

            Rect xValueRect = new Rect(
                xLineRect.xMax - 52f,
                xLineRect.y + 3f,
                52f,
                20f);

            Rect xSliderRect = new Rect(
                xLabelRect.xMax + 6f,
                xLineRect.y + 5f,
                xLineRect.width - 36f - 6f - 52f - 6f,
                18f);

            Widgets.Label(xLabelRect, "左右");

            float oldOffsetX = previewOffsetX;

            previewOffsetX = Widgets.HorizontalSlider(
                xSliderRect,
                previewOffsetX,
                -1f,
                1f);

            Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(xValueRect, previewOffsetX.ToString("0.00"));
            Text.Anchor = TextAnchor.UpperLeft;

            // 第二排：朝向按钮 + 重置按钮 + 缩放
            float buttonW = 60f;
            // The facing buttons change only the preview camera, not the facing being edited in
            // the timeline or property panel.
            float buttonGap = 6f;
            float buttonH = 26f;

            Rect directionRow = new Rect(
                controlRect.x,
                controlRect.y + 38f,
                buttonW * 4f + buttonGap * 3f,
                buttonH);

            if (Widgets.ButtonText(
                new Rect(directionRow.x, directionRow.y, buttonW, buttonH),
                "北"))
            {
                previewFacing = Rot4.North;
                DirtyPawn();
            }

            if (Widgets.ButtonText(
                new Rect(directionRow.x + (buttonW + buttonGap), directionRow.y, buttonW, buttonH),
                "东"))
            {
                previewFacing = Rot4.East;
                DirtyPawn();
            }

            if (Widgets.ButtonText(
                new Rect(directionRow.x + (buttonW + buttonGap) * 2f, directionRow.y, buttonW, buttonH),
                "南"))
            {
                previewFacing = Rot4.South;
                DirtyPawn();
            }

            if (Widgets.ButtonText(
                new Rect(directionRow.x + (buttonW + buttonGap) * 3f, directionRow.y, buttonW, buttonH),
                "西"))
            {
                previewFacing = Rot4.West;
                DirtyPawn();
            }

            Rect resetButtonRect = new Rect(
                directionRow.xMax + 12f,
                directionRow.y + 1f,
                24f,
                24f);

            // Restores the preview framing to zoom 1, no offset, facing South.
            if (Widgets.ButtonImage(
                resetButtonRect,
                MO_PoseTex.Reset))
            {
                previewScale = 1f;
                previewOffsetX = 0f;
                previewOffsetZ = 0f;
                previewFacing = Rot4.South;

                DirtyPawn();
            }

            TooltipHandler.TipRegion(
                resetButtonRect,
                "重置预览构图");

            // 缩放：与朝向按钮同一排，占据重置按钮右侧的剩余宽度
            Rect zLineRect = new Rect(
                resetButtonRect.xMax + 18f,
                directionRow.y,
                controlRect.xMax - (resetButtonRect.xMax + 18f),
                buttonH);

            // The scale slider takes whatever width remains right of the reset button, but never
            // less than 40 px. With a 714 px preview panel, the display area is 636 px and the
            // scale row starts 312 px in, so it is 324 px wide and the slider gets 224 px.
            Rect zLabelRect = new Rect(
                zLineRect.x,
                zLineRect.y + 3f,
                36f,
                20f);

            Rect zValueRect = new Rect(
                zLineRect.xMax - 52f,
                zLineRect.y + 3f,
                52f,
                20f);

            Rect zSliderRect = new Rect(
                zLabelRect.xMax + 6f,
                zLineRect.y + 5f,
                Mathf.Max(40f, zLineRect.width - 36f - 6f - 52f - 6f),
                18f);

            Widgets.Label(zLabelRect, "缩放");

            float oldScale = previewScale;

            previewScale = Widgets.HorizontalSlider(
                zSliderRect,
                previewScale,
                0.5f,
                2f);

            Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(zValueRect, previewScale.ToString("0.00"));
            Text.Anchor = TextAnchor.UpperLeft;

            if (!Mathf.Approximately(oldOffsetX, previewOffsetX) ||
                !Mathf.Approximately(oldScale, previewScale))
            {
                DirtyPawn();
            }
        }

        // ================= 时间线 =================

        private void DrawTimeline(Rect rect)
        {
            // Layout: a 190 px name column on the left and a scrolling key area on the right, each
            // with a 30 px header. Clicks are resolved by hand from window coordinates before
            // drawing, so the input handlers and the drawing code must use the same geometry.
            Event e = Event.current;

            List<TimelineRow> rows = BuildTimelineRows();

            float rowH = 34f;
            float headerH = 30f;

            float leftW = 190f;

            Rect leftRect = new Rect(
                rect.x,
                rect.y,
                leftW,
                rect.height);

            Rect rightRect = new Rect(
                leftRect.xMax,
                rect.y,
                rect.width - leftW,
                rect.height);

            Rect leftHeader = new Rect(
                leftRect.x,
                leftRect.y,
                leftRect.width,
                headerH);

            Rect leftRows = new Rect(
                leftRect.x,
                leftRect.y + headerH,
                leftRect.width,
                leftRect.height - headerH);

            Rect rightHeader = new Rect(
                rightRect.x,
                rightRect.y,
                rightRect.width,
                headerH);

            Rect rightRows = new Rect(
                rightRect.x,
                rightRect.y + headerH,
                rightRect.width,
                rightRect.height - headerH);

            Widgets.DrawBoxSolid(leftRect, C_Panel);
            Widgets.DrawBoxSolid(rightRect, C_Bg);

            // 滚轮：缩放时间轴
            if (e.type == EventType.ScrollWheel)
            {
                // The mouse wheel over the ruler zooms instead of scrolling; each wheel unit
                // changes the zoom by 0.5 px per tick. For example, a delta of 3 at 10 px per tick
                // gives 8.5. The event is used so the scroll view below does not also scroll.
                if (Mouse.IsOver(rightHeader))
                {
                    timelinePixelsPerTick =
                        Mathf.Clamp(
                            timelinePixelsPerTick - e.delta.y * 0.5f,
                            2f,
                            40f);

                    e.Use();
                }
            }

            // Content width is the clip length in pixels plus 80 px of slack, but never less than
            // the visible area. Duration 60 at 10 px per tick gives 680 px.
            float contentW = Mathf.Max(
                clip.duration * timelinePixelsPerTick + 80f,
                rightRows.width);

            float contentH = Mathf.Max(
                rows.Count * rowH + 20f,
                rightRows.height);

            Rect content = new Rect(
                0f,
                0f,
                contentW,
                contentH);

            // Input is handled before BeginScrollView, in window coordinates, with timelineScroll
            // added by hand inside the handlers.
            HandleTimelineHeaderInput(
                rightHeader);

            HandleTimelineRowInput(
                rightRows,
                rows,
                rowH);

            Widgets.BeginScrollView(
                rightRows,
                ref timelineScroll,
                content);

            for (int rowIndex = 0;
                 rowIndex < rows.Count;
                 rowIndex++)
            {
                TimelineRow row = rows[rowIndex];
                MO_RenderAnimTrack track = clip.tracks[row.trackIndex];

                // Inside the scroll view, rows are laid out in content coordinates at a fixed 34
                // px each. HandleTimelineRowInput uses the same spacing.
                float rowY = rowIndex * rowH;

                bool trackSelected =
                    selectedTrackIndex == row.trackIndex &&
                    selectedDirectionRow == row.directionRow &&
                    (!row.directionRow || selectedDirection == row.direction);

                Widgets.DrawBoxSolid(
                    new Rect(0f, rowY, contentW, rowH),
                    trackSelected
                        ? C_AccentDim.ToTransparent(0.20f)
                        : (rowIndex % 2 == 0 ? C_Row0 : C_Row1));

                if (trackSelected)
                    Widgets.DrawBoxSolid(
                        new Rect(0f, rowY, contentW, 2f),
                        C_Accent.ToTransparent(0.60f));

                // A facing row draws that facing's keys and a shared track's parent row draws the
                // shared keys. A per-facing track's parent row draws none.
                List<MO_RenderAnimKeyframe> keys = null;

                if (row.directionRow)
                {
                    keys = track.GetKeyframes(true, row.direction);
                }
                else if (!track.usePerFacing)
                {
                    keys = track.GetKeyframes(false, Rot4.South);
                }

                if (keys != null)
                {
                    for (int keyIndex = 0;
                         keyIndex < keys.Count;
                         keyIndex++)
                    {
                        MO_RenderAnimKeyframe keyframe = keys[keyIndex];

                        bool keySelected =
                            trackSelected &&
                            keyIndex == selectedKeyIndex;

                        // Both ends count. A key at tick 10 with length 5 is lit while the rounded
                        // playhead is anywhere from 10 to 15, and a length of 0 is treated as 1.
                        bool keyUnderPlayhead =
                            Mathf.RoundToInt(playTick) >= keyframe.tick &&
                            Mathf.RoundToInt(playTick) <=
                                keyframe.tick +
                                Mathf.Max(1, keyframe.length);

                        DrawKeyBlock(
                            keyframe,
                            rowY,
                            keySelected,
                            keyUnderPlayhead);
                    }
                }
            }
            // 播放头线
            float x =
                playTick *
                timelinePixelsPerTick;
            // The playhead line and its marker are drawn inside the scroll view, in content
            // coordinates, so they scroll with the keys.
            GUI.color = C_Playhead;
            Widgets.DrawLineVertical(
                x,
                0f,
                contentH);

            // 播放头顶部小三角式标记
            Widgets.DrawBoxSolid(
                new Rect(
                    x - 5f,
                    0f,
                    10f,
                    12f),
                C_Playhead);

            GUI.color = Color.white;
            Widgets.EndScrollView();

            // 右侧刻度表头裁剪区
            GUI.BeginGroup(rightHeader);

            // The ruler sits in its own group outside the scroll view. Tick positions subtract
            // timelineScroll.x so they follow horizontal scrolling while the header stays fixed
            // vertically.
            Widgets.DrawBoxSolid(
                new Rect(
                    0f,
                    0f,
                    rightHeader.width,
                    rightHeader.height),
                C_Header);

            // The tick step grows as the zoom shrinks: below 4 px per tick it is 10, below 8 it is
            // 5, and otherwise 1. Every fifth step is a major labelled tick, so at 10 px per tick
            // labels fall at 0, 5, 10 and so on, and at 3 px per tick at 0, 50, 100.
            int step =
                timelinePixelsPerTick < 4f
                    ? 10
                    : timelinePixelsPerTick < 8f
                        ? 5
                        : 1;

            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleCenter;

            for (int tick = 0;
                 tick <= clip.duration;
                 tick += step)
            {
                float tx =
                    tick *
                        timelinePixelsPerTick -
                    timelineScroll.x;

                // Ticks more than 40 px outside the header are skipped, leaving room for a
                // half-visible 40 px label.
                if (tx < -40f ||
                    tx > rightHeader.width + 40f)
                    continue;

                // The last tick of the clip is always drawn as major so the end is labelled.
                bool major =
                    tick % (step * 5) == 0 ||
                    tick == clip.duration;

                GUI.color = major
                    ? C_Dim
                    : C_Border.ToTransparent(0.70f);

                Widgets.DrawLineVertical(
                    tx,
                    major ? 8f : 16f,
                    major ? 22f : 14f);

                if (major)
                {
                    GUI.color = C_Dim;
                    Widgets.Label(
                        new Rect(
                            tx - 20f,
                            0f,
                            40f,
                            18f),
                        tick.ToString());
                }
            }

            float headerX =
                playTick *
                    timelinePixelsPerTick -
                timelineScroll.x;

            GUI.color =
                C_Playhead;

            Widgets.DrawBoxSolid(
                new Rect(
                    headerX - 5f,
                    0f,
                    10f,
                    12f),
                C_Playhead);

            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;

            GUI.EndGroup();

            /*---------------------
             左侧表头
            ---------------------*/

            Widgets.DrawBoxSolid(
                leftHeader,
                C_Header);

            // The left header is a fixed "track name" caption that does not scroll.
            GUI.color = C_Accent;
            Text.Font = GameFont.Tiny;

            Widgets.Label(
                new Rect(
                    leftHeader.x + 10f,
                    leftHeader.y + 5f,
                    leftHeader.width - 20f,
                    20f),
                "轨道名称");

            GUI.color = Color.white;

            /*---------------------
             左侧轨道名
            ---------------------*/

            GUI.BeginGroup(leftRows);

            // The name column is drawn in its own group and offset by timelineScroll.y, so each
            // name lines up with its scrolled row. Rows fully outside the group are skipped.
            for (int i = 0;
                 i < rows.Count;
                 i++)
            {
                TimelineRow row = rows[i];
                MO_RenderAnimTrack track = clip.tracks[row.trackIndex];

                float rowY =
                    i * rowH -
                    timelineScroll.y;

                if (rowY + rowH < 0f ||
                    rowY > leftRows.height)
                    continue;

                bool trackSelected =
                    selectedTrackIndex == row.trackIndex &&
                    selectedDirectionRow == row.directionRow &&
                    (!row.directionRow ||
                     selectedDirection == row.direction);

                Widgets.DrawBoxSolid(
                    new Rect(
                        0f,
                        rowY,
                        leftRows.width,
                        rowH),
                    trackSelected
                        ? C_AccentDim.ToTransparent(0.30f)
                        : (i % 2 == 0 ? C_Row0 : C_Row1));

                if (trackSelected)
                    Widgets.DrawBoxSolid(
                        new Rect(
                            0f,
                            rowY,
                            3f,
                            rowH),
                        C_Accent);

                float depthPad =
                    row.depth *
                    18f;

                string expander =
                    row.directionRow
                        ? "└ "
                        : (track.usePerFacing
                            ? (track.expandedDirections
                                ? "▼ "
                                : "▶ ")
                            : "• ");

                string label =
                    row.directionRow
                        ? PawnPoseUtility.FacingLabel(
                            row.direction)
                        : track.nodeKey;

                GUI.color =
                    trackSelected
                        ? C_Accent
                        : Color.white;

                Text.Font = GameFont.Tiny;

                Widgets.Label(
                    new Rect(
                        10f + depthPad,
                        rowY + 8f,
                        leftRows.width - 18f - depthPad,
                        20f),
                    expander + label);

                GUI.color = Color.white;

                // Clicking a name selects that row and drops the key selection, the same as
                // clicking in the track panel.
                if (Widgets.ButtonInvisible(
                    new Rect(
                        0f,
                        rowY,
                        leftRows.width,
                        rowH)))
                {
                    selectedTrackIndex =
                        row.trackIndex;

                    selectedDirectionRow =
                        row.directionRow;

                    selectedDirection =
                        row.direction;

                    selectedKeyIndex = -1;
                }
            }

            GUI.EndGroup();
        }
        /// <summary>
        /// Block geometry must match the hit test in HandleTimelineRowInput. x = tick × zoom and
        /// width = length × zoom, at least 10 px, with a minimum length of 1. For example, tick 12
        /// with length 3 at 10 px per tick gives x 120 and width 30.
        /// </summary>
        private void DrawKeyBlock(
    MO_RenderAnimKeyframe key,
    float rowY,
    bool selected,
    bool underPlayhead)
        {
            int len =
                Mathf.Max(
                    1,
                    key.length);

            float x =
                key.tick *
                timelinePixelsPerTick;

            float w =
                Mathf.Max(
                    10f,
                    len *
                    timelinePixelsPerTick);

            float h =
                18f;

            Rect block =
                new Rect(
                    x,
                    rowY + 8f,
                    w,
                    h);

            // Fill priority is selected first, then under the playhead, then the plain key colour.
            // Selected blocks are also more opaque.
            Color fill =
                selected
                    ? C_KfSel
                    : (underPlayhead
                        ? C_Accent
                        : C_Kf);

            Widgets.DrawBoxSolid(
                block,
                fill.ToTransparent(
                    selected
                        ? 0.95f
                        : 0.75f));

            GUI.color =
                selected
                    ? Color.white
                    : C_Border;

            Widgets.DrawBox(
                block,
                1);

            GUI.color =
                selected
                    ? Color.white
                    : new Color(
                        0.15f,
                        0.15f,
                        0.15f,
                        0.8f);

            // A 3 px overhang above and below marks the key's start tick.
            Widgets.DrawLineVertical(
                block.x,
                block.y - 3f,
                block.height + 6f);

            GUI.color = Color.white;

            // width 太小就不显示数字
            if (timelinePixelsPerTick >= 8f && w >= 28f)
            {
                // The tick number is drawn only when the zoom is at least 8 px per tick and the
                // block is at least 28 px wide.
                Text.Font = GameFont.Tiny;
                Text.Anchor = TextAnchor.MiddleCenter;

                GUI.color = selected
                    ? Color.white
                    : Color.black;

                Widgets.Label(
                    block,
                    key.tick.ToString());

                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
            }
        }
        /// <summary>
        /// A left click on the ruler moves the playhead to the clicked tick and stops playback.
        /// </summary>
        private void HandleTimelineHeaderInput(Rect rightHeader)
        {
            Event e = Event.current;

            if (e.type != EventType.MouseDown || e.button != 0)
                return;

            // 只接受右侧 ruler header 的点击
            if (!rightHeader.Contains(e.mousePosition))
                return;

            // Converts the click to content x. For example, a click 30 px into the header with 100
            // px of scroll at 10 px per tick gives 130 / 10 = tick 13. The result is not rounded,
            // so playTick can be fractional.
            float localX =
                e.mousePosition.x -
                rightHeader.x +
                timelineScroll.x;

            playTick =
                Mathf.Clamp(
                    localX /
                    timelinePixelsPerTick,
                    0f,
                    clip.duration);

            isPlaying = false;

            ApplyToRuntime();

            e.Use();
        }

        /// <summary>
        /// A left click in the key area either selects the key under the cursor or adds a new key
        /// at the clicked tick.
        /// </summary>
        private void HandleTimelineRowInput(Rect rightRows,
    List<TimelineRow> rows,
    float rowH)
        {
            Event e = Event.current;

            if (e.type != EventType.MouseDown || e.button != 0)
                return;

            if (!rightRows.Contains(e.mousePosition))
                return;

            // The bottom and right 16 px are left to the scroll view's scrollbars, so dragging
            // them never creates a key.
            if (e.mousePosition.x > rightRows.xMax - 16f ||
                e.mousePosition.y > rightRows.yMax - 16f)
                return;

            float localX =
                e.mousePosition.x -
                rightRows.x +
                timelineScroll.x;

            float localY =
                e.mousePosition.y -
                rightRows.y +
                timelineScroll.y;

            // Row index comes from the content y and the same 34 px row height used for drawing;
            // clicks below the last row are ignored.
            int rowIndex =
                Mathf.FloorToInt(localY / rowH);

            if (rowIndex < 0 || rowIndex >= rows.Count)
                return;

            TimelineRow row =
                rows[rowIndex];

            MO_RenderAnimTrack track =
                clip.tracks[row.trackIndex];

            // The clicked row is selected before any other handling, so even a click that adds
            // nothing changes the selection.
            selectedTrackIndex =
                row.trackIndex;

            selectedDirectionRow =
                row.directionRow;

            selectedDirection =
                row.direction;

            /* 父轨道：只折叠/展开，不生成关键帧 */
            if (!row.directionRow &&
                track.usePerFacing)
            {
                // A per-facing parent row has no key list to edit. A second click within 0.35 s of
                // the previous one toggles expansion, and any single click only selects the row.
                if (Time.realtimeSinceStartup -
                    lastClickTime <
                    0.35f)
                {
                    track.expandedDirections =
                        !track.expandedDirections;
                }

                lastClickTime =
                    Time.realtimeSinceStartup;

                selectedKeyIndex = -1;
                e.Use();
                return;
            }

            // The tick is rounded to the nearest whole tick and clamped to the clip, unlike the
            // unrounded ruler click.
            int clickedTick =
                Mathf.Clamp(
                    Mathf.RoundToInt(
                        localX /
                        timelinePixelsPerTick),
                    0,
                    clip.duration);

            List<MO_RenderAnimKeyframe> keys =
                track.GetKeyframes(
                    row.directionRow,
                    row.direction);

            float rowY =
                rowIndex * rowH;

            // The hit test rebuilds each block's rectangle with the same formula as DrawKeyBlock.
            // A hit selects that key and moves the playhead to the clicked tick, which need not be
            // the key's start.
            for (int i = 0;
                 i < keys.Count;
                 i++)
            {
                MO_RenderAnimKeyframe k =
                    keys[i];

                float blockX =
                    k.tick *
                    timelinePixelsPerTick;

                float blockW =
                    Mathf.Max(
                        10f,
                        Mathf.Max(1, k.length) *
                        timelinePixelsPerTick);

                Rect block =
                    new Rect(
                        blockX,
                        rowY + 8f,
                        blockW,
                        18f);

                if (block.Contains(
                        new Vector2(
                            localX,
                            localY)))
                {
                    selectedKeyIndex = i;

                    playTick =
                        clickedTick;

                    isPlaying = false;

                    ApplyToRuntime();

                    e.Use();
                    return;
                }
            }

            // A click on empty space adds a key there, selects it by reference, and moves the
            // playhead onto it.
            MO_RenderAnimKeyframe added =
                track.AddKey(
                    clickedTick,
                    row.directionRow,
                    row.direction);

            keys =
                track.GetKeyframes(
                    row.directionRow,
                    row.direction);

            selectedKeyIndex =
                keys.IndexOf(added);

            playTick =
                clickedTick;

            isPlaying = false;

            ApplyToRuntime();

            e.Use();
        }

        // ================= CRUD =================

        private List<TimelineRow> BuildTimelineRows()
        {
            // Each track yields a parent row, followed by four facing rows in AllFacings order
            // when it is per-facing and expanded. trackIndex is the position in clip.tracks, so
            // the list must be rebuilt after any track is added or removed.
            List<TimelineRow> rows = new List<TimelineRow>();

            if (clip?.tracks == null)
                return rows;

            for (int i = 0; i < clip.tracks.Count; i++)
            {
                MO_RenderAnimTrack track = clip.tracks[i];

                rows.Add(new TimelineRow
                {
                    trackIndex = i,
                    directionRow = false,
                    depth = 0,
                    label = track.nodeKey
                });

                if (track.usePerFacing && track.expandedDirections)
                {
                    foreach (Rot4 facing in AllFacings)
                    {
                        rows.Add(new TimelineRow
                        {
                            trackIndex = i,
                            directionRow = true,
                            direction = facing,
                            depth = 1,
                            label = PawnPoseUtility.FacingLabel(facing)
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// One visible timeline or track-panel row. direction is meaningful only when directionRow
        /// is true.
        /// </summary>
        private class TimelineRow
        {
            public int trackIndex;
            public bool directionRow;
            public Rot4 direction;
            public int depth;
            public string label;
        }

        /// <summary>
        /// Maps the selection to a key list. A per-facing track yields a list only when a facing
        /// row is selected, and a shared track always queries with Rot4.South, the same call
        /// ApplyToRuntime and DrawTimeline use.
        /// </summary>
        private List<MO_RenderAnimKeyframe> CurrentKeyList()
        {
            MO_RenderAnimTrack track = SelectedTrack;
            if (track == null) return null;

            if (track.usePerFacing)
            {
                if (!selectedDirectionRow) return null;
                return track.GetKeyframes(true, selectedDirection);
            }

            return track.GetKeyframes(false, Rot4.South);
        }

        /// <summary>
        /// Rebuilds the node list first so the menu reflects the pawn's current render tree.
        /// </summary>
        private void ShowNodePicker()
        {
            RefreshNodeViews();

            List<FloatMenuOption> options = new List<FloatMenuOption>();

            foreach (MO_RenderAnimNodeView view in nodeViews)
            {
                // Each node key can have at most one track, so nodes that already have a track are
                // left out of the menu.
                bool alreadyAdded =
                    clip.tracks.Any(t => t.nodeKey == view.key);

                if (alreadyAdded)
                    continue;

                // Menu entries are indented two spaces per tree depth to show the hierarchy.
                string indent = new string(' ', view.depth * 2);

                options.Add(
                    new FloatMenuOption(
                        indent + view.key,
                        delegate
                        {
                            // The new track is appended and selected on its parent row before the
                            // clip is reapplied.
                            MO_RenderAnimTrack newTrack =
                                new MO_RenderAnimTrack(view.key, view.path);

                            clip.tracks.Add(newTrack);
                            selectedTrackIndex = clip.tracks.Count - 1;
                            selectedDirectionRow = false;
                            selectedDirection = Rot4.South;
                            selectedKeyIndex = 0;

                            ApplyToRuntime();
                        },
                        MenuOptionPriority.Default));
            }

            if (options.Count == 0)
            {
                Messages.Message("没有可添加的渲染节点。", MessageTypeDefOf.RejectInput, false);
                return;
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }

        // ================= 渲染树 =================

        private void RefreshNodeViews()
        {
            // Graphics are initialised first so the render tree exists before its private root is
            // read.
            nodeViews.Clear();

            if (pawn?.Drawer?.renderer == null)
                return;

            pawn.Drawer.renderer.EnsureGraphicsInitialized();
            PawnRenderTree tree = pawn.Drawer.renderer.renderTree;

            PawnRenderNode root = RootNodeField?.GetValue(tree) as PawnRenderNode;
            if (root == null) return;

            TraverseNode(root, 0, "0");
        }

        /// <summary>
        /// Depth-first pre-order walk that records every node with its depth and a dotted path of
        /// child indices. The root is "0", its second child "0.1", and that child's third child
        /// "0.1.2".
        /// </summary>
        private void TraverseNode(PawnRenderNode node, int depth, string path)
        {
            if (node == null) return;

            string key = PawnPoseUtility.GetNodeKey(node);

            nodeViews.Add(new MO_RenderAnimNodeView
            {
                node = node,
                depth = depth,
                path = path,
                key = key
            });

            PawnRenderNode[] children = ChildrenField?.GetValue(node) as PawnRenderNode[];
            if (children == null) return;

            for (int i = 0; i < children.Length; i++)
                TraverseNode(children[i], depth + 1, path + "." + i);
        }

        // ================= 动画应用 =================

        private void ApplyToRuntime()
        {
            // Always starts from the baseline, so a node whose track was removed falls back to its
            // baseline data. Tracks with an empty node key are skipped. Each remaining node is
            // enabled and receives either all four facings or the common data, evaluated at the
            // current playTick.
            if (pawn == null || pose == null)
                return;

            pose.nodes = MO_RenderAnimUtility.CloneNodes(backupNodes);

            foreach (MO_RenderAnimTrack track in clip.tracks)
            {
                if (track == null || track.nodeKey.NullOrEmpty())
                    continue;

                PawnPoseNodeData data = pose.GetOrCreateNode(track.nodeKey);
                data.enabled = true;

                if (track.usePerFacing)
                {
                    data.usePerFacing = true;

                    foreach (Rot4 facing in AllFacings)
                    {
                        PawnPoseDirectionalData value =
                            MO_RenderAnimUtility.EvaluateTrack(track, playTick, true, facing);

                        MO_RenderAnimUtility.CopyData(value, data.DataFor(facing));
                    }
                }
                else
                {
                    data.usePerFacing = false;

                    PawnPoseDirectionalData value =
                        MO_RenderAnimUtility.EvaluateTrack(track, playTick, false, Rot4.South);

                    MO_RenderAnimUtility.CopyData(value, data.common);
                }
            }

            DirtyPawn();
        }

        /// <summary>
        /// Starts a blank clip, clearing selection, playback and scroll positions, and reapplies so
        /// the pose returns to the baseline.
        /// </summary>
        private void NewClip()
        {
            clip = new MO_RenderAnimClip();
            selectedTrackIndex = -1;
            selectedDirectionRow = false;
            selectedDirection = Rot4.South;
            selectedKeyIndex = -1;
            playTick = 0f;
            isPlaying = false;
            timelineScroll = Vector2.zero;
            trackScroll = Vector2.zero;
            propertyScroll = Vector2.zero;
            ApplyToRuntime();
        }

        /// <summary>
        /// Export and import folder under the game's save-data path. CreateDirectory does nothing
        /// if the folder already exists.
        /// </summary>
        public string GetDefaultAnimDirectory()
        {
            string dir = System.IO.Path.Combine(GenFilePaths.SaveDataFolderPath, "MO_RenderAnimations");
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }

        private void OpenImportWindow()
        {
            Find.WindowStack.Add(new Dialog_RenderAnimImportWindow(this, GetDefaultAnimDirectory()));
        }

        /// <summary>
        /// The file name comes from the sanitised defName, or from "MO_Anim_" plus the sanitised
        /// clip name when defName is empty. WriteAllText replaces an existing file of that name,
        /// and any IO error is shown as a message instead of propagating.
        /// </summary>
        private void ExportXml()
        {
            try
            {
                string dir = GetDefaultAnimDirectory();
                string defName = clip.defName.NullOrEmpty() ? "MO_Anim_" + MakeSafeDefName(clip.clipName) : MakeSafeDefName(clip.defName);
                string path = System.IO.Path.Combine(dir, defName + ".xml");

                System.IO.File.WriteAllText(path, BuildXml());
                Messages.Message("已导出: " + path, MessageTypeDefOf.PositiveEvent, false);
            }
            catch (Exception ex)
            {
                Messages.Message("导出失败: " + ex.Message, MessageTypeDefOf.RejectInput, false);
            }
        }
        /// <summary>
        /// The imported clip replaces the current one only after parsing succeeds. The first track,
        /// if any, is selected on its parent row, playback is reset, and exceptions are reported as
        /// a message.
        /// </summary>
        public void ImportXmlFrom(string path)
        {
            try
            {
                MO_RenderAnimClip imported = LoadClipFromXml(path);

                if (imported == null)
                {
                    Messages.Message("导入失败：XML 内容无效。", MessageTypeDefOf.RejectInput, false);
                    return;
                }

                clip = imported;

                selectedTrackIndex = clip.tracks.Count > 0 ? 0 : -1;
                selectedDirectionRow = false;
                selectedDirection = Rot4.South;
                selectedKeyIndex = -1;
                playTick = 0f;
                isPlaying = false;
                timelineScroll = Vector2.zero;
                trackScroll = Vector2.zero;
                propertyScroll = Vector2.zero;

                ApplyToRuntime();

                Messages.Message("已导入: " + System.IO.Path.GetFileName(path), MessageTypeDefOf.PositiveEvent, false);
            }
            catch (Exception ex)
            {
                Messages.Message("导入失败: " + ex.Message, MessageTypeDefOf.RejectInput, false);
            }
        }

        /// <summary>
        /// Writes a Def document by hand. The label falls back to the clip name. Empty def lists
        /// are omitted. A per-facing track writes only its four facing lists, and a shared track
        /// only its shared list. Booleans are lower-cased. The clip name itself is not written, so
        /// on import it falls back to the file name.
        /// </summary>
        private string BuildXml()
        {
            StringBuilder sb = new StringBuilder();
            string defName = clip.defName;
            if (defName.NullOrEmpty())
                defName = "MO_Anim_" + MakeSafeDefName(clip.clipName);

            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<Defs>");
            sb.AppendLine("  <!-- 这是 MO 渲染动画编辑器导出的正式动画 Def，可直接放入 Defs/XML 中读取。 -->");
            sb.AppendLine("  <MO_RenderAnimClipDef>");
            sb.AppendLine("    <defName>" + Esc(defName) + "</defName>");
            sb.AppendLine("    <label>" + Esc(clip.label.NullOrEmpty() ? clip.clipName : clip.label) + "</label>");
            sb.AppendLine("    <duration>" + clip.duration + "</duration>");
            sb.AppendLine("    <loop>" + clip.loop.ToString().ToLowerInvariant() + "</loop>");
            sb.AppendLine("    <priority>" + clip.priority + "</priority>");

            AppendDefNameListXml(sb, "raceDefs", clip.raceDefsCsv);
            AppendDefNameListXml(sb, "pawnKinds", clip.pawnKindsCsv);
            AppendDefNameListXml(sb, "jobDefs", clip.jobDefsCsv);
            AppendDefNameListXml(sb, "hediffDefs", clip.hediffDefsCsv);

            sb.AppendLine("    <tracks>");

            foreach (MO_RenderAnimTrack track in clip.tracks)
            {
                sb.AppendLine("      <li>");
                sb.AppendLine("        <nodeKey>" + Esc(track.nodeKey) + "</nodeKey>");
                sb.AppendLine("        <nodePath>" + Esc(track.nodePath) + "</nodePath>");
                sb.AppendLine("        <usePerFacing>" + track.usePerFacing.ToString().ToLowerInvariant() + "</usePerFacing>");
                sb.AppendLine("        <expandedDirections>" + track.expandedDirections.ToString().ToLowerInvariant() + "</expandedDirections>");

                if (!track.usePerFacing)
                {
                    AppendKeyframeListXml(sb, "keyframes", track.keyframes);
                }
                else
                {
                    AppendKeyframeListXml(sb, "keyframesNorth", track.keyframesNorth);
                    AppendKeyframeListXml(sb, "keyframesEast", track.keyframesEast);
                    AppendKeyframeListXml(sb, "keyframesSouth", track.keyframesSouth);
                    AppendKeyframeListXml(sb, "keyframesWest", track.keyframesWest);
                }

                sb.AppendLine("      </li>");
            }

            sb.AppendLine("    </tracks>");
            sb.AppendLine("  </MO_RenderAnimClipDef>");
            sb.AppendLine("</Defs>");
            return sb.ToString();
        }
        /// <summary>
        /// Writes one &lt;li&gt; per cleaned value, and nothing at all when the list is empty.
        /// </summary>
        private void AppendDefNameListXml(
    StringBuilder sb,
    string listName,
    string csv)
        {
            List<string> values = SplitCsv(csv);

            if (values.Count == 0)
                return;

            sb.AppendLine("    <" + listName + ">");

            foreach (string value in values)
            {
                sb.AppendLine("      <li>" + Esc(value) + "</li>");
            }

            sb.AppendLine("    </" + listName + ">");
        }

        /// <summary>
        /// Splits on commas, trims each part, and drops empty parts and repeats while keeping
        /// first-seen order. For example, "Wait, , LayDown,Wait" gives Wait and LayDown.
        /// </summary>
        private List<string> SplitCsv(string csv)
        {
            List<string> result = new List<string>();

            if (csv.NullOrEmpty())
                return result;

            string[] parts = csv.Split(',');

            foreach (string part in parts)
            {
                string clean = part.Trim();

                if (!clean.NullOrEmpty() &&
                    !result.Contains(clean))
                {
                    result.Add(clean);
                }
            }

            return result;
        }
        /// <summary>
        /// The list element is always written, even when empty. Null keys are skipped, and a key
        /// with null data is written with default values. The pose values go inside the key's
        /// data element, as MO_RenderAnimKeyframe holds them. Vectors use the "(x, y, z)" form with
        /// invariant numbers, which ParseVector2/ParseVector3 read back.
        /// </summary>
        private void AppendKeyframeListXml(StringBuilder sb, string listName, List<MO_RenderAnimKeyframe> keyframes)
        {
            sb.AppendLine("        <" + listName + ">");

            if (keyframes != null)
            {
                foreach (MO_RenderAnimKeyframe key in keyframes)
                {
                    if (key == null) continue;

                    PawnPoseDirectionalData d = key.data ?? new PawnPoseDirectionalData();

                    sb.AppendLine("          <li>");
                    sb.AppendLine("            <tick>" + key.tick + "</tick>");
                    sb.AppendLine("            <length>" + key.length + "</length>");
                    sb.AppendLine("            <data>");
                    sb.AppendLine("              <offset>(" + F(d.offset.x) + ", " + F(d.offset.y) + ", " + F(d.offset.z) + ")</offset>");
                    sb.AppendLine("              <layerOffset>" + F(d.layerOffset) + "</layerOffset>");
                    sb.AppendLine("              <pivotOffset>(" + F(d.pivotOffset.x) + ", " + F(d.pivotOffset.y) + ")</pivotOffset>");
                    sb.AppendLine("              <angle>" + F(d.angle) + "</angle>");
                    sb.AppendLine("              <scale>(" + F(d.scale.x) + ", " + F(d.scale.y) + ")</scale>");
                    sb.AppendLine("            </data>");
                    sb.AppendLine("          </li>");
                }
            }

            sb.AppendLine("        </" + listName + ">");
        }

        /// <summary>
        /// XmlResolver is null, so the loader does not fetch external resources. The root is the
        /// first MO_RenderAnimClipDef anywhere in the document, or else MO_RenderAnimClip. Missing
        /// fields fall back to defaults: duration 60, loop on, priority 0.
        /// </summary>
        private static MO_RenderAnimClip LoadClipFromXml(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);

            XmlNode root = doc.SelectSingleNode("//MO_RenderAnimClipDef")
                        ?? doc.SelectSingleNode("//MO_RenderAnimClip");

            if (root == null)
                return null;

            MO_RenderAnimClip clip = new MO_RenderAnimClip();

            clip.clipName = XmlText(root, "clipName", Path.GetFileNameWithoutExtension(path));
            clip.defName = XmlText(root, "defName", "MO_Anim_" + MakeSafeDefName(clip.clipName));
            clip.label = XmlText(root, "label", clip.clipName);
            clip.duration = XmlInt(root, "duration", 60);
            clip.loop = XmlBool(root, "loop", true);
            clip.priority = XmlInt(root, "priority", 0);

            clip.raceDefsCsv = XmlListCsv(root, "raceDefs");
            clip.pawnKindsCsv = XmlListCsv(root, "pawnKinds");
            clip.jobDefsCsv = XmlListCsv(root, "jobDefs");
            clip.hediffDefsCsv = XmlListCsv(root, "hediffDefs");

            clip.tracks = new List<MO_RenderAnimTrack>();

            XmlNode tracksNode = root.SelectSingleNode("tracks");
            if (tracksNode != null)
            {
                XmlNodeList trackNodes = tracksNode.SelectNodes("li");
                if (trackNodes != null)
                {
                    foreach (XmlNode trackNode in trackNodes)
                    {
                        // Every key list is read whatever usePerFacing says, so a per-facing track
                        // keeps any shared keys found in the file.
                        MO_RenderAnimTrack track = new MO_RenderAnimTrack();

                        track.nodeKey = XmlText(trackNode, "nodeKey", "");
                        track.nodePath = XmlText(trackNode, "nodePath", "");
                        track.usePerFacing = XmlBool(trackNode, "usePerFacing", false);
                        track.expandedDirections = XmlBool(trackNode, "expandedDirections", true);

                        track.keyframes = ReadKeyframeList(trackNode, "keyframes");
                        track.keyframesNorth = ReadKeyframeList(trackNode, "keyframesNorth");
                        track.keyframesEast = ReadKeyframeList(trackNode, "keyframesEast");
                        track.keyframesSouth = ReadKeyframeList(trackNode, "keyframesSouth");
                        track.keyframesWest = ReadKeyframeList(trackNode, "keyframesWest");

                        // A shared track with no keys is given one key at tick 0, and tracks
                        // without a node key are dropped.
                        if (!track.usePerFacing && track.keyframes.Count == 0)
                            track.keyframes.Add(new MO_RenderAnimKeyframe(0));

                        if (!track.nodeKey.NullOrEmpty())
                        {
                            track.SortKeys();
                            clip.tracks.Add(track);
                        }
                    }
                }
            }

            // Duration is checked after parsing, so 0 or a negative value becomes 60.
            if (clip.duration < 1) clip.duration = 60;
            if (clip.clipName.NullOrEmpty()) clip.clipName = Path.GetFileNameWithoutExtension(path);

            return clip;
        }

        /// <summary>
        /// A missing list gives an empty list. Each key's length is at least 1, and missing values
        /// default to zero offsets, pivot and angle and a scale of (1, 1). The values are read from
        /// the key's data element, or from the key itself in the older flat form. The result is
        /// sorted by tick.
        /// </summary>
        private static List<MO_RenderAnimKeyframe> ReadKeyframeList(XmlNode trackNode, string listName)
        {
            List<MO_RenderAnimKeyframe> result = new List<MO_RenderAnimKeyframe>();

            XmlNode listNode = trackNode.SelectSingleNode(listName);
            if (listNode == null)
                return result;

            XmlNodeList nodes = listNode.SelectNodes("li");
            if (nodes == null)
                return result;

            foreach (XmlNode node in nodes)
            {
                MO_RenderAnimKeyframe key = new MO_RenderAnimKeyframe();

                key.tick = XmlInt(node, "tick", 0);
                key.length = Mathf.Max(1, XmlInt(node, "length", 1));

                PawnPoseDirectionalData data = new PawnPoseDirectionalData();
                XmlNode dataNode = node.SelectSingleNode("data") ?? node;

                data.offset = ParseVector3(XmlText(dataNode, "offset", "(0, 0, 0)"));
                data.layerOffset = XmlFloat(dataNode, "layerOffset", 0f);
                data.pivotOffset = ParseVector2(XmlText(dataNode, "pivotOffset", "(0, 0)"));
                data.angle = XmlFloat(dataNode, "angle", 0f);
                data.scale = ParseVector2(XmlText(dataNode, "scale", "(1, 1)"));

                key.data = data;

                result.Add(key);
            }

            result.Sort((a, b) => a.tick.CompareTo(b.tick));
            return result;
        }

        /// <summary>
        /// Returns the default only when the child element is missing. An empty element yields an
        /// empty string, which the typed readers then fail to parse and replace with their own
        /// default.
        /// </summary>
        private static string XmlText(XmlNode node, string childName, string defaultValue)
        {
            XmlNode child = node.SelectSingleNode(childName);
            if (child == null)
                return defaultValue;

            return child.InnerText ?? defaultValue;
        }

        /// <summary>
        /// Parses with the current culture, unlike XmlFloat.
        /// </summary>
        private static int XmlInt(XmlNode node, string childName, int defaultValue)
        {
            string raw = XmlText(node, childName, defaultValue.ToString());
            if (int.TryParse(raw, out int value))
                return value;

            return defaultValue;
        }

        /// <summary>
        /// bool.TryParse ignores case, so "True" and "true" both read as true.
        /// </summary>
        private static bool XmlBool(XmlNode node, string childName, bool defaultValue)
        {
            string raw = XmlText(node, childName, defaultValue ? "true" : "false");
            if (bool.TryParse(raw, out bool value))
                return value;

            return defaultValue;
        }

        /// <summary>
        /// Uses the invariant culture, so decimal points in exported files parse the same on every
        /// system locale.
        /// </summary>
        private static float XmlFloat(XmlNode node, string childName, float defaultValue)
        {
            string raw = XmlText(node, childName, defaultValue.ToString(CultureInfo.InvariantCulture));
            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                return value;

            return defaultValue;
        }
        /// <summary>
        /// Joins the list items back into the ", " comma text the export fields use, trimming them
        /// and dropping empties and repeats. A missing list gives an empty string.
        /// </summary>
        private static string XmlListCsv(XmlNode node, string listName)
        {
            XmlNode listNode = node.SelectSingleNode(listName);

            if (listNode == null)
                return "";

            List<string> values = new List<string>();

            XmlNodeList childNodes = listNode.SelectNodes("li");

            if (childNodes != null)
            {
                foreach (XmlNode childNode in childNodes)
                {
                    string value = childNode.InnerText?.Trim();

                    if (!value.NullOrEmpty() &&
                        !values.Contains(value))
                    {
                        values.Add(value);
                    }
                }
            }

            return string.Join(", ", values.ToArray());
        }

        /// <summary>
        /// Strips parentheses and spaces, then splits on commas. A missing or unparsable component
        /// becomes 0, so "(0.1, 0.2)" gives (0.1, 0.2) and "(2)" gives (2, 0).
        /// </summary>
        private static Vector2 ParseVector2(string raw)
        {
            string[] parts = CleanVectorText(raw).Split(',');
            float x = parts.Length > 0 ? ParseFloat(parts[0], 0f) : 0f;
            float y = parts.Length > 1 ? ParseFloat(parts[1], 0f) : 0f;
            return new Vector2(x, y);
        }

        /// <summary>
        /// Same format as ParseVector2 with a third component, which is also 0 when missing.
        /// </summary>
        private static Vector3 ParseVector3(string raw)
        {
            string[] parts = CleanVectorText(raw).Split(',');
            float x = parts.Length > 0 ? ParseFloat(parts[0], 0f) : 0f;
            float y = parts.Length > 1 ? ParseFloat(parts[1], 0f) : 0f;
            float z = parts.Length > 2 ? ParseFloat(parts[2], 0f) : 0f;
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Removes every parenthesis and space, so only the numbers and commas remain for
        /// splitting.
        /// </summary>
        private static string CleanVectorText(string raw)
        {
            if (raw == null) return "";
            return raw.Replace("(", "").Replace(")", "").Replace(" ", "").Trim();
        }

        private static float ParseFloat(string text, float defaultValue)
        {
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                return value;

            return defaultValue;
        }

        /// <summary>
        /// Escapes &amp;, &lt;, &gt;, " and ' for element text; null becomes an empty string.
        /// </summary>
        private string Esc(string s)
        {
            return SecurityElement.Escape(s ?? "");
        }

        /// <summary>
        /// Invariant format with up to three decimals and no trailing zeros: 0.12345 → "0.123", 1f
        /// → "1".
        /// </summary>
        private string F(float f)
        {
            return f.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps only letters, digits and underscores; char.IsLetterOrDigit also admits non-Latin
        /// letters. "Run Cycle-2" becomes "RunCycle2", and an input with nothing left becomes
        /// "NewRenderAnimation".
        /// </summary>
        private static string MakeSafeDefName(string raw)
        {
            if (raw.NullOrEmpty()) return "NewRenderAnimation";

            StringBuilder sb = new StringBuilder();

            foreach (char c in raw)
            {
                if (char.IsLetterOrDigit(c) || c == '_')
                    sb.Append(c);
            }

            string result = sb.ToString();

            return result.NullOrEmpty()
                ? "NewRenderAnimation"
                : result;
        }

        // ================= 播放 & 热键 =================

        private void HandleHotkeys()
        {
            // Only KeyDown events are handled. The checks are independent ifs, and each handled
            // key consumes the event.
            Event e = Event.current;
            if (e.type != EventType.KeyDown) return;

            // Space mirrors the play button: it restarts from 0 when at the end and leaves
            // applying to the playback branch.
            if (e.keyCode == KeyCode.Space)
            {
                isPlaying = !isPlaying;
                if (isPlaying && playTick >= clip.duration)
                    playTick = 0f;
                e.Use();
            }

            if (e.keyCode == KeyCode.Home)
            {
                playTick = 0f;
                isPlaying = false;
                ApplyToRuntime();
                e.Use();
            }

            if (e.keyCode == KeyCode.End)
            {
                playTick = clip.duration;
                isPlaying = false;
                ApplyToRuntime();
                e.Use();
            }

            // Delete removes the selected key from the current list by reference and reapplies. It
            // does nothing while a per-facing parent row is selected, because SelectedKey is null
            // there.
            if (e.keyCode == KeyCode.Delete &&
                SelectedTrack != null &&
                SelectedKey != null)
            {
                List<MO_RenderAnimKeyframe> keys =
                    CurrentKeyList();

                if (keys != null)
                {
                    keys.Remove(SelectedKey);

                    selectedKeyIndex = -1;

                    ApplyToRuntime();

                    e.Use();
                }
            }
        }

        // ================= 窗口关闭 =================

        public override void PreClose()
        {
            // Unless the pose was kept, the baseline is put back and the pawn redrawn, undoing the
            // preview.
            base.PreClose();

            if (!keepCurrentPoseOnClose && pose != null)
            {
                pose.nodes = MO_RenderAnimUtility.CloneNodes(backupNodes);
                DirtyPawn();
            }
        }

        /// <summary>
        /// Marks the render tree, the portrait cache and the texture atlas frame set dirty, so both
        /// the map sprite and the preview pick up the new pose.
        /// </summary>
        private void DirtyPawn()
        {
            if (pawn?.Drawer?.renderer?.renderTree != null)
                pawn.Drawer.renderer.renderTree.SetDirty();

            PortraitsCache.SetDirty(pawn);
            GlobalTextureAtlasManager.TryMarkPawnFrameSetDirty(pawn);
        }

        // ================= UI Helpers =================

        private void DrawSmallLabel(ref float y, Rect viewRect, string text)
        {
            // Draws one 20 px dim line and advances y. It leaves the font at Small afterwards.
            Text.Font = GameFont.Tiny;
            GUI.color = C_Dim;
            Widgets.Label(new Rect(viewRect.x, y, viewRect.width, 20f), text);
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
            y += 20f;
        }

        /// <summary>
        /// Returns whether the box was toggled, and advances y by 32 px.
        /// </summary>
        private bool CheckboxLine(ref float y, Rect viewRect, string label, ref bool value)
        {
            bool old = value;
            Widgets.CheckboxLabeled(new Rect(viewRect.x, y, viewRect.width, 28f), label, ref value);
            y += 32f;
            return old != value;
        }

        /// <summary>
        /// Slider, text box, arrow buttons and reset are evaluated in that order, and whichever
        /// changes the value last wins. Typed text is parsed with the current culture and clamped
        /// to min..max, and each arrow moves the value by one step within that range. changed is
        /// set only when the value differs beyond Approximately. The caller must assign the
        /// returned value back.
        /// </summary>
        private float SliderLine(
    ref float y,
    Rect viewRect,
    string label,
    float value,
    float min,
    float max,
    ref bool changed,
    float step = 0.01f,
    float resetValue = 0f)
        {
            Rect row = new Rect(viewRect.x, y, viewRect.width, 32f);

            // 假设 viewRect.width = 300：
            // label: x, y+6, 80, 24
            // slider: label.xMax + 10, y+8, width-230, 20
            // value box: right side minus 135
            // buttons: right side minus 72 / 48 / 24

            Rect labelRect = new Rect(
                row.x,
                row.y + 6f,
                80f,
                24f);

            // The slider takes the row width minus 90 px on the left and 140 px on the right. For
            // a 300 px row that leaves 70 px.
            Rect sliderRect = new Rect(
                row.x + 90f,
                row.y + 8f,
                row.width - 90f - 140f,
                20f);

            Rect valueBoxRect = new Rect(
                row.xMax - 135f,
                row.y + 3f,
                58f,
                26f);

            Rect leftButtonRect = new Rect(
                row.xMax - 72f,
                row.y + 3f,
                22f,
                24f);

            Rect rightButtonRect = new Rect(
                row.xMax - 48f,
                row.y + 3f,
                22f,
                24f);

            Rect resetButtonRect = new Rect(
                row.xMax - 24f,
                row.y + 3f,
                22f,
                24f);

            Widgets.Label(labelRect, label);

            float oldValue = value;

            value = Widgets.HorizontalSlider(
                sliderRect,
                value,
                min,
                max);

            // The box shows at most two decimals, so 0.125 appears as "0.13", unless it shows the
            // text typed into it while the value is still the one that text gave, so a partial
            // number such as "-" or "0." can be typed. A new value is parsed only when the text
            // differs from that display; a clamped number shows the clamped value.
            string text = value.ToString("0.##");
            if (typedTexts.TryGetValue(label, out var typed) && typed.value == value)
                text = typed.text;

            string newText = Widgets.TextField(
                valueBoxRect,
                text);

            if (newText != text)
            {
                bool clamped = false;
                if (float.TryParse(newText, out float t))
                {
                    value = Mathf.Clamp(t, min, max);
                    clamped = value != t;
                }
                typedTexts[label] = (newText, clamped ? float.NaN : value);
            }

            if (Widgets.ButtonImage(
                    leftButtonRect,
                    MO_PoseTex.ArrowLeft))
            {
                value = Mathf.Clamp(value - step, min, max);
            }

            if (Widgets.ButtonImage(
                    rightButtonRect,
                    MO_PoseTex.ArrowRight))
            {
                value = Mathf.Clamp(value + step, min, max);
            }

            if (Widgets.ButtonImage(
                    resetButtonRect,
                    MO_PoseTex.Reset))
            {
                value = resetValue;
            }

            TooltipHandler.TipRegion(
                leftButtonRect,
                "减少");

            TooltipHandler.TipRegion(
                rightButtonRect,
                "增加");

            TooltipHandler.TipRegion(
                resetButtonRect,
                "重置");

            if (!Mathf.Approximately(oldValue, value))
                changed = true;

            y += 36f;

            return value;
        }

        /// <summary>
        /// Fills the panel, draws its border and a 24 px header bar, and writes the title in the
        /// accent colour. It then restores the anchor and colour.
        /// </summary>
        private static void PanelFrame(Rect r, string title)
        {
            Widgets.DrawBoxSolid(r, C_Panel);
            Widgets.DrawBox(r, 1);
            Widgets.DrawBoxSolid(new Rect(r.x, r.y, r.width, 24f), C_Header);

            GUI.color = C_Accent;
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(new Rect(r.x + 10f, r.y, r.width - 20f, 24f), title);
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Content area 30 px below the panel top (24 px header plus a 6 px gap) with a 6 px inset
        /// on the sides and bottom. A 714 px wide panel yields 702 px of content.
        /// </summary>
        private static Rect PanelInner(Rect r)
        {
            return new Rect(r.x + 6f, r.y + 30f, r.width - 12f, r.height - 36f);
        }

        /// <summary>
        /// Tints the button with the accent colour while active and restores whatever GUI.color was
        /// set before.
        /// </summary>
        private static bool Button(Rect rect, string label, bool active)
        {
            Color old = GUI.color;

            if (active)
                GUI.color = C_Accent;

            bool pressed =
                Widgets.ButtonText(rect, label);

            GUI.color = old;

            return pressed;
        }
    }

}
