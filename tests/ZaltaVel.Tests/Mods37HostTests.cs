/*
 * Runs the whole host end to end with a script of console commands, key presses and looks, then
 * searches the log lines it printed. Each test makes a temporary directory, may write a config
 * file into it, runs the host with two players, and deletes the directory in finally. Asserts are
 * scoped with HostTests.After to the output that follows a given script line and its occurrence
 * number, so each message is tied to the step that should cause it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The partner mods' own actions through the start: a shrine's pledge and offering, PlanBuild's tool, a companion's
    // adoption, a croft's entrance and exit.
    public class Mods37HostTests
    {
        [Fact]
        public void APlayerPledgesAtAShrineIsSeveredOnEmbraceAndHerOfferingIsRefused()
        {
            // The config gives the hunter test kit a hammer and 100 coins.
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitHunter = Hammer:1,Coins:100\n");
            try
            {
                // The script builds and places a shrine, presses E at it, presses E again with
                // shift held, embraces Ana, and then presses E a third time.
                List<string> output = HostTests.RunHost(dir, "vg testkit hunter\nkey Alpha1\nbuild Gods_Shrine_Thor\nkey Mouse0\nrelease Mouse0\nlook Gods_Shrine_Thor\nkey E\nrelease E\n"
                    + "key LeftShift\nkey E\nrelease E\nvg embrace Ana 8 iradites\nkey E", "--players", "Ana,Bo");

                Assert.Contains("[Info   :Favor of the Gods] Ana pledged to Thor (favor 50).", HostTests.After(output, "key E"));
                // The second E, with shift held, is the offering, which raises favor from 50 to
                // 70.
                Assert.Contains("[Info   :Favor of the Gods] Ana made an offering to Thor (favor 70).", HostTests.After(output, "key E", 2));
                Assert.Contains(HostTests.After(output, "vg embrace Ana 8 iradites"), l => l.EndsWith("Favor of the Gods: Ana was Embraced; patron Thor removed by severance (done, no coins taken)."));
                // The third E comes after the embrace, so it is refused.
                Assert.Contains("[message] A vampire may serve only Loki.", HostTests.After(output, "key E", 3));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void PlanBuildsTerrainToolIsRefusedToAPlayerWhoIsNoAdmin()
        {
            // The kit holds only the terrain tool.
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitHunter = PlanBuild_Tool:1\n");
            try
            {
                // The first left click is made as admin; "vg testas player" then makes the second
                // click a plain player's.
                List<string> output = HostTests.RunHost(dir, "vg testkit hunter\nkey Alpha1\nbuild PlanBuild_Level\nkey Mouse0\nrelease Mouse0\nvg testas player\nkey Mouse0", "--players", "Ana,Bo");

                // No message follows the admin's click, so the tool was allowed.
                Assert.DoesNotContain(HostTests.After(output, "key Mouse0"), l => l.StartsWith("[message]"));
                Assert.Contains("[message] Flattening was skipped: only an admin may change the terrain.", HostTests.After(output, "key Mouse0", 2));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void APlayerAdoptsATamedBoarAndTheEmbraceDismissesIt()
        {
            string dir = HostTests.TempDir();
            try
            {
                // devcommands enables spawn and tame, and shift+E on the looked-at boar adopts it.
                List<string> output = HostTests.RunHost(dir, "devcommands\nspawn Boar\ntame\nlook Boar\nkey LeftShift\nkey E\nrelease LeftShift\nvg embrace Ana 8 iradites", "--players", "Ana,Bo");

                Assert.Contains("[message] Your Boar follows you now.", HostTests.After(output, "key E"));
                Assert.Contains(HostTests.After(output, "vg embrace Ana 8 iradites"), l => l.EndsWith("Companions: Ana is a vampire; their companion (Boar) was dismissed (kept for after a cure) (P-VAMP-28 7.1)."));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void InsideACroftTheSunDoesNotBurnAVampireAndOutsideItDowns()
        {
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitVampire = Hammer:1\n");
            // No twilight and 2 damage per second, so sun damage starts as soon as the vampire is
            // outside.
            HostTests.Config(dir, "com.igentuman.vampirizm.cfg", "[Sun]\nTwilight seconds = 0\nSun damage per second = 2\n");
            try
            {
                // The vampire enters the built undercroft with E and waits 20, then leaves with E
                // and waits 20 again.
                List<string> output = HostTests.RunHost(dir, "vg embrace Ana 8 iradites\nvg testkit vampire\nkey Alpha1\nbuild OdinsUndercroft\nkey Mouse0\nrelease Mouse0\n"
                    + "look OdinsUndercroft\nkey E\nrelease E\nwait 20\nkey E\nwait 20", "--players", "Ana,Bo");

                Assert.Contains(HostTests.After(output, "key E"), l => l.EndsWith("Havens: inside an undercroft interior (sun-safe)."));
                // No downed line appears during the first wait, spent inside.
                Assert.DoesNotContain(HostTests.After(output, "wait 20"), l => l.Contains("Downed"));
                Assert.Contains(HostTests.After(output, "key E", 2), l => l.EndsWith("Havens: left the undercroft interior."));
                Assert.Contains(HostTests.After(output, "wait 20", 2), l => l.Contains("Downed: Ana down"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
