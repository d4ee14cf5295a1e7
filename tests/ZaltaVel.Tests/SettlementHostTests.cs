/*
 * Starts a host with two players, spawns a village, has the zillahites take it, frees it and reads
 * its history, then checks each command's console reply. The temp directory is removed in the
 * finally block even when an assertion throws.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // Settlements through the start: a spawned place has its heart and people, so it can be taken and freed.
    public class SettlementHostTests
    {
        [Fact]
        public void ASpawnedVillageIsTakenOverAndFreed()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir,
                    "vg settlement spawn village\nvg settlement takeover zillahites\nvg settlement free\nvg settlement history",
                    "--players", "Ana,Bo");

                Assert.Contains(HostTests.ConsoleReply(output, "vg settlement takeover zillahites"), l => l.Contains(" taken for Zillahites (zillahites); "));
                Assert.Contains(HostTests.ConsoleReply(output, "vg settlement free"), l => l.Contains(" is free again; "));
                List<string> history = HostTests.ConsoleReply(output, "vg settlement history");
                Assert.Contains("Day 1: Taken by Zillahites.", history);
                // The freeing is credited to the first listed player, whose console runs the
                // script.
                Assert.Contains("Day 1: Freed by Ana.", history);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
