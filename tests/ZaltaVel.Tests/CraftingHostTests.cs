using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZaltaVel.Tests
{
    // Crafting and swings at pieces through one run of the start: at Irad's lair a hunter's swing and hammer meet a
    // wall no player built; in Midgard a wall takes the swing and the hammer's removal, then the hunter builds the
    // hunter's bench and crafts the silvered sword there, and once embraced is refused the bench.
    public class CraftingHostTests : IClassFixture<CraftingHostTests.Run>
    {
        public sealed class Run : IDisposable
        {
            internal readonly string Dir = HostTests.TempDir();
            internal readonly List<string> Output;

            public Run()
            {
                HostTests.Config(Dir, "kim.pridalio.zaltavel.cfg",
                    "[AdminTools]\nTestkitHunter = Hammer:1, YggdrasilWood:5, Eitr:15, Silver:10, VG_Garlic:4, KnifeCopper:1, Wood:10, Flint:4\n");
                // Hotbar: 1 the codex, 2 the hammer, 7 the knife.
                string swing = "spawn woodwall\nkey Alpha7\nrelease Alpha7\nlook woodwall\nkey Mouse0\nrelease Mouse0\nkey Alpha2\nrelease Alpha2\nscreen\nkey Mouse1\nrelease Mouse1\n";
                Output = HostTests.RunHost(Dir, "wait 2\nclick Start\nwait 2\nvg testkit hunter\ndevcommands\nvg lair tp Irad\nwait 5\n" + swing
                    + "vg hometown tp midgard\nbuild VG_HunterBench\nkey Mouse0\nrelease Mouse0\n" + swing + "look woodwall\n"
                    + "look VG_HunterBench\nkey E\nrelease E\nclick Silvered sword\nclick Craft\nwait 2\nscreen\nclick Craft\nkey Escape\nrelease Escape\n"
                    + "vg embrace Ana 6 zillahites\nkey E\nrelease E\nscreen", "--players", "Ana,Bo");
            }

            public void Dispose() { Directory.Delete(Dir, true); }
        }

        private readonly List<string> _output;

        public CraftingHostTests(Run run) { _output = run.Output; }

        // What came back to the last of these typed lines, each found after the one before (messages too).
        private List<string> Reply(params string[] typed)
        {
            IEnumerable<string> rest = _output;
            foreach (string line in typed) rest = rest.SkipWhile(l => l != "> " + line).Skip(1);
            return rest.TakeWhile(l => !l.StartsWith("> ", StringComparison.Ordinal)).ToList();
        }

        private static int PieceHealth(List<string> screen)
        {
            return int.Parse(screen.Select(l => Regex.Match(l, @"^  Piece health (\d+)%$")).First(m => m.Success).Groups[1].Value);
        }

        [Fact]
        public void ASwingAtALairsWallIsRefusedAndTheHammerMayNotRemoveIt()
        {
            Assert.Equal(100, PieceHealth(Reply("vg lair tp Irad", "screen")));
            Assert.Contains("[message] This place is protected.", Reply("vg lair tp Irad", "key Mouse1"));
            Assert.True(PieceHealth(Reply("vg hometown tp midgard", "screen")) < 100);
            Assert.DoesNotContain(Reply("vg hometown tp midgard", "key Mouse1"), l => l.StartsWith("[message]", StringComparison.Ordinal));
            Assert.Contains(Reply("vg hometown tp midgard", "key Mouse1", "look woodwall"), l => Regex.IsMatch(l, @"^Looking at woodwall, \d{4}\.\d m away\.$"));
        }

        [Fact]
        public void AHunterCraftsTheSilveredSwordAtTheBenchAndAVampireIsRefusedIt()
        {
            List<string> crafted = Reply("click Craft", "screen");
            Assert.Contains("window Crafting:", crafted);
            Assert.Contains(crafted, l => l.StartsWith("  Carrying: ", StringComparison.Ordinal) && l.EndsWith(", Silvered sword x1", StringComparison.Ordinal));
            Assert.Contains("The button \"Craft\" can't be pressed now.", Reply("click Craft", "screen", "click Craft"));
            Assert.Contains("[message] Only hunters can use the hunter's bench.", Reply("vg embrace Ana 6 zillahites", "key E"));
            Assert.DoesNotContain("window Crafting:", Reply("vg embrace Ana 6 zillahites", "screen"));
        }
    }
}
