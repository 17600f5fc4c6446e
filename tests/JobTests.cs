using System.IO;
using System.Linq;
using BRAVINOR.Example;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRAVINOR.Tests
{
    /// <summary>One short test per job of shared/PLAN.md, driven through the host as a player would.</summary>
    public class JobTests
    {
        public static Host NewHost()
        {
            foreach (Window w in Find.WindowStack.Windows.ToList()) Find.WindowStack.TryRemove(w);
            return new Host(new[] { Path.Combine(Host.ModDir, "tests", "Defs") });
        }

        private static string Line(string render, string node) =>
            render.Split('\n').First(l => l.StartsWith(node + " "));

        [Fact]
        public void PoseEditorHidesAndMovesNodeInRender()
        {
            Host host = NewHost();
            host.Execute("gizmo Pose editor");
            host.Execute("click Head");
            host.Execute("click 隐藏节点");
            host.Execute("click ArrowRight #1");
            string head = Line(host.Execute("render"), "Head");
            Assert.StartsWith("Head hidden layer 50 offset (0.01, 0.00, 0.34)", head);
        }
    }
}
