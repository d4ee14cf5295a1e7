using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // What the crosshair can hit through the start: a mission board by a village, a settlement banner and a settler to feed on.
    public class CollidersHostTests
    {
        [Fact]
        public void TheBoardAndTheBannerOpenOnUseAndAVampireFeedsOnASettler()
        {
            string dir = HostTests.TempDir();
            try
            {
                // A board beside a spawned village; the banner goes up off to one side (toward the village's settler), so the two don't stand in one spot.
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg settlement spawn village\nspawn VS_BountyBoard\nwait 31\nlook VS_BountyBoard\nkey E\nrelease E\nwait 1\nscreen\nclick Close\n"
                    + "look VS_Settler\nspawn VS_SettlementBanner\nlook VS_SettlementBanner\nkey E\nrelease E\nscreen\nclick Close\n"
                    + "vg embrace Ana 8 iradites\nspawn VS_Settler\nlook VS_Settler\nkey Mouse1\nwait 3\nrelease Mouse1", "--players", "Ana,Bo");

                List<string> board = HostTests.ConsoleReply(output, "screen");
                Assert.Contains("window VG_BoardWindow40:", board);
                Assert.Contains("  Mission board", board.SkipWhile(l => l != "window VG_BoardWindow40:"));
                List<string> banner = HostTests.ConsoleReply(output.SkipWhile(l => l != "> look VS_SettlementBanner").ToList(), "screen");
                Assert.Contains("  Settlement banner", banner.SkipWhile(l => l != "window VG_BoardWindow40:"));
                Assert.Contains("[Info   :   Blóðætt] Feed: Ana drains VS_Settler (villager).", output.SkipWhile(l => l != "> key Mouse1"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
