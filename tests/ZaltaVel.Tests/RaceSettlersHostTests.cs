using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // The race settlers through the start: Greenwood's Trenta stand in their town, Nidavellir's Dvergr people and hall guards come.
    public class RaceSettlersHostTests
    {
        [Fact]
        public void TheRaceHomeTownsGetTheirOwnPeople()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg hometown tp greenwood\nwait 2\nlook VG_SettlerTrenta\nvg hometown tp nidavellir\nwait 10\nlook VG_SettlerDvergr",
                    "--players", "Ana,Bo");

                Assert.Contains(HostTests.ConsoleReply(output, "look VG_SettlerTrenta"), l => l.StartsWith("Looking at VG_SettlerTrenta (Settler)"));
                // The trader, the seer, the settler of the one bed and the two hall guards.
                Assert.Contains(output, l => l.Contains("P-VAMP-100: Nidavellir's people came to the city at ") && l.Contains(": 5 people "));
                Assert.DoesNotContain(output, l => l.Contains("is not a network prefab here; Nidavellir's"));
                Assert.Contains(HostTests.ConsoleReply(output, "look VG_SettlerDvergr"), l => l.StartsWith("Looking at VG_SettlerDvergr (Settler)"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
