/*
 * Drives the host end to end with a scripted player and checks the messages and console replies in
 * its output. A vampire drinks essence jars past a generation limit, runs a blood hunt against
 * spawned hens, and opens a roster screen; a mortal uses a rune while a fire burns with a
 * configured smoke amount. Each test works in its own temporary directory, deleted in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The mods' own actions through the start: Vampirizm's essence jars, Blood Hunt and rune, ClanWars' own roster, a fire's smoke.
    public class Mods37bHostTests
    {
        [Fact]
        public void AVampireDrinksPastTheLimitHuntsAndSeesNoLeaveOnItsRoster()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The vampire kit holds six bear essence jars and a knife.
                HostTests.Config(dir, "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitVampire = VampirizmEssenceBear:6,KnifeCopper:1\n");
                // One drink is a press and release of the first hotbar key.
                string drink = "key Alpha1\nrelease Alpha1\n";
                // Ana starts at generation 11 and drinks four times; her generation is then set to
                // 13 between a press and a release, and she drinks once more. After that a hunt is
                // chosen on the J screen and two hens are struck.
                List<string> output = HostTests.RunHost(dir, "vg embrace Ana 11 iradites\nvg testkit vampire\nwait 4\n" + drink + drink + drink + drink
                    + "key Alpha1\nvg set Ana 13\nrelease Alpha1\nwait 4\n" + drink + "devcommands\nspawn Hen 2\nkey J\nrelease J\nclick Bear hunt\n"
                    + "key Alpha2\nrelease Alpha2\nlook Hen\nkey Mouse0\nrelease Mouse0\nkey Mouse0\nrelease Mouse0\nwait 1\nlook VampirizmEssenceBear\n"
                    + "key K\nrelease K\nscreen\nclick Leave", "--players", "Ana,Bo");

                Assert.Contains("[message] Too many bears: you keep 4.", output);
                Assert.Contains("[message] You can keep only 4 bears at generation 13.", output);
                Assert.Contains("[message] Blood hunt: 2 Bear prey", output);
                // Two hens were killed, each counted as a fallen hunt target.
                Assert.Equal(2, output.Count(l => l.Contains("Blood Hunts: a hunt 0 target of hunter 1 fell")));
                Assert.StartsWith("Looking at VampirizmEssenceBear", HostTests.ConsoleReply(output, "look VampirizmEssenceBear")[0]);
                List<string> screen = HostTests.ConsoleReply(output, "screen");
                // The roster lists Ana as leader and shows no Leave button.
                Assert.Contains("  Ana Leader", screen);
                Assert.DoesNotContain("  button: Leave", screen);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void AMortalsRuneHasNoPowerAndAFiresSmokeIsThinned()
        {
            string dir = HostTests.TempDir();
            try
            {
                HostTests.Config(dir, "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitVampire = VampirizmRune:1\n[HouseCatalogue]\nSmokeAmount = 0.5\n");
                // Ana is never embraced in this script, so she uses the rune as a mortal.
                List<string> output = HostTests.RunHost(dir, "vg testkit vampire\nkey Alpha1\nrelease Alpha1\ndevcommands\nspawn fire_pit\nwait 12\nscreen", "--players", "Ana,Bo");

                // Only lines after the key press are searched.
                Assert.Contains("[message] The rune has no power.", output.SkipWhile(l => l != "> key Alpha1"));
                // SmokeAmount 0.5 in the config is what thins the fire's smoke.
                Assert.Contains("smoke: 5 puffs", HostTests.ConsoleReply(output, "screen"));
            }
            finally { Directory.Delete(dir, true); }
        }

    }
}
