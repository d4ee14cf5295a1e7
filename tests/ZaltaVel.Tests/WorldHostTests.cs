using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZaltaVel.Tests
{
    // The game's world through the start: live spawned raiders and the world check over a generated world.
    public class WorldHostTests
    {
        // Each line runs half a second of game time: the world starts at 0.7 of a day, so nightfall comes after 120 lines.
        private static string Blank(int lines) { return string.Concat(Enumerable.Repeat("\n", lines)); }

        [Fact]
        public void RaidersStartedAfterNightfallStayAlive()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, Blank(125) + "vg raid start enochians\n" + Blank(30), "--players", "Ana,Bo");

                Match started = Regex.Match(string.Join("\n", HostTests.ConsoleReply(output, "vg raid start enochians")), @"started: (\d+) raiders \(raid (\d+)\)");
                Assert.True(started.Success);
                Assert.True(int.Parse(started.Groups[1].Value) > 0);
                Assert.DoesNotContain(output, l => l.Contains("Raid " + started.Groups[2].Value + " (raiders) ended"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void WorldCheckWritesItsFilesBesideTheWorld()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The map is painted within 8 ms a frame, at least a row each: 2100 frames of 0.1 s
                // cover its 2048 rows however slow the machine.
                List<string> output = HostTests.RunHost(dir, "vg world check\nwait 210\n", "--players", "Ana,Bo");

                List<string> reply = HostTests.ConsoleReply(output, "vg world check");
                int places = int.Parse(Regex.Match(reply.First(l => l.StartsWith("World check:")), @": (\d+) places").Groups[1].Value);
                int lairs = int.Parse(Regex.Match(reply.First(l => l.StartsWith("Elder lair")), @": (\d+) found").Groups[1].Value);
                int towns = int.Parse(Regex.Match(reply.First(l => l.StartsWith("Race home town")), @": (\d+) found").Groups[1].Value);
                string world = Path.Combine(dir, "save", "worlds_local", "World");
                Assert.True(places > 0 && lairs > 0);
                Assert.Equal(places + 1, File.ReadAllLines(world + ".vg_worldcheck.csv").Length);
                Assert.Equal(lairs + 1, File.ReadAllLines(world + ".vg_lairspacing.csv").Length);
                Assert.Equal(towns + 1, File.ReadAllLines(world + ".vg_hometowns.csv").Length);
                Assert.True(File.ReadAllLines(world + ".vg_villages.csv").Length > 1);
                Assert.True(File.Exists(world + ".vg_worldcheck.md") && File.Exists(world + ".vg_worldcheck.png"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
