/*
 * Checks, one rule at a time, the behaviour the jobs rest on: clip condition tags, auto-clip
 * choice and minimum play time, key interpolation and looping, per-facing data, shader overrides,
 * node keys, export naming, import errors and load repairs. Most tests drive the Host the way
 * JobTests does and reuse NewHost, Line and Angle through a static using. The condition tests skip
 * the UI and call ConditionsPass directly on pawns prepared by Setup. Expected angles follow from
 * clips in the test Defs folder, so changing those defs changes these numbers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRAVINOR.Example;
using Verse;
using Xunit;
using static BRAVINOR.Tests.JobTests;

namespace BRAVINOR.Tests
{
    /// <summary>The rules the jobs rest on: clip conditions and selection, key evaluation, per-facing data, shader override, node keys, export and import, load repairs.</summary>
    public class RuleTests
    {
        /// <summary>Puts the pawn (and the game clock) into the named state; "" leaves it as made.</summary>
        private static Pawn Setup(Host host, string state)
        {
            Pawn p = Host.MakePawn();
            // Setup runs twice per theory on one host, so the clock is reset to noon each time;
            // without this the failing pawn would keep the passing pawn's hour.
            host.Execute("hour 12");
            switch (state)
            {
                case "moving": p.pather.Moving = true; break;
                case "downed": p.Downed = true; break;
                case "drafted": p.Drafted = true; break;
                case "enemy": p.mindState.enemyTarget = Host.MakePawn(); break;
                case "roofed": p.Map.roofedCells.Add(p.Position); break;
                // A pawn with no map must fail both indoors and outdoors, as the theory rows
                // expect.
                case "offmap": p.Map = null; break;
                case "rain": p.Map.weatherManager.curWeather = new WeatherDef { rainRate = 0.5f }; break;
                // A rain rate of 0.1 has to fail the rain tag while 0.5 passes, so light drizzle
                // does not count as rain.
                case "drizzle": p.Map.weatherManager.curWeather = new WeatherDef { rainRate = 0.1f }; break;
                case "snow": p.Map.weatherManager.curWeather = new WeatherDef { snowRate = 0.5f }; break;
                case "": break;
                // Any other state string is taken as an hour, so "5", "6", "19" and "20" set the
                // clock and "12" stays at noon.
                default: host.Execute("hour " + state); break;
            }
            return p;
        }

        /// <summary>
        /// The passing and failing hours mark the time boundaries: night passes at 20 and 5 but
        /// fails at 19 and 6, day passes at 6 but fails at 20, and " Night " shows that tags are
        /// matched after trimming and without regard to case.
        /// </summary>
        [Theory]
        [InlineData("moving", "moving", "")]
        [InlineData("standing", "", "downed")]
        [InlineData("downed", "downed", "")]
        [InlineData("drafted", "drafted", "")]
        [InlineData("notdrafted", "", "drafted")]
        [InlineData("combat", "enemy", "")]
        [InlineData("indoors", "roofed", "offmap")]
        [InlineData("outdoors", "", "roofed")]
        [InlineData("outdoors", "", "offmap")]
        [InlineData("rain", "rain", "drizzle")]
        [InlineData("snow", "snow", "rain")]
        [InlineData(" Night ", "5", "6")]
        [InlineData("night", "20", "19")]
        [InlineData("day", "6", "20")]
        public void ConditionTagPassesOnlyInItsState(string tag, string passing, string failing)
        {
            Host host = NewHost();
            MO_RenderAnimClipDef clip = new MO_RenderAnimClipDef { conditionTags = new List<string> { tag } };
            Assert.True(clip.ConditionsPass(Setup(host, passing)));
            Assert.False(clip.ConditionsPass(Setup(host, failing)));
        }

        [Fact]
        public void UnknownConditionTagFailsEveryPawn()
        {
            Host host = NewHost();
            MO_RenderAnimClipDef clip = new MO_RenderAnimClipDef { conditionTags = new List<string> { "day", "sparkly" } };
            // "day" passes at noon, yet the clip still fails, so all tags must pass and a tag the
            // code does not know never passes.
            Assert.False(clip.ConditionsPass(Setup(host, "12")));
        }

        [Theory]
        [InlineData("Goto", "50")]     // priority 5 beats priority 1
        [InlineData("Wait", "90")]     // weight 1000 beats weight 0 (floored to 0.01)
        [InlineData("LayDown", "110")] // priority 9 with an unknown tag never matches
        public void AutoClipIsPickedByPriorityWeightAndTags(string job, string angle)
        {
            Host host = NewHost();
            host.Execute("job " + job);
            // The assertion follows one tick, which is when the auto clip gets picked up for the
            // new job.
            host.Execute("tick");
            Assert.Equal(angle, Angle(host));
        }

        [Fact]
        public void AutoClipRunsItsMinimumPlayTimeThenStopsAndRestores()
        {
            Host host = NewHost();
            host.Execute("job Goto");
            host.Execute("tick");
            host.Execute("job none");
            host.Execute("tick 29");
            // Including the first tick the clip has run 30 ticks after the job ended and still
            // shows 50; the next tick stops it and the Head returns to 0.
            Assert.Equal("50", Angle(host));
            host.Execute("tick");
            Assert.Equal("0", Angle(host));
        }

        [Theory]
        [InlineData(10, "10")] // hold of a length-10 key is inclusive
        [InlineData(20, "40")] // halfway from the hold's end to the next key
        [InlineData(35, "70")] // past the last key
        [InlineData(60, "40")] // a looping clip wraps: 60 % 40 = 20
        [InlineData(80, "10")]
        public void ManualClipEvaluatesKeysAndLoops(int ticks, string angle)
        {
            // The rows fit a first key of angle 10 held through tick 10 and a next key of angle 70
            // at tick 30 in a 40-tick loop: tick 20 lies halfway, giving (10 + 70) / 2 = 40, and
            // tick 80 wraps to 0, giving 10.
            Host host = NewHost();
            host.Execute("play T_Manual");
            host.Execute("tick " + ticks);
            Assert.Equal(angle, Angle(host));
        }

        [Fact]
        public void NonLoopingManualClipStopsAfterItsDuration()
        {
            Host host = NewHost();
            host.Execute("play T_Once");
            host.Execute("tick 10");
            // T_Once still shows 45 at tick 10 and the pose is restored on tick 11, so a
            // non-looping clip ends after its last tick instead of holding its final value.
            Assert.Equal("45", Angle(host));
            host.Execute("tick");
            Assert.Equal("0", Angle(host));
        }

        [Theory]
        [InlineData("North", "15")]
        [InlineData("East", "25")]
        [InlineData("South", "35")]
        [InlineData("West", "45")]
        public void PerFacingTrackPosesEachFacingFromItsOwnKeys(string facing, string angle)
        {
            Host host = NewHost();
            host.Execute("play T_PerFacing");
            // Playing the clip is enough without ticking; each facing reads its own keys, so the
            // four facings give four different angles.
            Assert.Equal(angle, Angle(host, facing));
        }

        [Fact]
        public void PoseEditorPerFacingValueAppliesOnlyToThatFacing()
        {
            Host host = NewHost();
            host.Execute("gizmo Pose editor");
            host.Execute("click Head");
            host.Execute("click 当前参数仅用于当前贴图方向");
            host.Execute("click ArrowRight #1");
            // The render defaults to South, the facing the edit was made in, so only that facing
            // gets the 0.01 offset and North keeps 0.00.
            Assert.Contains("offset (0.01, 0.00, 0.34)", Line(host.Execute("render South"), "Head"));
            Assert.Contains("offset (0.00, 0.00, 0.34)", Line(host.Execute("render North"), "Head"));
        }

        [Fact]
        public void ShaderOverrideDrawsOnThatNodeOnlyUntilRestored()
        {
            Host host = NewHost();
            foreach (string c in new[] { "gizmo Pose editor", "click Head", "scroll 900 500 20", "click 选择原版 Shader", "click Transparent" })
                host.Execute(c);
            string render = host.Execute("render");
            // Only Head switches to the transparent shader; Hair on the same pawn keeps the cutout
            // shader.
            Assert.EndsWith("Heads/Male_Average_south shader Map/Transparent", Line(render, "Head"));
            Assert.EndsWith("Hairs/Short_south shader Custom/Cutout", Line(render, "Hair"));
            host.Execute("click 恢复原始 Shader");
            Assert.EndsWith("Heads/Male_Average_south shader Custom/Cutout", Line(host.Execute("render"), "Head"));
        }

        [Fact]
        public void NodeKeyPrefersTagThenLabelThenBodyPartThenType()
        {
            Pawn p = Host.MakePawn();
            PawnRenderNodeTagDef tag = new PawnRenderNodeTagDef { defName = "Head" };
            PawnRenderNode Node(PawnRenderNodeTagDef t, string label, string part) =>
                new PawnRenderNode(p, new PawnRenderNodeProperties { tagDef = t, debugLabel = label }, null)
                { bodyPart = part == null ? null : new BodyPartRecord { def = new BodyPartDef { defName = part } } };
            // The tag wins even when a label and a body part are present.
            Assert.Equal("Head", PawnPoseUtility.GetNodeKey(Node(tag, "Shirt", "Torso")));
            Assert.Equal("Shirt", PawnPoseUtility.GetNodeKey(Node(null, "Shirt", "Torso")));
            // A blank label is skipped like a missing one, and the body part's defName gets the
            // BodyPart_ prefix.
            Assert.Equal("BodyPart_Torso", PawnPoseUtility.GetNodeKey(Node(null, "", "Torso")));
            // With no tag, label or body part the key falls back to the node's type name.
            Assert.Equal("PawnRenderNode", PawnPoseUtility.GetNodeKey(Node(null, null, null)));
            Assert.Equal("NullNode", PawnPoseUtility.GetNodeKey(null));
        }

        [Fact]
        public void ExportCleansDefNameForFileAndSplitsDefLists()
        {
            Host host = NewHost();
            GenFilePaths.SaveDataFolderPath = Directory.CreateTempSubdirectory().FullName;
            host.Execute("gizmo Animation editor");
            host.Execute("click MO_Anim_NewRenderAnimation");
            // The default name MO_Anim_NewRenderAnimation has 26 characters, so 26 Backspaces
            // empty the field before the new name is typed.
            for (int i = 0; i < 26; i++) host.Execute("key Backspace");
            host.Execute("type Run Cycle-2");
            host.Execute("click 1400 303");
            host.Execute("type Wait, , LayDown,Wait");
            host.Execute("click 导出XML");
            // The typed name "Run Cycle-2" gives the file RunCycle2.xml, so spaces and the hyphen
            // are dropped from the file name.
            string xml = File.ReadAllText(Path.Combine(GenFilePaths.SaveDataFolderPath, "MO_RenderAnimations", "RunCycle2.xml"));
            // "Wait, , LayDown,Wait" is written as just Wait and LayDown: the list is split on
            // commas, blank entries are dropped, the repeated Wait appears once and the first-seen
            // order is kept.
            Assert.Contains("<jobDefs>\n      <li>Wait</li>\n      <li>LayDown</li>\n    </jobDefs>", xml.Replace("\r", ""));
            // An empty hediff list writes no hediffDefs element at all.
            Assert.DoesNotContain("hediffDefs", xml);
        }

        [Theory]
        [InlineData(null, "导入失败: ")]
        [InlineData("<Defs><ThingDef/></Defs>", "导入失败：XML 内容无效。")]
        [InlineData("<Defs><MO_RenderAnimClipDef>", "导入失败: ")]
        public void ImportOfMissingOrBadFileOnlyTellsTheUser(string content, string message)
        {
            Host host = NewHost();
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "clip.xml");
            // A null content writes no file, so that row tests importing a path that does not
            // exist.
            if (content != null) File.WriteAllText(file, content);
            // Messages.Received is static and shared, so it is cleared first; Single then requires
            // the import to post exactly one message.
            Messages.Received.Clear();
            new Dialog_RenderAnimationEditor(host.pawn, null).ImportXmlFrom(file);
            // A missing file and truncated XML post the same message prefix, while well-formed XML
            // that holds no clip posts a message of its own.
            Assert.StartsWith(message, Messages.Received.Single());
        }

        [Fact]
        public void LoadingASaveWithoutSetsOrNodesRepairsThem()
        {
            Host host = NewHost();
            // Builds a minimal save holding one pawn with the pose-controller hediff, with the
            // given nodes XML placed inside the hediff.
            string Save(string nodes) => "<savegame><pawn><id>1</id><name>Ada</name><def>Human</def><kindDef>Colonist</kindDef><hediffs>" +
                "<li Class=\"BRAVINOR.Hediff_PawnPoseController\"><def>MO_PawnPoseController</def>" + nodes + "</li></hediffs></pawn></savegame>";
            string file = Path.GetTempFileName();

            File.WriteAllText(file, Save("<nodes><li><nodeKey>Head</nodeKey><usePerFacing>true</usePerFacing></li></nodes>"));
            host.Execute("load " + file);
            // The node has per-facing turned on but no per-facing data, yet loading succeeds and
            // North renders with the default layer and offset.
            Assert.StartsWith("Head drawn layer 50 offset (0.00, 0.00, 0.34)", Line(host.Execute("render North"), "Head"));

            File.WriteAllText(file, Save(""));
            host.Execute("load " + file);
            host.Execute("gizmo Pose editor");
            host.Execute("click Head");
            host.Execute("click ArrowRight #1");
            // A hediff saved without any nodes still loads into a working controller, so the pose
            // editor can change the Head offset afterwards.
            Assert.StartsWith("Head drawn layer 50 offset (0.01, 0.00, 0.34)", Line(host.Execute("render"), "Head"));
        }
    }
}
