/*
 * Runs the host start-up end to end three times, each with its own temporary directory that is
 * deleted afterwards: once to hand in a board's raw-fish delivery for pay, once to buy bread from
 * the trader, and once to try the sealed lair door before and after a blood moon. Each test
 * scripts console input, runs it as players Ana and Bo, and checks the host's printed lines.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: the vanilla items the plug-in's defaults name (a board's FishRaw delivery, the Meadows trader's
    // Bread), and Zillah's fort gate closed by the sealed lair door.
    public class VanillaItemsGateHostTests
    {
        [Fact]
        public void ABoardsFishRawDeliveryIsHandedInAndPaid()
        {
            // The testkit gives exactly the five FishRaw the delivery asks for, and the delivery's
            // 40 is the payout the hand-in must report.
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitHunter = FishRaw:5\n[MissionBoards]\nDeliveries = FishRaw:5:40\n");
            try
            {
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg settlement spawn village\nspawn VS_BountyBoard\nvg testkit hunter\nwait 31\nlook VS_BountyBoard\nkey E\nrelease E\nwait 1\n"
                    + "click Hand in (shared)", "--players", "Ana,Bo");

                Assert.Contains("[message] Job done: 40 coins.", HostTests.After(output, "click Hand in (shared)"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void TheMeadowsTraderSellsBread()
        {
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitHunter = Coins:100\n");
            try
            {
                // The testkit starts the buyer with 100 coins; three breads cost 60, so the Tab
                // screen must show 40 coins left beside the bread.
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg testkit hunter\nspawn VS_Trader\nlook VS_Trader\nkey E\nrelease E\nclick $item_bread x3: 60\nclick Buy\nkey Escape\nrelease Escape\nkey Tab\nrelease Tab\nscreen",
                    "--players", "Ana,Bo");

                Assert.Contains("  Carrying: $item_coins x40, $item_bread x3", HostTests.ConsoleReply(output, "screen"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ZillahsSealedDoorRefusesUseByMoonlightAndOpensUnderTheBloodMoon()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The same key press is made twice: once by moonlight, when the door must refuse,
                // and once after the blood moon is started.
                List<string> output = HostTests.RunHost(dir, "vg lair tp Zillah\nwait 65\nlook VG_LairDoor45\nkey E\nrelease E\nvg bloodmoon start\nwait 1\nkey E\nrelease E",
                    "--players", "Ana,Bo");

                Assert.Contains("Looking at VG_LairDoor45 (Lair door), 4.2 m away.", HostTests.ConsoleReply(output, "look VG_LairDoor45"));
                Assert.Contains("[message] The door is shut.", HostTests.After(output, "key E"));
                // The blood-moon line is matched by its end only, because what comes before it on
                // that line is not fixed.
                Assert.Contains(output, l => l.EndsWith("P-VAMP-45: the sealed lair doors open (Blood Moon).", System.StringComparison.Ordinal));
                // The 2 makes the check read the output after the later press, which must no
                // longer carry the refusal.
                Assert.DoesNotContain("[message] The door is shut.", HostTests.After(output, "key E", 2));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
