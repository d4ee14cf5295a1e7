/*
 * Each test runs the host in a fresh temp folder with a script of typed lines and two players,
 * then checks a console reply against numbers the host printed elsewhere in the same output. The
 * finally block deletes the folder even when an assert fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZaltaVel.Tests
{
    // Admin vg commands typed at the start, as the host hands them to the console.
    public class AdminCommandsTests
    {
        [Fact]
        public void VgSkyListListsTheRingsIslands()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The ring is built over the first frames; the status lines give it those frames.
                List<string> output = HostTests.RunHost(dir, "vg status\nvg status\nvg status\nvg sky list", "--players", "Ana,Bo");

                // This captures the first and last coordinates of island 3 from the log line and
                // skips the middle one. For "island 3 at (120, 45, -300)" the list reply must hold
                // a line starting "3. at 120, -300,". First throws if no line matches, which fails
                // the test.
                Match island3 = output.Select(l => Regex.Match(l, @"Sky islands: island 3 at \((-?\d+), -?\d+, (-?\d+)\)")).First(m => m.Success);
                Assert.Contains(HostTests.ConsoleReply(output, "vg sky list"),
                    l => l.StartsWith("3. at " + island3.Groups[1].Value + ", " + island3.Groups[2].Value + ",", StringComparison.Ordinal));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void VgBloodSetsAPercentOfTheCapacity()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "vg embrace Ana 3 enochians\nvg blood Ana 25", "--players", "Ana,Bo");

                // The expected value is derived from the capacity the reply itself shows. With
                // "(of 150)", 150 × 0.25 formats with "0.#" as "37.5"; with 100 it is "25".
                Match set = HostTests.ConsoleReply(output, "vg blood Ana 25").Select(l => Regex.Match(l, @"Blood of Ana: [\d.]+ to ([\d.]+) \(of ([\d.]+)\)")).First(m => m.Success);
                float capacity = float.Parse(set.Groups[2].Value, CultureInfo.InvariantCulture);
                Assert.Equal((capacity * 0.25f).ToString("0.#", CultureInfo.InvariantCulture), set.Groups[1].Value);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
