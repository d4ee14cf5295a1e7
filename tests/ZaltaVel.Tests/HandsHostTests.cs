/*
 * Runs the host twice, once for each action of the player's hands, and checks a window's contents
 * or a message. The first run writes a vampire testkit, builds an altar and then the lineage
 * board, and looks at and uses the board. The second equips the hunter's fourth hotbar item and
 * uses its secondary attack with nobody downed nearby.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The player's hands through the start: a piece built with the hammer, looked at and used; the stake's secondary attack.
    public class HandsHostTests
    {
        [Fact]
        public void AVampireBuildsALineageBoardLooksAtItAndUseOpensIt()
        {
            string dir = HostTests.TempDir();
            try
            {
                // TestkitVampire lists what "vg testkit vampire" hands out: a hammer, wood and
                // blood bags.
                HostTests.Config(dir, "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitVampire = Hammer:1,FineWood:10,Bloodbag:5\n");
                // The player is embraced first, so the board is built and used by a vampire. The
                // altar is placed before the board.
                List<string> output = HostTests.RunHost(dir, "vg embrace Ana 6 zillahites\nvg testkit vampire\nkey Alpha1\nbuild blood_altar\nkey Mouse0\nrelease Mouse0\n"
                    + "build VG_LineageBoard\nkey Mouse0\nlook VG_LineageBoard\nkey E\nscreen", "--players", "Ana,Bo");

                List<string> screen = HostTests.ConsoleReply(output, "screen");
                Assert.Contains("window VG_BoardWindow40:", screen);
                // After "embrace Ana 6" the board lists Ana at generation 7, in the Zillahites,
                // online and marked as the player.
                Assert.Contains(screen, l => l.Trim() == "Ana, generation 7, Zillahites (online) (you)");
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void TheStakesSecondaryAttackLooksForAVampireToStake()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\nwait 2\nvg testkit hunter\nkey Alpha4\nkey Mouse1", "--players", "Ana,Bo");

                // The message is searched for in everything after "key Mouse1", since it may come
                // after other lines.
                Assert.Contains("[message] No downed vampire is close enough.", output.SkipWhile(l => l != "> key Mouse1"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
