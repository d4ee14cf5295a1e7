using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: the black-marble coffin, added to Jötunn after the pieces were registered, built with the hammer
    // and slept in under a roof.
    public class LatePieceFrostHostTests
    {
        [Fact]
        public void AVampireBuildsTheBlackMarbleCoffinAndWakesRestedWithItsMinutes()
        {
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitVampire = Hammer:1\n");
            try
            {
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg embrace Ana 6 zillahites\nvg testkit vampire\nkey Alpha1\nbuild VG_Coffin_BlackMarble\nkey Mouse0\nrelease Mouse0\n"
                    + "key W\nwait 1.5\nrelease W\nspawn wood_roof_45\nlook VG_Coffin_BlackMarble\nkey E\nrelease E\nwait 11\nkey E\nrelease E\nwait 15\nscreen", "--players", "Ana");

                Assert.Contains("[message] $msg_spawnpointset", HostTests.After(output, "key E"));
                string rested = HostTests.ConsoleReply(output, "screen").Single(l => l.Trim().StartsWith("$se_rested_name ", StringComparison.Ordinal));
                // Eight minutes of Rested and the black-marble coffin's fifteen, more than the vampire coffin's ten would give.
                Assert.True(int.Parse(rested.Trim().Split(' ')[1].TrimEnd('s')) > 1080, rested);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
