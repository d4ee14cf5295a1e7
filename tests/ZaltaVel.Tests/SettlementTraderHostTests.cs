using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // The settlement trader through the start: Use opens its store with the place's prices, and a talk finishes town task 5.
    public class SettlementTraderHostTests
    {
        [Fact]
        public void UsingAVillageTraderOpensItsStoreAndFinishesTaskFive()
        {
            string dir = HostTests.TempDir();
            try
            {
                // Ana's town tasks saved at step 5; place 95 is the meadows village nearest Midgard.
                Directory.CreateDirectory(Path.Combine(dir, "save", "worlds_local"));
                File.WriteAllText(Path.Combine(dir, "save", "worlds_local", "World.vampgen.quests67.txt"), "1\tmidgard\t5\t-\t0\t0\t-\tAna\n");
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg settlement tp 95\nwait 31\nlook VS_Trader\nkey E\nrelease E\nscreen\nvg quest status Ana",
                    "--players", "Ana,Bo");

                List<string> screen = HostTests.ConsoleReply(output, "screen");
                Assert.Contains("window Store:", screen);
                Assert.Contains("  button: $item_honey x5: 20", screen);
                Assert.Contains(output, l => l.Contains("starter_quest_done\tplayer=Ana(1)\tstep=5\tby=trader_at="));
                Assert.Contains("Ana has done every task of Midgard.", HostTests.ConsoleReply(output, "vg quest status Ana"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
