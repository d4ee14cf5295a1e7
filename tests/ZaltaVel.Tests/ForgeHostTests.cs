/*
 * Drives one host run in which a hunter uses the bench, then the sealed forge, then the forge
 * again after being embraced. A settings file written before the run defines the hunter testkit.
 * The typed script is built in order: bench upgrades, forge placement, a first look that finds the
 * seal, the Sealbreaker, then the refinement. The assertions read the replies to particular typed
 * lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    public class ForgeHostTests
    {
        // A hunter takes the silvered sword to quality 4 at the bench, finds the forge of potential sealed, breaks
        // the seal with the Sealbreaker (hotbar 3) and refines the sword to 5; once embraced, the forge refuses them.
        [Fact]
        public void AHunterUnsealsTheForgeOfPotentialAndRefinesASwordAndAVampireIsRefusedIt()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The TestkitHunter list is the set of items that "vg testkit hunter" hands out
                // later in the script, so the script can only use what is listed here.
                HostTests.Config(dir, "kim.pridalio.zaltavel.cfg",
                    "[AdminTools]\nTestkitHunter = Hammer:1, DvergrKey:1, VG_HuntSilverSword_Mistlands:1, Upgrader5Weapon:3, YggdrasilWood:60, Eitr:99, Silver:60, VG_Garlic:60, Wood:10, Flint:4, BlackMarble:20, Carapace:10\n");
                // Makes three bench rounds, one for each quality 1, 2 and 3. For q = 1 it gives
                // "click Upgrade Silvered sword (quality 1)\nclick Craft\nwait 2\n", and each
                // round clicks the entry for the sword's current quality.
                string bench = string.Concat(new[] { 1, 2, 3 }.Select(q => "click Upgrade Silvered sword (quality " + q + ")\nclick Craft\nwait 2\n"));
                // The forge is opened twice. The first time only reaches "screen" to see the seal.
                // The second comes after key Alpha3 and crafts. The final "vg embrace" then "key
                // E" uses the forge once more as a vampire.
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\nwait 2\nvg testkit hunter\nkey Alpha2\nrelease Alpha2\n"
                    + "build VG_HunterBench\nkey Mouse0\nrelease Mouse0\nlook VG_HunterBench\nkey E\nrelease E\n" + bench + "key Escape\nrelease Escape\n"
                    + "build VG_HunterForgeOfPotential\nkey Mouse1\nrelease Mouse1\nkey Mouse0\nrelease Mouse0\nlook VG_HunterForgeOfPotential\n"
                    + "key E\nrelease E\nclick Upgrade Silvered sword (quality 4)\nscreen\nkey Escape\nrelease Escape\nkey Alpha3\nrelease Alpha3\n"
                    + "key E\nrelease E\nclick Upgrade Silvered sword (quality 4)\nclick Craft\nwait 2\nkey Escape\nrelease Escape\n"
                    + "vg embrace Ana 6 zillahites\nkey E", "--players", "Ana,Bo");
                // What came back to a typed line, messages too.
                Func<string, List<string>> reply = typed => output.SkipWhile(l => l != "> " + typed).Skip(1).TakeWhile(l => !l.StartsWith("> ", StringComparison.Ordinal)).ToList();
                // "screen" is typed while the forge is open but still sealed, so its reply must
                // contain the sealed line.
                Assert.Contains("  The forge is sealed.", reply("screen"));
                // An exact match: the only line between "key Alpha3" and the next typed line is
                // the seal message.
                Assert.Equal(new[] { "[message] You broke the seal." }, reply("key Alpha3"));
                // The refine message comes after later typed lines (the craft and the wait), so it
                // is searched for in everything after "key Alpha3".
                Assert.Contains("[message] Silvered sword refined to level 5.", output.SkipWhile(l => l != "> key Alpha3"));
                Assert.Contains("[message] Only hunters can use this.", output.SkipWhile(l => l != "> vg embrace Ana 6 zillahites"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
