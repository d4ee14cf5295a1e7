using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // The settlement trader through the start: Use opens its store at the place's prices, and the talk finishes town task 5.
    public class SettlementTraderHostTests
    {
        [Fact]
        public void UsingATraderInNidavellirOpensItsStoreAtCityPricesAndFinishesTaskFive()
        {
            string dir = HostTests.TempDir();
            try
            {
                // Ana's town tasks of Midgard, saved at step 5.
                Directory.CreateDirectory(Path.Combine(dir, "save", "worlds_local"));
                File.WriteAllText(Path.Combine(dir, "save", "worlds_local", "World.vampgen.quests67.txt"), "1\tmidgard\t5\t-\t0\t0\t-\tAna\n");
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg hometown tp nidavellir\nwait 31\nspawn VS_Trader\nlook VS_Trader\nkey E\nrelease E\nscreen\nvg quest status Ana",
                    "--players", "Ana,Bo");

                List<string> screen = HostTests.ConsoleReply(output, "screen");
                Assert.Contains("window Store:", screen);
                // The mountain stock's silver (150) costs a human 10 % more in the Dvergr city.
                Assert.Contains("  button: $item_silver x1: 165", screen);
                Assert.Contains(output, l => l.Contains("starter_quest_done\tplayer=Ana(1)\tstep=5\tby=trader_at="));
                Assert.Contains("Ana has done every task of Midgard.", HostTests.ConsoleReply(output, "vg quest status Ana"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
