/*
 * Shows a modal file browser for picking an XML file and passing its full path to the animation
 * editor. DoWindowContents splits the window into a top bar, a scrolling list and a bottom bar,
 * and draws them in that order every frame. The three draw methods share currentDir, selectedPath
 * and scroll. The top bar and the folder rows change the folder and clear the selection, and file
 * rows set the selection. The bottom bar's open button hands selectedPath to editor.ImportXmlFrom
 * and closes the window. The listing is read from disk anew on every draw, so nothing about the
 * folder contents is cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Verse;

namespace BRAVINOR
{
    public class Dialog_RenderAnimImportWindow : Window
    {
        /// <summary>
        /// Receives the chosen path; it is called only from the open button, never on cancel or on
        /// closing the window.
        /// </summary>
        private Dialog_RenderAnimationEditor editor;

        /// <summary>
        /// Folder being listed. It is edited directly through the top text field, so it can hold
        /// any string the user types, including a path that does not exist.
        /// </summary>
        private string currentDir;
        /// <summary>
        /// Full path of the highlighted XML file, or null when nothing is picked. It is compared as
        /// a string against the paths from Directory.GetFiles, so a row shows as selected only
        /// while that exact path is in the current listing.
        /// </summary>
        private string selectedPath;

        /// <summary>
        /// Scroll offset of the file list; it is reset to zero whenever the folder changes, so a
        /// new folder opens at the top.
        /// </summary>
        private Vector2 scroll;

        public override Vector2 InitialSize =>
            new Vector2(720f, 520f);

        protected override float Margin =>
            10f;

        public Dialog_RenderAnimImportWindow(
            Dialog_RenderAnimationEditor editor,
            string startDir
        )
        {
            this.editor = editor;
            currentDir = startDir;

            // Creates the start folder if it is missing, so the first listing has something to
            // read instead of showing the error message.
            Directory.CreateDirectory(currentDir);

            doCloseX = true;
            draggable = true;
            resizeable = true;
            absorbInputAroundWindow = true;
            // Enter does not close the window, so importing happens only through the open button;
            // Escape closes without importing.
            closeOnAccept = false;
            closeOnCancel = true;

            optionalTitle = "导入渲染动画 XML";
        }

        public override void DoWindowContents(Rect inRect)
        {
            // Fixed band heights. The list takes the rest: inRect.height minus both bands minus 16
            // for the two 8-pixel gaps, e.g. 500 - 72 - 46 - 16 = 366 for a 500-pixel tall content
            // area.
            float topH = 72f;
            float bottomH = 46f;

            Rect topRect = new Rect(
                inRect.x,
                inRect.y,
                inRect.width,
                topH
            );

            Rect listRect = new Rect(
                inRect.x,
                topRect.yMax + 8f,
                inRect.width,
                inRect.height - topH - bottomH - 16f
            );

            Rect bottomRect = new Rect(
                inRect.x,
                listRect.yMax + 8f,
                inRect.width,
                bottomH
            );

            DrawTop(topRect);
            DrawFileList(listRect);
            DrawBottom(bottomRect);
        }

        private void DrawTop(Rect rect)
        {
            Widgets.DrawMenuSection(rect);

            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            Widgets.Label(
                new Rect(
                    rect.x + 8f,
                    rect.y + 6f,
                    rect.width - 16f,
                    20f
                ),
                "当前目录"
            );
            GUI.color = Color.white;

            // Typing here changes the listed folder at once, and a changed folder clears the
            // selection and scroll like the other folder changes. The field is 176 pixels narrower
            // than the bar to leave room for the two 70-pixel buttons on its right.
            string typedDir = Widgets.TextField(
                new Rect(
                    rect.x + 8f,
                    rect.y + 28f,
                    rect.width - 176f,
                    28f
                ),
                currentDir
            );

            if (typedDir != currentDir)
            {
                currentDir = typedDir;
                selectedPath = null;
                scroll = Vector2.zero;
            }

            if (
                Widgets.ButtonText(
                    new Rect(
                        rect.xMax - 160f,
                        rect.y + 28f,
                        70f,
                        28f
                    ),
                    "上一级"
                )
            )
            {
                // GetParent returns null at a filesystem root, and an emptied field has no parent
                // either; then the button does nothing.
                DirectoryInfo parent =
                    currentDir.NullOrEmpty() ? null : Directory.GetParent(currentDir);

                if (parent != null)
                {
                    currentDir = parent.FullName;
                    selectedPath = null;
                    scroll = Vector2.zero;
                }
            }

            if (
                Widgets.ButtonText(
                    new Rect(
                        rect.xMax - 82f,
                        rect.y + 28f,
                        70f,
                        28f
                    ),
                    "刷新"
                )
            )
            {
                // The listing is already re-read every frame, so this only clears the selection.
                selectedPath = null;
            }
        }

        private void DrawFileList(Rect rect)
        {
            Widgets.DrawMenuSection(rect);

            List<string> dirs = new List<string>();
            List<string> files = new List<string>();

            // Both lists are read every frame. Any exception here, such as a typed folder that
            // does not exist, replaces the whole list with the message and skips the scroll view.
            try
            {
                // Sorted by the full path string; all entries share the same folder prefix, so
                // this orders them by name.
                dirs = Directory
                    .GetDirectories(currentDir)
                    .OrderBy(x => x)
                    .ToList();

                files = Directory
                    .GetFiles(currentDir, "*.xml")
                    .OrderBy(x => x)
                    .ToList();
            }
            catch (Exception ex)
            {
                Widgets.Label(
                    rect.ContractedBy(8f),
                    "读取目录失败: " + ex.Message
                );
                return;
            }

            float rowH = 32f;

            // The content is never shorter than the list area, so the scroll view gets a positive
            // height even for an empty folder. With 3 folders and 5 files it is 8 * 32 + 8 = 264
            // pixels.
            float contentH = Mathf.Max(
                rect.height,
                (dirs.Count + files.Count) * rowH + 8f
            );

            // Made 16 pixels narrower than the list to leave space for the vertical scrollbar.
            Rect viewRect = new Rect(
                0f,
                0f,
                rect.width - 16f,
                contentH
            );

            Widgets.BeginScrollView(
                rect.ContractedBy(6f),
                ref scroll,
                viewRect
            );

            // Rows start 4 pixels down and advance by rowH. Each row is drawn 2 pixels shorter to
            // leave a gap. Folders come first, then files.
            float y = 4f;

            foreach (string dir in dirs)
            {
                Rect row = new Rect(
                    4f,
                    y,
                    viewRect.width - 8f,
                    rowH - 2f
                );

                Widgets.DrawBoxSolid(
                    row,
                    new Color(0.10f, 0.12f, 0.14f)
                );

                if (Mouse.IsOver(row))
                {
                    Widgets.DrawHighlight(row);
                }

                Text.Font = GameFont.Small;
                GUI.color = Color.white;

                Widgets.Label(
                    new Rect(
                        row.x + 8f,
                        row.y + 6f,
                        row.width - 16f,
                        22f
                    ),
                    "[Dir] " + Path.GetFileName(dir)
                );

                // The invisible button covers the whole row, so a click anywhere on it enters the
                // folder. The selection is cleared because it belongs to the folder being left.
                if (Widgets.ButtonInvisible(row))
                {
                    currentDir = dir;
                    selectedPath = null;
                    scroll = Vector2.zero;
                }

                y += rowH;
            }

            foreach (string file in files)
            {
                // A file counts as selected only when its path is exactly equal to selectedPath.
                bool isSelected =
                    selectedPath == file;

                Rect row = new Rect(
                    4f,
                    y,
                    viewRect.width - 8f,
                    rowH - 2f
                );

                Widgets.DrawBoxSolid(
                    row,
                    isSelected
                        ? Dialog_RenderAnimationEditor.C_AccentDim.ToTransparent(0.35f)
                        : new Color(0.08f, 0.09f, 0.105f)
                );

                if (Mouse.IsOver(row))
                {
                    Widgets.DrawHighlight(row);
                }

                // A 3-pixel accent strip on the left edge marks the selected row, on top of its
                // tinted background.
                if (isSelected)
                {
                    Widgets.DrawBoxSolid(
                        new Rect(
                            row.x,
                            row.y,
                            3f,
                            row.height
                        ),
                        Dialog_RenderAnimationEditor.C_Accent
                    );
                }

                Text.Font = GameFont.Small;
                GUI.color = isSelected
                    ? Dialog_RenderAnimationEditor.C_Accent
                    : Color.white;

                Widgets.Label(
                    new Rect(
                        row.x + 8f,
                        row.y + 6f,
                        row.width - 16f,
                        22f
                    ),
                    "[XML] " + Path.GetFileName(file)
                );

                // Restores white so the accent tint of a selected row does not carry over into
                // later rows.
                GUI.color = Color.white;

                // Clicking a file only selects it; loading waits for the open button.
                if (Widgets.ButtonInvisible(row))
                {
                    selectedPath = file;
                }

                y += rowH;
            }

            // Shown inside the scroll view when the folder has neither subfolders nor XML files.
            if (
                dirs.Count == 0 &&
                files.Count == 0
            )
            {
                GUI.color = Color.gray;
                Widgets.Label(
                    new Rect(
                        12f,
                        12f,
                        viewRect.width - 24f,
                        24f
                    ),
                    "这个文件夹里没有 XML 文件。"
                );
                GUI.color = Color.white;
            }

            Widgets.EndScrollView();
        }

        private void DrawBottom(Rect rect)
        {
            Widgets.DrawMenuSection(rect);

            string selectedText =
                selectedPath.NullOrEmpty()
                    ? "未选择文件"
                    : Path.GetFileName(selectedPath);

            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;

            Widgets.Label(
                new Rect(
                    rect.x + 8f,
                    rect.y + 13f,
                    rect.width - 220f,
                    24f
                ),
                selectedText
            );

            GUI.color = Color.white;

            // With no selection the open button is drawn disabled, so ImportXmlFrom is not called
            // with a null or empty path. GUI.enabled is set back to true afterwards so the cancel
            // button stays clickable.
            GUI.enabled = !selectedPath.NullOrEmpty();

            if (
                Widgets.ButtonText(
                    new Rect(
                        rect.xMax - 204f,
                        rect.y + 8f,
                        90f,
                        30f
                    ),
                    "打开"
                )
            )
            {
                // Passes the full file path. The window closes right after, whatever the editor
                // does with it.
                editor.ImportXmlFrom(selectedPath);
                Close(true);
            }

            GUI.enabled = true;

            if (
                Widgets.ButtonText(
                    new Rect(
                        rect.xMax - 104f,
                        rect.y + 8f,
                        90f,
                        30f
                    ),
                    "取消"
                )
            )
            {
                Close(true);
            }
        }
    }
}
