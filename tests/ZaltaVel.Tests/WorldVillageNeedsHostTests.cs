using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: a world-made meadows village, visited, is built up and its needs run: low stores raise the
    // trader's price, a delivery from afar is refused, one at the board pays the server's standing and the price falls back.
    public class WorldVillageNeedsHostTests
    {
        [Fact]
        public void AWorldVillagesStoresRunLowAndADeliveryAtTheBoardFillsThem()
        {
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg",
                "[AdminTools]\nTestkitHunter = Honey:200,MeadTasty:30\n[VillageNeeds]\nLowDays = 20\n");
            try
            {
                string trader = "look VS_Trader\nkey E\nrelease E\nwait 1\nscreen\nkey Escape\nrelease Escape\n";
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\ndevcommands\nvg settlement tp 105\nwait 32\nvg testkit hunter\n" + trader
                    + "look VS_BountyBoard\nkey E\nrelease E\nwait 1\nscreen\nkey S\nwait 9\nrelease S\nclick Deliver\nkey W\nwait 9\nrelease W\nclick Deliver\nwait 1\n" + trader,
                    "--players", "Ana,Bo");

                Assert.Contains("[Info   :   Blóðætt] Village VS_MeadowsVillage at (494,-536): 2 house plots built (0 whole buildings, 2 empty yards).", HostTests.After(output, "vg settlement tp 105"));
                Assert.Contains("  button: $item_honey x5: 23", HostTests.After(output, "screen"));
                Assert.Contains("  Stores: running low", HostTests.After(output, "screen", 2));
                Assert.Contains("[message] You are too far away.", HostTests.After(output, "click Deliver"));
                Assert.Contains("[message] Delivered: 3 standing, 40 coins.", HostTests.After(output, "click Deliver", 2));
                Assert.Contains("  button: $item_honey x5: 20", HostTests.After(output, "screen", 3));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
