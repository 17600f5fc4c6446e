/*
 * Builds a three-pane debug window for one pawn: a filterable list of the pawn's render-tree
 * nodes, an editor for the pose record of the selected node, and a portrait preview.
 * RefreshNodeTree reads the render tree's private root and child arrays by reflection and flattens
 * them depth-first into nodeViews, tagging each view with a key that links it to a record in the
 * pose controller. Selecting a row pairs a view with that record, and the editor writes straight
 * into the record's fields. When anything changes, DirtyPawn invalidates the render tree, portrait
 * cache and texture atlas so the next draw uses the new values. The preview facing also chooses
 * which direction the editor works on, unless the node forces its own facing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Verse;
using RimWorld;

namespace BRAVINOR
{
    public class Dialog_PawnPoseEditor : Window
    {
        /// <summary>
        /// Handles to private fields of RimWorld's render tree and render node, looked up once by
        /// Harmony's AccessTools. If a field is not found the handle is null, and callers read it
        /// through ?. so the tree simply comes out empty or childless instead of throwing.
        /// </summary>
        private static readonly FieldInfo RootNodeField = AccessTools.Field(typeof(PawnRenderTree), "rootNode");
        private static readonly FieldInfo ChildrenField = AccessTools.Field(typeof(PawnRenderNode), "children");

        private Pawn pawn;
        /// <summary>
        /// Holds the per-node debug records that outlive this window. Every edit made here writes
        /// into records owned by this controller, not into copies.
        /// </summary>
        private Hediff_PawnPoseController pose;

        /// <summary>
        /// Flat depth-first list rebuilt by RefreshNodeTree. A parent always comes before its
        /// children, which lets the tree pane draw it in order with indentation alone.
        /// </summary>
        private List<RenderNodeView> nodeViews = new List<RenderNodeView>();

        private Vector2 treeScroll;
        private Vector2 editorScroll;
        /// <summary>Text typed into each slider's field, by row label, with the value it gave.</summary>
        private readonly Dictionary<string, (string text, float value)> typedTexts = new Dictionary<string, (string text, float value)>();

        /// <summary>
        /// The selected view and its record are always set together; the editor draws only when
        /// both are non-null.
        /// </summary>
        private RenderNodeView selectedView;
        private PawnPoseNodeData selectedData;

        private string searchText = "";
        private bool onlyDrawable = false;
        private bool onlyDebugged = false;

        /// <summary>
        /// Preview framing state passed to the portrait request. previewFacing also picks the
        /// direction being edited when the node does not override its facing.
        /// </summary>
        private Rot4 previewFacing = Rot4.South;
        private float previewScale = 1f;
        private float previewOffsetX = 0f;
        private float previewOffsetZ = 0f;

        public override Vector2 InitialSize =>
            new Vector2(1180f, 720f);

        /// <summary>
        /// Sets up a non-pausing, draggable window that lets clicks through to the game around it
        /// and stays open when clicked outside. It builds the node list right away, so the first
        /// node is already selected when the window opens.
        /// </summary>
        public Dialog_PawnPoseEditor(Pawn pawn, Hediff_PawnPoseController pose)
        {
            this.pawn = pawn;
            this.pose = pose;

            draggable = true;
            forcePause = false;
            doCloseX = true;
            absorbInputAroundWindow = false;
            closeOnClickedOutside = false;

            RefreshNodeTree();
        }

        /// <summary>
        /// Lays out a 42-px top bar, then three columns below it separated by 10-px gaps. The tree
        /// is 360 wide, the editor 420, and the preview takes whatever width is left: for an inRect
        /// 1144 wide, that is 1144 - 360 - 420 - 20 = 344.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            Rect topRect = new Rect(inRect.x, inRect.y, inRect.width, 42f);
            DrawTopBar(topRect);

            Rect treeRect = new Rect(
                inRect.x,
                topRect.yMax + 8f,
                360f,
                inRect.height - 50f
            );

            Rect editorRect = new Rect(
                treeRect.xMax + 10f,
                treeRect.y,
                420f,
                treeRect.height
            );

            Rect previewRect = new Rect(
                editorRect.xMax + 10f,
                treeRect.y,
                inRect.width - treeRect.width - editorRect.width - 20f,
                treeRect.height
            );

            DrawNodeTree(treeRect);
            DrawNodeEditor(editorRect);
            DrawPreview(previewRect);
        }

        private void DrawTopBar(Rect rect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(rect.x, rect.y, 500f, 30f), " 渲染树调试面板");

            Text.Font = GameFont.Tiny;
            Widgets.Label(
                new Rect(rect.x, rect.y + 24f, 500f, 18f),
                pawn.LabelShort + " / " + pawn.def.defName
            );

            Text.Font = GameFont.Small;

            // The confirmation delegate runs later, when the user accepts. It resets every record
            // in the controller, not only the selected one, and then invalidates the pawn once.
            if (Widgets.ButtonText(new Rect(rect.xMax - 330f, rect.y + 4f, 100f, 30f), "清空调试"))
            {
                Find.WindowStack.Add(
                    Dialog_MessageBox.CreateConfirmation(
                        "你确定要清空所有节点调试值吗？",
                        delegate
                        {
                            foreach (PawnPoseNodeData node in pose.nodes)
                            {
                                ResetNode(node);
                            }
                            DirtyPawn();
                        }
                    )
                );
            }

            // Rebuilds the node list from the live render tree, for example after apparel or body
            // changes, and redraws the pawn.
            if (Widgets.ButtonText(new Rect(rect.xMax - 220f, rect.y + 4f, 100f, 30f), "刷新节点"))
            {
                RefreshNodeTree();
                DirtyPawn();
            }

            if (Widgets.ButtonText(new Rect(rect.xMax - 110f, rect.y + 4f, 100f, 30f), "关闭"))
            {
                Close();
            }
        }

        private void DrawNodeTree(Rect rect)
        {
            Widgets.DrawMenuSection(rect);

            Rect titleRect = new Rect(rect.x + 8f, rect.y + 8f, rect.width - 16f, 24f);
            Widgets.Label(titleRect, "渲染树节点");

            Rect searchRect = new Rect(rect.x + 8f, titleRect.yMax + 6f, rect.width - 16f, 28f);
            // searchText is stored every frame, so the filter below reacts as the user types.
            searchText = Widgets.TextField(searchRect, searchText);

            Rect filterRect = new Rect(rect.x + 8f, searchRect.yMax + 6f, rect.width - 16f, 28f);
            // Clears both checkboxes and the search text together, so every node becomes visible
            // again.
            if (Widgets.ButtonText(new Rect(filterRect.x, filterRect.y, 80f, 26f), "显示全部"))
            {
                onlyDrawable = false;
                onlyDebugged = false;
                searchText = "";
            }

            Widgets.CheckboxLabeled(new Rect(filterRect.x + 90f, filterRect.y, 110f, 26f), "只看可绘制", ref onlyDrawable);
            Widgets.CheckboxLabeled(new Rect(filterRect.x + 205f, filterRect.y, 110f, 26f), "只看已调试", ref onlyDebugged);

            List<RenderNodeView> visibleNodes = FilteredNodeViews();

            Rect outerRect = new Rect(
                rect.x + 6f,
                filterRect.yMax + 6f,
                rect.width - 12f,
                rect.height - 98f
            );

            // The scroll content grows with the row count at 46 px per row plus 8 px of padding.
            // For example, 30 rows give 30 * 46 + 8 = 1388 px. It never shrinks below the visible
            // area.
            Rect viewRect = new Rect(
                0f,
                0f,
                outerRect.width - 16f,
                Mathf.Max(outerRect.height, visibleNodes.Count * 46f + 8f)
            );

            Widgets.BeginScrollView(outerRect, ref treeScroll, viewRect);

            float y = 4f;

            foreach (RenderNodeView view in visibleNodes)
            {
                Rect rowRect = new Rect(4f, y, viewRect.width - 8f, 42f);

                // Selection is compared by reference. Only the view object stored in selectedView
                // gets highlighted, and hover highlighting applies to the other rows.
                if (selectedView == view)
                {
                    Widgets.DrawHighlightSelected(rowRect);
                }
                else if (Mouse.IsOver(rowRect))
                {
                    Widgets.DrawHighlight(rowRect);
                }

                // The invisible button covers the whole row and is drawn before the icon and
                // labels. Clicking anywhere on the row selects it and fetches the record stored
                // under that node's key.
                if (Widgets.ButtonInvisible(rowRect))
                {
                    selectedView = view;
                    selectedData = pose.GetOrCreateNode(view.key);
                }

                // Each depth level indents the row by 18 px, so a grandchild of the root (depth 2)
                // starts 36 px in.
                float indent = view.depth * 18f;
                string title = GetReadableNodeLabel(view.node);
                string typeName = view.node?.Worker?.GetType().Name ?? "NoWorker";

                Rect iconRect = new Rect(rowRect.x + indent, rowRect.y + 7f, 28f, 28f);
                DrawNodeIcon(iconRect, view.node);

                Rect titleLabelRect = new Rect(iconRect.xMax + 8f, rowRect.y + 4f, rowRect.width - indent - 40f, 20f);
                Rect subLabelRect = new Rect(iconRect.xMax + 8f, rowRect.y + 22f, rowRect.width - indent - 40f, 18f);

                Text.Font = GameFont.Small;
                Widgets.Label(titleLabelRect, title);

                Text.Font = GameFont.Tiny;
                // GUI.color and Text.Font are global IMGUI state. They are set back to white and
                // Small after the grey sub-label so that later rows and panels draw normally.
                GUI.color = Color.gray;
                Widgets.Label(subLabelRect, view.path + " / " + typeName);
                GUI.color = Color.white;

                Text.Font = GameFont.Small;
                y += 46f;
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Applies up to three filters in sequence, and a node must pass every active one. The
        /// query stays lazy until ToList, so each frame re-evaluates it against the current
        /// settings and records.
        /// </summary>
        private List<RenderNodeView> FilteredNodeViews()
        {
            IEnumerable<RenderNodeView> result = nodeViews;

            if (!searchText.NullOrEmpty())
            {
                // Matching is a case-insensitive substring test against the readable label, the
                // index path, the record key and the worker type name. For example, "head" matches
                // a node whose path or label contains "Head".
                string lower = searchText.ToLower();

                result = result.Where(v =>
                    GetReadableNodeLabel(v.node).ToLower().Contains(lower) ||
                    v.path.ToLower().Contains(lower) ||
                    v.key.ToLower().Contains(lower) ||
                    (v.node?.Worker?.GetType().Name ?? "").ToLower().Contains(lower)
                );
            }

            if (onlyDrawable)
            {
                // One default draw-parameter set is built per call and shared by every node's
                // CanDrawNow check. A node whose check throws, or that has no worker, counts as
                // not drawable and is hidden.
                PawnDrawParms parms = PawnDrawParms.DefaultFor(pawn);

                result = result.Where(v =>
                {
                    try
                    {
                        return v.node?.Worker != null && v.node.Worker.CanDrawNow(v.node, parms);
                    }
                    catch
                    {
                        return false;
                    }
                });
            }

            if (onlyDebugged)
            {
                // GetNode can return null for a node that has no record yet. Such nodes are
                // treated as not debugged, so this filter never needs a record to exist.
                result = result.Where(v =>
                {
                    PawnPoseNodeData data = pose.GetNode(v.key);
                    return data != null && IsNodeDebugged(data);
                });
            }

            return result.ToList();
        }

        /// <summary>
        /// Shows the node's primary graphic texture scaled to fit, with a border. If the node has
        /// no graphic, material or texture, or if reading them throws, it falls through to a dark
        /// placeholder box.
        /// </summary>
        private void DrawNodeIcon(Rect rect, PawnRenderNode node)
        {
            try
            {
                Texture tex = node?.PrimaryGraphic?.MatSingle?.mainTexture;

                if (tex != null)
                {
                    GUI.DrawTexture(rect, tex, ScaleMode.ScaleToFit);
                    Widgets.DrawBox(rect);
                    return;
                }
            }
            catch
            {
            }

            Widgets.DrawBoxSolid(rect, new Color(0.08f, 0.1f, 0.12f));
            // The anchor and colour are changed only to centre the placeholder text. Both are
            // restored so the tree labels drawn next are not centred or grey.
            Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = Color.gray;
            Widgets.Label(rect, "无图");
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Treats a direction as untouched when it equals the neutral values that ResetDirection
        /// writes. Angle and layer use a 0.001 tolerance, while the vectors use Unity's vector
        /// equality. A null direction counts as untouched.
        /// </summary>
        private bool IsDirectionDebugged(PawnPoseDirectionalData d)
        {
            if (d == null)
            {
                return false;
            }

            return
                Mathf.Abs(d.angle) > 0.001f ||
                d.offset != Vector3.zero ||
                d.scale != Vector2.one ||
                Mathf.Abs(d.layerOffset) > 0.001f ||
                d.pivotOffset != Vector2.zero;
        }

        /// <summary>
        /// True when the record hides the node, forces a facing, overrides the shader, or moves any
        /// of its five direction blocks away from neutral. The enabled flag, the stored facing and
        /// usePerFacing are not considered on their own.
        /// </summary>
        private bool IsNodeDebugged(PawnPoseNodeData data)
        {
            if (data == null)
            {
                return false;
            }

            return
                data.hidden ||
                data.overrideFacing ||
                data.overrideShaderType ||
                IsDirectionDebugged(data.common) ||
                IsDirectionDebugged(data.north) ||
                IsDirectionDebugged(data.east) ||
                IsDirectionDebugged(data.south) ||
                IsDirectionDebugged(data.west);
        }

        private void DrawNodeEditor(Rect rect)
        {
            Widgets.DrawMenuSection(rect);

            // With nothing selected, only a prompt is drawn and none of the edit code runs.
            if (selectedView == null || selectedData == null)
            {
                Widgets.Label(rect.ContractedBy(10f), "请选择左侧渲染节点。");
                return;
            }

            Rect inner = rect.ContractedBy(8f);
            // The scroll content has a fixed height of 880 px, enough for all the rows below (they
            // end with the full-record copy button under the copy row at 874 px); it does not
            // depend on what is selected.
            Rect viewRect = new Rect(0f, 0f, inner.width - 16f, 880f);

            Widgets.BeginScrollView(inner, ref editorScroll, viewRect);

            float y = 0f;

            DrawSmallLabel(ref y, viewRect, GetReadableNodeLabel(selectedView.node));
            DrawSmallLabel(ref y, viewRect,
                "路径: " + selectedView.path +
                "    Worker: " + (selectedView.node?.Worker?.GetType().Name ?? "None"));
            DrawSmallLabel(ref y, viewRect,
                "Def Shader: " + GetShaderName(selectedView.node) +
                "    当前: " + (selectedData.overrideShaderType && selectedData.shaderTypeDef != null ? selectedData.shaderTypeDef.defName : "原始"));

            y += 8f;
            Widgets.DrawLineHorizontal(viewRect.x, y, viewRect.width);
            y += 8f;

            DrawSmallLabel(ref y, viewRect, "原版渲染节点调试值");

            // The read-only block shows what RimWorld itself computes for the selected node with
            // default draw parameters: the final offset, pivot, rotation, scale, layer and flip.
            // The y Euler angle is shown because rendering rotates around the vertical axis.
            PawnDrawParms parms = PawnDrawParms.DefaultFor(pawn);

            Vector3 drawOffset;
            Vector3 drawPivot;
            Quaternion drawRotation;
            Vector3 drawScale;

            selectedView.node.GetTransform(parms, out drawOffset, out drawPivot, out drawRotation, out drawScale);

            float rotationY = drawRotation.eulerAngles.y;
            float drawLayer = selectedView.node.Worker.LayerFor(selectedView.node, parms);
            bool drawFlipped = selectedView.node.FlipGraphic(parms);

            DrawSmallLabel(ref y, viewRect,
                "最终 Offset (" +
                drawOffset.x.ToString("0.00") + ", " +
                drawOffset.y.ToString("0.00") + ", " +
                drawOffset.z.ToString("0.00") + ")  Layer " +
                drawLayer.ToString("0") + "  Pivot (" +
                drawPivot.x.ToString("0.00") + ", " +
                drawPivot.y.ToString("0.00") + ", " +
                drawPivot.z.ToString("0.00") + ")");
            DrawSmallLabel(ref y, viewRect,
                "Rotation " +
                rotationY.ToString("0") + "°  Scale (" +
                drawScale.x.ToString("0.00") + ", " +
                drawScale.y.ToString("0.00") + ", " +
                drawScale.z.ToString("0.00") + ")  Flip " +
                drawFlipped.ToString());

            y += 8f;
            Widgets.DrawLineHorizontal(viewRect.x, y, viewRect.width);
            y += 8f;

            // Gathers every change made during this frame, so the pawn is invalidated at most
            // once, at the end of the method.
            bool changed = false;

            changed |= CheckboxLine(ref y, viewRect, "启用节点调试", ref selectedData.enabled);
            changed |= CheckboxLine(ref y, viewRect, "隐藏节点", ref selectedData.hidden);
            changed |= CheckboxLine(ref y, viewRect, "强制贴图方位", ref selectedData.overrideFacing);

            Rect facingRow = new Rect(viewRect.x, y, viewRect.width, 30f);
            Widgets.Label(new Rect(facingRow.x, facingRow.y + 5f, 130f, 24f), "贴图方位: " + PawnPoseUtility.FacingLabel(selectedData.facing));

            // The two buttons step the forced facing backward or forward through the four
            // directions using the utility's helpers.
            if (Widgets.ButtonText(new Rect(facingRow.xMax - 160f, facingRow.y, 70f, 28f), "左转"))
            {
                selectedData.facing = PawnPoseUtility.PrevFacing(selectedData.facing);
                changed = true;
            }

            if (Widgets.ButtonText(new Rect(facingRow.xMax - 80f, facingRow.y, 70f, 28f), "右转"))
            {
                selectedData.facing = PawnPoseUtility.NextFacing(selectedData.facing);
                changed = true;
            }

            y += 38f;
            changed |= CheckboxLine(ref y, viewRect, "当前参数仅用于当前贴图方向", ref selectedData.usePerFacing);

            // Chooses which direction's values the sliders edit. If the node forces a facing, that
            // facing is used; otherwise the preview's facing is. For example, with a forced East
            // and a South preview, East is edited.
            Rot4 editFacing = selectedData.overrideFacing ? selectedData.facing : previewFacing;
            PawnPoseDirectionalData data = selectedData.DataFor(editFacing);

            DrawSmallLabel(
                ref y,
                viewRect,
                selectedData.usePerFacing
                    ? "正在编辑方向: " + PawnPoseUtility.FacingLabel(editFacing)
                    : "正在编辑: 四方向共用参数"
            );

            // Each slider writes its result straight back into the direction record. Offsets and
            // pivots range over ±1 in steps of 0.01, layer over ±100 in steps of 1, and angle over
            // ±180. Scale ranges from 0.1 to 3 in steps of 0.05 and resets to 1, not 0.
            data.offset.x = SliderLine(ref y, viewRect, "Offset X", data.offset.x, -1f, 1f, ref changed, 0.01f, 0f);
            data.offset.z = SliderLine(ref y, viewRect, "Offset Z", data.offset.z, -1f, 1f, ref changed, 0.01f, 0f);
            data.layerOffset = SliderLine(ref y, viewRect, "Layer", data.layerOffset, -100f, 100f, ref changed, 1f, 0f);
            data.pivotOffset.x = SliderLine(ref y, viewRect, "Pivot X", data.pivotOffset.x, -1f, 1f, ref changed, 0.01f, 0f);
            data.pivotOffset.y = SliderLine(ref y, viewRect, "Pivot Y", data.pivotOffset.y, -1f, 1f, ref changed, 0.01f, 0f);
            data.angle = SliderLine(ref y, viewRect, "Angle", data.angle, -180f, 180f, ref changed, 1f, 0f);
            data.scale.x = SliderLine(ref y, viewRect, "Scale X", data.scale.x, 0.1f, 3f, ref changed, 0.05f, 1f);
            // The second scale component is labelled Z because it is edited next to the Z offset;
            // it is stored in the y field of the two-component scale.
            data.scale.y = SliderLine(ref y, viewRect, "Scale Z", data.scale.y, 0.1f, 3f, ref changed, 0.05f, 1f);

            y += 8f;
            Widgets.DrawLineHorizontal(viewRect.x, y, viewRect.width);
            y += 8f;

            DrawSmallLabel(ref y, viewRect, "ShaderTypeDef 调试切换");
            DrawSmallLabel(ref y, viewRect, "模式: 运行时覆盖");

            Rect shaderButtonRow = new Rect(viewRect.x, y, viewRect.width, 32f);

            if (Widgets.ButtonText(new Rect(shaderButtonRow.x, shaderButtonRow.y, 130f, 28f), "恢复原始 Shader"))
            {
                selectedData.overrideShaderType = false;
                selectedData.shaderTypeDef = null;
                changed = true;
            }

            if (Widgets.ButtonText(new Rect(shaderButtonRow.x + 140f, shaderButtonRow.y, 150f, 28f), "选择原版 Shader"))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>();

                // Lists every loaded ShaderTypeDef as a menu option; each option's delegate captures
                // its own def.
                foreach (ShaderTypeDef def in DefDatabase<ShaderTypeDef>.AllDefsListForReading)
                {
                    options.Add(new FloatMenuOption(
                        def.defName + " / " + def.shaderPath,
                        delegate
                        {
                            // This delegate runs after the menu closes, in a later frame, when the
                            // local changed flag no longer exists. It therefore invalidates the
                            // pawn itself.
                            selectedData.overrideShaderType = true;
                            selectedData.shaderTypeDef = def;
                            DirtyPawn();
                        }
                    ));
                }

                Find.WindowStack.Add(new FloatMenu(options));
            }

            if (Widgets.ButtonText(new Rect(shaderButtonRow.x + 300f, shaderButtonRow.y, 150f, 28f), "选择 CL ShaderPro"))
            {
                // Looks up one named shader def without logging an error if it is missing. When it
                // is not loaded, the user gets a rejection message and the record is left
                // unchanged.
                ShaderTypeDef proShader = DefDatabase<ShaderTypeDef>.GetNamedSilentFail("ShieldFlow_ShaderPro");

                if (proShader == null)
                {
                    Messages.Message("没有找到 ShaderTypeDef: ShieldFlow_ShaderPro", MessageTypeDefOf.RejectInput, false);
                }
                else
                {
                    selectedData.overrideShaderType = true;
                    selectedData.shaderTypeDef = proShader;
                    changed = true;
                }
            }

            y += 38f;

            DrawSmallLabel(
                ref y,
                viewRect,
                "当前: " +
                (selectedData.overrideShaderType && selectedData.shaderTypeDef != null
                    ? selectedData.shaderTypeDef.defName + " / " + selectedData.shaderTypeDef.shaderPath
                    : "原始 Shader")
            );
            DrawSmallLabel(ref y, viewRect, "切换只影响当前 Pawn 的当前节点，不会修改共享 Def。");

            y += 10f;

            Rect buttonRow = new Rect(viewRect.x, y, viewRect.width, 32f);

            if (Widgets.ButtonText(new Rect(buttonRow.x, buttonRow.y, 110f, 30f), "重置节点"))
            {
                ResetNode(selectedData);
                changed = true;
            }

            // Writes a random angle between -20 and 20 degrees, and an offset of up to ±0.06 on x
            // and z with y set to 0. Only the direction block currently being edited is affected.
            if (Widgets.ButtonText(new Rect(buttonRow.x + 120f, buttonRow.y, 120f, 30f), "随机小角度"))
            {
                data.angle = Rand.Range(-20f, 20f);
                data.offset = new Vector3(
                    Rand.Range(-0.06f, 0.06f),
                    0f,
                    Rand.Range(-0.06f, 0.06f)
                );
                changed = true;
            }

            if (Widgets.ButtonText(new Rect(buttonRow.x + 250f, buttonRow.y, 110f, 30f), "删除控制"))
            {
                // Removes the record from the controller and immediately fetches one for the same
                // key again. This keeps selectedData pointing at a record the controller knows
                // about, so the editor never writes into a detached object.
                pose.nodes.Remove(selectedData);
                selectedData = pose.GetOrCreateNode(selectedView.key);
                changed = true;
            }

            y += 42f;

            Rect copyRow = new Rect(viewRect.x, y, viewRect.width, 32f);

            if (Widgets.ButtonText(new Rect(copyRow.x, copyRow.y, 110f, 28f), "复制定位"))
            {
                // The copy buttons build plain text from the values being edited right now. The
                // facing label reads "common" when values are shared across all four directions.
                GUIUtility.systemCopyBuffer =
                    "facing=" + (selectedData.usePerFacing ? PawnPoseUtility.FacingLabel(editFacing) : "common") +
                    ", offset=" + data.offset +
                    ", angle=" + data.angle.ToString("0.###") +
                    ", scale=" + data.scale;
            }

            if (Widgets.ButtonText(new Rect(copyRow.x + 120f, copyRow.y, 120f, 28f), "复制调试值"))
            {
                // Records both the forced facing and editFacing, because the values shown belong
                // to editFacing, which can differ from the stored facing when no override is
                // active.
                GUIUtility.systemCopyBuffer =
                    "nodeKey=" + selectedData.nodeKey +
                    ", hidden=" + selectedData.hidden +
                    ", overrideFacing=" + selectedData.overrideFacing +
                    ", facing=" + selectedData.facing +
                    ", usePerFacing=" + selectedData.usePerFacing +
                    ", editFacing=" + editFacing +
                    ", offset=" + data.offset +
                    ", layerOffset=" + data.layerOffset.ToString("0.###") +
                    ", pivotOffset=" + data.pivotOffset +
                    ", angle=" + data.angle.ToString("0.###") +
                    ", scale=" + data.scale;
            }

            if (Widgets.ButtonText(new Rect(copyRow.x + 250f, copyRow.y, 110f, 28f), "复制 Shader"))
            {
                GUIUtility.systemCopyBuffer =
                    selectedData.overrideShaderType && selectedData.shaderTypeDef != null
                        ? selectedData.shaderTypeDef.defName + " / " + selectedData.shaderTypeDef.shaderPath
                        : "原始 Shader";
            }

            // Below the other three, as the column is too narrow for a fourth button beside them.
            if (Widgets.ButtonText(new Rect(copyRow.x, copyRow.y + 34f, 130f, 28f), "复制完整记录"))
            {
                // A newline-separated dump that joins the position and layout info from the views
                // with every field of the record and the shader choice.
                GUIUtility.systemCopyBuffer =
                    "key=" + selectedData.nodeKey +
                    "\npath=" + selectedView.path +
                    "\nworker=" + (selectedView.node?.Worker?.GetType().Name ?? "None") +
                    "\nhidden=" + selectedData.hidden +
                    "\noverrideFacing=" + selectedData.overrideFacing +
                    "\nfacing=" + selectedData.facing +
                    "\nusePerFacing=" + selectedData.usePerFacing +
                    "\neditFacing=" + editFacing +
                    "\noffset=" + data.offset +
                    "\nlayerOffset=" + data.layerOffset.ToString("0.###") +
                    "\npivotOffset=" + data.pivotOffset +
                    "\nangle=" + data.angle.ToString("0.###") +
                    "\nscale=" + data.scale +
                    "\nshader=" +
                    (selectedData.overrideShaderType && selectedData.shaderTypeDef != null
                        ? selectedData.shaderTypeDef.defName + " / " + selectedData.shaderTypeDef.shaderPath
                        : "原始 Shader");
            }

            if (changed)
            {
                DirtyPawn();
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Shows the cached portrait inside a square whose side is the column width minus 40 px.
        /// The three preview sliders change only framing and never alter the pose records.
        /// </summary>
        private void DrawPreview(Rect rect)
        {
            Widgets.DrawMenuSection(rect);

            Rect titleRect = new Rect(rect.x + 8f, rect.y + 8f, rect.width - 16f, 24f);
            Widgets.Label(titleRect, "实时 Pawn 预览");

            Rect imageRect = new Rect(
                rect.x + 20f,
                titleRect.yMax + 10f,
                rect.width - 40f,
                rect.width - 40f
            );

            Widgets.DrawBox(imageRect);

            // Portrait size, facing, offset and zoom are passed on each frame. The cache returns
            // the stored render until DirtyPawn marks this pawn for re-rendering.
            Texture tex = PortraitsCache.Get(
                pawn,
                new Vector2(imageRect.width, imageRect.height),
                previewFacing,
                new Vector3(previewOffsetX, 0f, previewOffsetZ),
                previewScale
            );

            GUI.DrawTexture(imageRect, tex, ScaleMode.ScaleToFit);

            Rect directionRow = new Rect(
                rect.x + 20f,
                imageRect.yMax + 10f,
                rect.width - 40f,
                34f
            );

            // The direction buttons change both the portrait facing and the direction the editor
            // edits, so each one invalidates the pawn.
            if (Widgets.ButtonText(new Rect(directionRow.x, directionRow.y, 70f, 30f), "北"))
            {
                previewFacing = Rot4.North;
                DirtyPawn();
            }

            if (Widgets.ButtonText(new Rect(directionRow.x + 78f, directionRow.y, 70f, 30f), "东"))
            {
                previewFacing = Rot4.East;
                DirtyPawn();
            }

            if (Widgets.ButtonText(new Rect(directionRow.x + 156f, directionRow.y, 70f, 30f), "南"))
            {
                previewFacing = Rot4.South;
                DirtyPawn();
            }

            if (Widgets.ButtonText(new Rect(directionRow.x + 234f, directionRow.y, 70f, 30f), "西"))
            {
                previewFacing = Rot4.West;
                DirtyPawn();
            }

            float y = directionRow.yMax + 12f;

            previewScale = PreviewSlider(rect, ref y, "缩放", previewScale, 0.5f, 2f);
            previewOffsetZ = PreviewSlider(rect, ref y, "上下", previewOffsetZ, -1f, 1f);
            previewOffsetX = PreviewSlider(rect, ref y, "左右", previewOffsetX, -1f, 1f);

            // Returns zoom, offsets and facing to their starting values of 1, 0, 0 and South.
            if (Widgets.ButtonText(new Rect(rect.x + 20f, y + 8f, rect.width - 40f, 30f), "重置预览构图"))
            {
                previewScale = 1f;
                previewOffsetX = 0f;
                previewOffsetZ = 0f;
                previewFacing = Rot4.South;
                DirtyPawn();
            }
        }

        /// <summary>
        /// Makes sure the renderer has built its graphics so the render tree exists before its
        /// private root is read. If the root cannot be read, the list stays empty and no selection
        /// is made.
        /// </summary>
        private void RefreshNodeTree()
        {
            nodeViews.Clear();

            pawn.Drawer.renderer.EnsureGraphicsInitialized();

            PawnRenderTree renderTree = pawn.Drawer.renderer.renderTree;

            PawnRenderNode rootNode = RootNodeField?.GetValue(renderTree) as PawnRenderNode;

            if (rootNode == null)
            {
                return;
            }

            TraverseNode(rootNode, 0, "0");

            // The list holds new views, so a manual refresh finds the selected node again by its
            // path and key and keeps it selected instead of jumping back to the root. The first
            // node is selected only when nothing is selected or the selected node is gone.
            selectedView = nodeViews.FirstOrDefault(v => v.path == selectedView?.path && v.key == selectedView.key);
            if (selectedView == null && nodeViews.Count > 0)
            {
                selectedView = nodeViews[0];
                selectedData = pose.GetOrCreateNode(selectedView.key);
            }
        }

        /// <summary>
        /// Pre-order recursion that adds the node before its children. Each child's path appends
        /// its array index, so the root is "0" and the third child of the root's second child is
        /// "0.1.2". A null entry is skipped, but its index is still used up, so paths always match
        /// array positions.
        /// </summary>
        private void TraverseNode(PawnRenderNode node, int depth, string path)
        {
            string key = PawnPoseUtility.GetNodeKey(node);

            nodeViews.Add(new RenderNodeView
            {
                node = node,
                depth = depth,
                path = path,
                key = key
            });

            PawnRenderNode[] children = ChildrenField?.GetValue(node) as PawnRenderNode[];

            if (children == null)
            {
                return;
            }

            for (int i = 0; i < children.Length; i++)
            {
                if (children[i] == null)
                {
                    continue;
                }

                TraverseNode(children[i], depth + 1, path + "." + i);
            }
        }

        private string GetReadableNodeLabel(PawnRenderNode node)
        {
            if (node == null)
            {
                return "Null";
            }

            // The label is chosen by priority: tag def name, then debug label, then body part def
            // name, and finally the node's type name.
            if (node.Props?.tagDef != null)
            {
                return node.Props.tagDef.defName;
            }

            // If Props is null, the ?. chain yields null and comparing it to true gives false.
            // That case falls through to the next rule instead of throwing.
            if (!node.Props?.debugLabel.NullOrEmpty() == true)
            {
                return node.Props.debugLabel;
            }

            if (node.bodyPart != null)
            {
                return node.bodyPart.def.defName;
            }

            return node.GetType().Name;
        }

        /// <summary>
        /// Reads the shader of the node's primary material. It returns "None" when there is no
        /// material and "Unknown" if reading the graphic throws.
        /// </summary>
        private string GetShaderName(PawnRenderNode node)
        {
            try
            {
                Shader shader = node?.PrimaryGraphic?.MatSingle?.shader;
                return shader != null ? shader.name : "None";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Draws a 20-px grey line in the tiny font, puts the font and colour back, and moves y
        /// down for the next row.
        /// </summary>
        private void DrawSmallLabel(ref float y, Rect viewRect, string text)
        {
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;

            Widgets.Label(
                new Rect(viewRect.x, y, viewRect.width, 20f),
                text
            );

            GUI.color = Color.white;
            Text.Font = GameFont.Small;

            y += 20f;
        }

        /// <summary>
        /// Advances the row by 32 px. It returns true only when the user toggled the box during
        /// this frame, which lets callers OR the result into their changed flag.
        /// </summary>
        private bool CheckboxLine(ref float y, Rect viewRect, string label, ref bool value)
        {
            bool oldValue = value;

            Widgets.CheckboxLabeled(
                new Rect(viewRect.x, y, viewRect.width, 28f),
                label,
                ref value
            );

            y += 32f;

            return oldValue != value;
        }

        /// <summary>
        /// Draws one editable row and returns the new value. The controls run in order: slider,
        /// text field, minus, plus, reset. Because each works on the value left by the previous
        /// one, a button click overrides a slider drag in the same frame.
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
            Rect rowRect = new Rect(viewRect.x, y, viewRect.width, 32f);

            Rect labelRect = new Rect(
                rowRect.x,
                rowRect.y + 6f,
                80f,
                24f
            );

            Rect sliderTrackRect = new Rect(
                rowRect.x + 90f,
                rowRect.y + 8f,
                rowRect.width - 245f,
                20f
            );

            Rect fieldRect = new Rect(
                rowRect.xMax - 150f,
                rowRect.y + 3f,
                58f,
                26f
            );

            Rect minusRect = new Rect(
                rowRect.xMax - 86f,
                rowRect.y + 3f,
                24f,
                24f
            );

            Rect plusRect = new Rect(
                rowRect.xMax - 58f,
                rowRect.y + 3f,
                24f,
                24f
            );

            Rect resetRect = new Rect(
                rowRect.xMax - 30f,
                rowRect.y + 3f,
                24f,
                24f
            );

            Widgets.Label(labelRect, label);

            float oldValue = value;

            value = Widgets.HorizontalSlider(sliderTrackRect, value, min, max);

            // The field shows the text typed into it while the value is still the one that text
            // gave, so a partial number such as "-" or "0." can be typed; otherwise it is refilled
            // from the current value. Typed text is applied only when it parses as a float, and it
            // is then clamped to the range, which shows the clamped value. Text that fails to parse
            // leaves the value unchanged.
            string buffer = value.ToString("0.##");
            if (typedTexts.TryGetValue(label, out var typed) && typed.value == value) buffer = typed.text;
            string newBuffer = Widgets.TextField(fieldRect, buffer);

            if (newBuffer != buffer)
            {
                bool clamped = false;
                if (float.TryParse(newBuffer, out float parsed))
                {
                    value = Mathf.Clamp(parsed, min, max);
                    clamped = value != parsed;
                }
                typedTexts[label] = (newBuffer, clamped ? float.NaN : value);
            }

            if (Widgets.ButtonImage(minusRect, MO_PoseTex.ArrowLeft))
            {
                // Steps are clamped to the range. For example, with a value of 1, a max of 1 and a
                // step of 0.01, plus leaves the value at 1, so no change is reported.
                value = Mathf.Clamp(value - step, min, max);
            }

            if (Widgets.ButtonImage(plusRect, MO_PoseTex.ArrowRight))
            {
                value = Mathf.Clamp(value + step, min, max);
            }

            if (Widgets.ButtonImage(resetRect, MO_PoseTex.Reset))
            {
                value = resetValue;
            }

            TooltipHandler.TipRegion(minusRect, "减少");
            TooltipHandler.TipRegion(plusRect, "增加");
            TooltipHandler.TipRegion(resetRect, "重置");

            // Compares against the value on entry, so a slider that settles back to where it
            // started does not mark the pawn dirty.
            if (!Mathf.Approximately(oldValue, value))
            {
                changed = true;
            }

            y += 36f;

            return value;
        }

        /// <summary>
        /// A simpler slider for the preview: it shows the value to two decimals and does not report
        /// changes.
        /// </summary>
        private float PreviewSlider(Rect rect, ref float y, string label, float value, float min, float max)
        {
            Rect rowRect = new Rect(rect.x + 20f, y, rect.width - 40f, 30f);

            Widgets.Label(
                new Rect(rowRect.x, rowRect.y + 5f, 60f, 24f),
                label
            );

            float result = Widgets.HorizontalSlider(
                new Rect(rowRect.x + 70f, rowRect.y + 8f, rowRect.width - 130f, 20f),
                value,
                min,
                max
            );

            Widgets.Label(
                new Rect(rowRect.xMax - 50f, rowRect.y + 5f, 50f, 24f),
                result.ToString("0.00")
            );

            y += 34f;

            return result;
        }

        /// <summary>
        /// Writes the neutral values that IsDirectionDebugged compares against, so a reset
        /// direction no longer counts as debugged. A null block is ignored.
        /// </summary>
        private static void ResetDirection(PawnPoseDirectionalData data)
        {
            if (data == null)
            {
                return;
            }

            data.angle = 0f;
            data.offset = Vector3.zero;
            data.scale = Vector2.one;
            data.layerOffset = 0f;
            data.pivotOffset = Vector2.zero;
        }

        /// <summary>
        /// Returns a record to its defaults: enabled, visible, facing South without override,
        /// shared values, neutral direction blocks and no shader override. After this,
        /// IsNodeDebugged returns false for the record. The record itself stays in the controller.
        /// </summary>
        private static void ResetNode(PawnPoseNodeData node)
        {
            if (node == null)
            {
                return;
            }

            node.enabled = true;
            node.hidden = false;
            node.overrideFacing = false;
            node.facing = Rot4.South;
            node.usePerFacing = false;

            ResetDirection(node.common);
            ResetDirection(node.north);
            ResetDirection(node.east);
            ResetDirection(node.south);
            ResetDirection(node.west);

            node.overrideShaderType = false;
            node.shaderTypeDef = null;
        }

        /// <summary>
        /// Invalidates the three caches that can hold the old look: the render tree, the portrait
        /// used by the preview, and the pawn's texture atlas frame set. Only the render-tree call
        /// is guarded against a missing drawer or renderer.
        /// </summary>
        private void DirtyPawn()
        {
            if (pawn?.Drawer?.renderer?.renderTree != null)
            {
                pawn.Drawer.renderer.renderTree.SetDirty();
            }

            PortraitsCache.SetDirty(pawn);
            GlobalTextureAtlasManager.TryMarkPawnFrameSetDirty(pawn);
        }
    }
}
