using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: the black-marble coffin, added to Jötunn after the pieces were registered, refused without its recipe's
    // materials, then built with the hammer (the materials taken) and slept in under a roof; Nidavellir's gate hall in the frost
    // cave's freezing weather, mild again outside.
    public class LatePieceFrostHostTests
    {
        [Fact]
        public void AVampireBuildsTheBlackMarbleCoffinAndWakesRestedWithItsMinutes()
        {
            // The hammer from the hunter kit, the coffin's recipe (its default) from the vampire kit.
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitHunter = Hammer:1\nTestkitVampire = BlackMarble:20,Bloodbag:10,GiantBloodSack:2\n");
            try
            {
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg embrace Ana 6 zillahites\nvg testkit hunter\nkey Alpha1\nbuild VG_Coffin_BlackMarble\nkey Mouse0\nrelease Mouse0\n"
                    + "vg testkit vampire\nkey Mouse0\nrelease Mouse0\n"
                    + "key W\nwait 1.5\nrelease W\nspawn wood_roof_45\nlook VG_Coffin_BlackMarble\nkey E\nrelease E\nwait 11\nkey E\nrelease E\nwait 15\nkey Tab\nrelease Tab\nscreen", "--players", "Ana");

                Assert.Contains("[message] $msg_missingrequirement", HostTests.After(output, "key Mouse0"));
                Assert.DoesNotContain("[message] $msg_missingrequirement", HostTests.After(output, "key Mouse0", 2));
                Assert.Contains("[message] $msg_spawnpointset", HostTests.After(output, "key E"));
                // The materials went into the coffin: the hammer and the codex are all that is carried.
                Assert.Contains("  Carrying: $item_hammer x1, Codex of the blood x1", HostTests.ConsoleReply(output, "screen"));
                string rested = HostTests.ConsoleReply(output, "screen").Single(l => l.Trim().StartsWith("$se_rested_name ", StringComparison.Ordinal));
                // Eight minutes of Rested and the black-marble coffin's fifteen, more than the vampire coffin's ten would give.
                Assert.True(int.Parse(rested.Trim().Split(' ')[1].TrimEnd('s')) > 1080, rested);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void TheGateHallHasTheFrostCavesWeatherAndFreezesThePlayerTillTheyLeave()
        {
            string dir = HostTests.TempDir();
            try
            {
                // From the gate landing (the door a metre behind) the player turns round and steps up to the door.
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\nwait 2\ndevcommands\nvg hometown tp nidavellir gate\nwait 1\nspawn Wood\nkey W\nwait 3\nrelease W\nlook Wood\n"
                    + "key W\nwait 2.7\nrelease W\nkey E\nrelease E\nwait 1\nscreen\nkey E\nrelease E\nwait 1\nscreen", "--players", "Ana");

                Assert.DoesNotContain(output, l => l.Contains("weather is not cold"));
                Assert.Contains(output, l => l.Contains("P-VAMP-100: city weather: cold levels 'FrostCave' (cold False, cold at night False, freezing True"));
                Assert.Contains("[message] The gate hall", HostTests.After(output, "key E"));
                Assert.Contains("  $se_freezing_name", HostTests.ConsoleReply(output, "screen"));
                Assert.DoesNotContain("  $se_freezing_name", HostTests.ConsoleReply(output.Skip(output.IndexOf("> screen") + 1).ToList(), "screen"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
