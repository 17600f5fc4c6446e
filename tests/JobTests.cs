/*
 * Drives the mod end to end through a Host that runs text commands (gizmo, click, scroll, key,
 * type, render, tick, job, play, save, load) and checks the text each command returns. Each test
 * starts from NewHost and then pulls one node's line out of a render dump with Line, or just its
 * angle with Angle. Commands act on whatever window the previous command opened, so the order of
 * steps inside a test matters. Find.WindowStack and GenFilePaths.SaveDataFolderPath are static and
 * shared, which is why the assembly turns off test parallelization and tests run one at a time.
 */
using System.IO;
using System.Linq;
using BRAVINOR.Example;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRAVINOR.Tests
{
    /// <summary>One short test per job the mod offers, driven through the host as a player would.</summary>
    public class JobTests
    {
        public static Host NewHost()
        {
            // Windows left open by an earlier test would otherwise take this test's clicks; ToList
            // copies the stack first so removing windows does not change the collection being
            // enumerated.
            foreach (Window w in Find.WindowStack.Windows.ToList()) Find.WindowStack.TryRemove(w);
            // The host loads the test Defs folder under the mod directory, which supplies the
            // clips such as T_Manual and the job-picked auto clips.
            return new Host(new[] { Path.Combine(Host.ModDir, "tests", "Defs") });
        }

        /// <summary>
        /// The trailing space keeps a node name from matching a longer name with the same prefix;
        /// First throws if the dump has no line for the node, which fails the test.
        /// </summary>
        public static string Line(string render, string node) =>
            render.Split('\n').First(l => l.StartsWith(node + " "));

        public static string Angle(Host host, string facing = "South")
        {
            string head = Line(host.Execute("render " + facing), "Head");
            // Takes the token after " angle " up to the next space, e.g. "... angle 1 scale (1.00,
            // ...)" gives "1", so callers compare the angle as printed text.
            return head.Split(" angle ")[1].Split(' ')[0];
        }

        /// <summary>Adds a Head track with keys at tick 0 (angle 81.176) and tick 28 (angle -130.588) in the open animation editor.</summary>
        internal static void AddTwoKeys(Host host)
        {
            // The commands assume the animation editor is already open, as each caller first runs
            // the Animation editor gizmo; they run strictly in this order because each one depends
            // on the editor state left by the one before.
            foreach (string c in new[] { "click + 从渲染树添加轨道", "click Head", "scroll 1400 600 300", "click 1440 199", "click 746 700",
                "scroll 1400 600 -300", "click 当前Tick添加关键帧", "scroll 1400 600 300", "click 1380 199" })
                host.Execute(c);
        }

        [Fact]
        public void ModStartBindsDefOfAndOffersBothGizmos()
        {
            Host host = NewHost();
            // MO_DefOf must already be bound by the time the host exists, with the def pointing at
            // the pose-controller hediff class.
            Assert.Equal(typeof(Hediff_PawnPoseController), MO_DefOf.MO_PawnPoseController.hediffClass);
            // The gizmo list comes back as one line per gizmo in this order, so a new or renamed
            // gizmo changes this exact string.
            Assert.Equal("Animation editor - Open the keyframe render-animation editor for this pawn.\n" +
                "Pose editor - Open the render-node pose editor for this pawn.", host.Execute("gizmos"));
        }

        [Fact]
        public void PoseEditorHidesAndMovesNodeInRender()
        {
            Host host = NewHost();
            host.Execute("gizmo Pose editor");
            host.Execute("click Head");
            host.Execute("click 隐藏节点");
            // The nudge shows up as the first offset component going from 0.00 to 0.01 while
            // hidden is on.
            host.Execute("click ArrowRight #1");
            string head = Line(host.Execute("render"), "Head");
            Assert.StartsWith("Head hidden layer 50 offset (0.01, 0.00, 0.34)", head);
            host.Execute("scroll 900 500 20");
            host.Execute("click 删除控制");
            // After this click the Head is drawn again and its offset is back at 0.00, so that
            // button drops the node's whole control and not just a single field.
            Assert.StartsWith("Head drawn layer 50 offset (0.00, 0.00, 0.34)", Line(host.Execute("render"), "Head"));
        }

        [Fact]
        public void RenderPatchesApplyFacingLockLayerAndAngle()
        {
            Host host = NewHost();
            host.Execute("gizmo Pose editor");
            host.Execute("click Head");
            host.Execute("click 强制贴图方位");
            host.Execute("click 右转");
            host.Execute("click ArrowRight #3");
            host.Execute("click ArrowRight #6");
            string render = host.Execute("render North");
            // The layer moves from 50 to 51 and the angle from 0 to 1, and although the render
            // faces North the Head uses the east head texture, because the facing lock was turned
            // one step right.
            Assert.Equal("Head drawn layer 51 offset (0.00, 0.00, 0.34) pivot (0.00, 0.00, 0.00) angle 1 scale (1.00, 1.00, 1.00) " +
                "material Things/Pawn/Humanlike/Heads/Male_Average_east shader Custom/Cutout", Line(render, "Head"));
            // Hair still draws its north texture, so the facing lock applies only to the node it
            // was set on.
            Assert.EndsWith("Hairs/Short_north shader Custom/Cutout", Line(render, "Hair"));
        }

        [Fact]
        public void PoseIsSavedAndLoadedWithThePawn()
        {
            Host host = NewHost();
            host.Execute("gizmo Pose editor");
            host.Execute("click Head");
            host.Execute("click 隐藏节点");
            host.Execute("click ArrowRight #1");
            string file = Path.GetTempFileName();
            host.Execute("save " + file);
            // A fresh pawn replaces the edited one, so the hidden flag and offset after loading
            // can only come from the file.
            host.pawn = Host.MakePawn();
            Assert.Equal("loaded Ada", host.Execute("load " + file));
            Assert.StartsWith("Head hidden layer 50 offset (0.01, 0.00, 0.34)", Line(host.Execute("render"), "Head"));
        }

        [Fact]
        public void AnimationEditorKeysPreviewAndCloseRestoresPose()
        {
            Host host = NewHost();
            host.Execute("gizmo Animation editor");
            AddTwoKeys(host);
            // The key at tick 28 holds -130.588, and 229.41 is that value plus 360, so the render
            // reports this angle in the 0 to 360 range.
            Assert.Equal("229.41", Angle(host));
            // The selected key's Angle box takes Delete and Space: the key stays and play does not start.
            foreach (string c in new[] { "click 1500 197", "key Delete", "key Space" })
                host.Execute(c);
            // Still at tick 28 with the same angle means Delete removed nothing and Space did not
            // start play.
            Assert.Contains("Tick 28/60", host.Execute("frame 时间线"));
            Assert.Equal("229.41", Angle(host));
            // Playing steps once per repaint, not on the key's own event too.
            host.Execute("click 1000 400");
            host.Execute("key Space");
            // Space now starts play, and the next frame moves the playhead by exactly one tick,
            // from 28 to 29.
            Assert.Contains("Tick 29/60", host.Execute("frame 时间线"));
            host.Execute("key Home");
            // Home returns to tick 0, where the first key's 81.176 prints as 81.18.
            Assert.Equal("81.18", Angle(host));
            host.Execute("click CloseXSmall");
            // Closing the editor puts the pose back, so the preview angle leaves nothing behind on
            // the pawn.
            Assert.Equal("0", Angle(host));
        }

        [Fact]
        public void ExportedClipLoadsAsDefAndImportsBack()
        {
            Host host = NewHost();
            // A fresh temporary save folder keeps earlier runs from leaving a file that would
            // satisfy the existence check below.
            GenFilePaths.SaveDataFolderPath = Directory.CreateTempSubdirectory().FullName;
            host.Execute("gizmo Animation editor");
            AddTwoKeys(host);
            host.Execute("click 导出XML");
            string dir = Path.Combine(GenFilePaths.SaveDataFolderPath, "MO_RenderAnimations");
            Assert.True(File.Exists(Path.Combine(dir, "MO_Anim_NewRenderAnimation.xml")));

            DefLoader.LoadFolders(new[] { dir });
            MO_RenderAnimClipDef def = DefDatabase<MO_RenderAnimClipDef>.GetNamed("MO_Anim_NewRenderAnimation");
            // Loading the exported folder as defs returns both key angles exactly, so export
            // writes them without losing precision.
            Assert.Equal(new[] { 81.176f, -130.588f }, def.tracks[0].keyframes.Select(k => k.data.angle));

            host.Execute("click 新建");
            // A new clip starts with no keys, so the Head shows its unposed angle of 0.
            Assert.Equal("0", Angle(host));
            host.Execute("click 导入");
            host.Execute("click [XML] MO_Anim_NewRenderAnimation.xml");
            host.Execute("click 打开");
            host.Execute("key End");
            // End jumps to the last key at tick 28, so the imported clip has the same keys as the
            // exported one.
            Assert.Equal("229.41", Angle(host));
            host.Execute("key Home");
            Assert.Equal("81.18", Angle(host));
        }

        [Fact]
        public void RuntimePlaysManualClipOverAutoAndPicksAutoClipByJob()
        {
            Host host = NewHost();
            host.Execute("job Goto");
            host.Execute("play T_Manual");
            host.Execute("tick 20");
            // The Goto job would pick an auto clip, yet the manual clip wins; tick 20 of T_Manual
            // gives 40, as in the manual-clip theory.
            Assert.Equal("40", Angle(host));
            host.Execute("stop");
            host.Execute("tick");
            // Once the manual clip stops, one tick is enough for the Goto auto clip to take over
            // with its angle of 50.
            Assert.Equal("50", Angle(host));
        }
    }
}
