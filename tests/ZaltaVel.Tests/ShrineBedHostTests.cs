/*
 * Two host runs. One makes an offering at a built shrine between two holy-water crafts; the other
 * builds a bed outside a croft and then inside one and sleeps in it. Both read slices of the
 * echoed output and remove their temp directory in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: holy water made at a shrine from the inventory (refused below patron tier 3, made at it), and
    // a vampire sleeping in a bed built inside a croft, where no roof stands over it.
    public class ShrineBedHostTests
    {
        [Fact]
        public void HolyWaterAtAShrineIsRefusedAtTier2AndMadeAtTier3()
        {
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitHunter = Hammer:1,Coins:300,Honey:2,Resin:2\n");
            // A second config sets the pledge at 280 coins, which is within the 300 coins the
            // testkit gives, so the offering can be paid.
            HostTests.Config(dir, "adrian.valheim.gods.cfg", "[Offerings]\nPledgeCoins = 280\n");
            try
            {
                string craft = "key Tab\nrelease Tab\nclick Holy water\nclick Craft\n";
                // The first craft runs before any offering and has to be refused. Holding
                // LeftShift while pressing E makes the offering, and then the same craft sequence
                // runs again.
                List<string> output = HostTests.RunHost(dir, "vg testkit hunter\nkey Alpha1\nbuild Gods_Shrine_Thor\nkey Mouse0\nrelease Mouse0\nlook Gods_Shrine_Thor\nkey E\nrelease E\n"
                    + craft + "key Tab\nrelease Tab\nkey LeftShift\nkey E\nrelease E\nrelease LeftShift\n" + craft + "wait 2\nscreen", "--players", "Ana,Bo");

                Assert.Contains("The button \"Craft\" can't be pressed now.", HostTests.After(output, "click Craft"));
                // The second key E is the one pressed while LeftShift is held, so its slice
                // carries the offering log line.
                Assert.Contains("[Info   :Favor of the Gods] Ana made an offering to Thor (favor 300).", HostTests.After(output, "key E", 2));
                // Honey and resin each drop from two to one once the single holy water is made.
                Assert.Contains("  Carrying: $item_hammer x1, $item_honey x1, $item_resin x1, Holy water x1", HostTests.ConsoleReply(output, "screen"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void AVampireSleepsInABedBuiltInsideACroft()
        {
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitVampire = Hammer:1\n");
            try
            {
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg embrace Ana 8 iradites\nvg testkit vampire\nkey Alpha1\nbuild bed\nkey Mouse0\nrelease Mouse0\nlook bed\nkey E\nrelease E\n"
                    + "build OdinsUndercroft\nkey Mouse0\nrelease Mouse0\nlook OdinsUndercroft\nkey E\nrelease E\nbuild bed\nkey Mouse0\nrelease Mouse0\nlook bed\nkey E\nrelease E\n"
                    + "wait 11\nkey E\nrelease E\nwait 15\nscreen", "--players", "Ana");

                Assert.Contains("[message] $msg_bedneedroof", HostTests.After(output, "key E"));
                // The third key E is on the bed inside the croft. The first, on the bed built
                // outside, was refused for lacking a roof.
                Assert.Contains("[message] $msg_spawnpointset", HostTests.After(output, "key E", 3));
                // Trim strips the indentation of the screen listing before the rested status is
                // matched.
                Assert.Contains(HostTests.ConsoleReply(output, "screen"), l => l.Trim().StartsWith("$se_rested_name "));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
