/*
 * Drives the host program through scripted console input. The Run fixture shares one run between
 * two tests, and the map test starts a second run of its own. Run writes a config that grants a
 * vampire test kit, feeds in a script and keeps every output line. Tests slice that output between
 * echoed "> command" lines so that a reply is tied to the command that caused it. Each run gets
 * its own temporary directory, which is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // IMGUI buttons, drawn textures and the large map through the start: a vampire picks a path in the path panel and
    // falls into frenzy (one run); a hunter draws a golem cairn's route on the map and saves it.
    public class ImguiMapHostTests : IClassFixture<ImguiMapHostTests.Run>
    {
        /// <summary>
        /// xUnit builds this fixture once for the class, so the host runs once and both path tests
        /// read the same output list.
        /// </summary>
        public sealed class Run : IDisposable
        {
            private readonly string _dir = HostTests.TempDir();
            public readonly List<string> Output;

            public Run()
            {
                // The config line sets what "vg testkit vampire" hands out. The script ends with
                // "screen" so the final frame is described in the output.
                HostTests.Config(_dir, "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitVampire = Hammer:1\n");
                Output = HostTests.RunHost(_dir, "vg embrace Ana 6 zillahites\nvg testkit vampire\nkey Alpha1\nbuild blood_altar\nkey Mouse0\nrelease Mouse0\n"
                    + "vg path\nclick Graveblood (75%)\nvg frenzy Ana\nscreen", "--players", "Ana,Bo");
            }

            public void Dispose() { Directory.Delete(_dir, true); }
        }

        private readonly List<string> _output;

        public ImguiMapHostTests(Run run) { _output = run.Output; }

        [Fact]
        public void ClickPicksAPathInThePathPanel()
        {
            // The slice ends at the next command's echo, so the message must come from the click
            // itself and not from the frenzy command.
            Assert.Contains("[message] You now walk the path Graveblood (75%).", _output.SkipWhile(l => l != "> click Graveblood (75%)").TakeWhile(l => l != "> vg frenzy Ana"));
        }

        [Fact]
        public void ScreenShowsTheFrenzyOverlay()
        {
            Assert.Contains("  texture: 1920x1080 at 0,0, RGBA(0.698, 0.000, 0.000, 0.278)", HostTests.ConsoleReply(_output, "screen"));
        }

        [Fact]
        public void AHunterDrawsTheGolemsRouteOnTheMapAndSavesIt()
        {
            // This test needs a hunter kit and a different script, so it makes its own directory
            // and run instead of using the fixture. The finally block removes the directory even
            // when an assertion fails.
            string dir = HostTests.TempDir();
            try
            {
                HostTests.Config(dir, "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitHunter = Hammer:1,Stone:40,Crystal:8,TrophySGolem:1\n");
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\nwait 2\nvg testkit hunter\nkey Alpha2\nbuild ClanWars_Ward\nkey Mouse0\nrelease Mouse0\n"
                    + "build VG_Spawner_GolemCairn\nkey Mouse0\nrelease Mouse0\nlook VG_Spawner_GolemCairn\nkey E\nrelease E\n"
                    + "map 180 -980\nmap 190 -1000\nmap 150 -1010\nkey Return\nrelease Return\nwait 12\nkey M\nrelease M\nscreen", "--players", "Ana,Bo");

                Assert.Contains("[message] Route saved.", output.SkipWhile(l => l != "> key Return").TakeWhile(l => l != "> release Return"));
                List<string> screen = HostTests.ConsoleReply(output, "screen");
                // The centre and mark count are checked as the host prints them after M opens the
                // large map.
                Assert.Contains("map (large), centred on 169, -988: 5 marks drawn on it", screen);
                Assert.Contains(screen, l => l.Trim() == "[E] Raise the golem");
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
