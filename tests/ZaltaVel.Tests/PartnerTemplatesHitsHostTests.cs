/*
 * Each test gets a fresh temporary folder and runs the host once on a typed script. It then
 * asserts on the output lines that come after chosen commands. The folder is deleted in a finally
 * block whether the asserts pass or throw.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: a world hamlet visited is built by Vikings Village from its own template and its town life
    // starts; a Surtr vampire's NorseDemigods ability hits a boar, scaled by the path, and drains only once Drain Blood is on.
    public class PartnerTemplatesHitsHostTests
    {
        [Fact]
        public void AHamletVisitedIsBuiltAndItsTownLifeStarts()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The script is one string whose commands are split by newlines. devcommands comes
                // before the vg command, as in every script here. wait 10 gives the hamlet placed
                // by the teleport time to be built and to start its town life.
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg village tp 8\nwait 10", "--players", "Ana");

                // The placement line is read only from the output after the teleport command, so a
                // line printed earlier would not satisfy it.
                Assert.Contains("Vikings Village: placed Village - Template - Hamlet at (10, -630): 14 part(s).", HostTests.After(output, "vg village tp 8"));
                List<string> after = HostTests.After(output, "wait 10");
                // The lines are matched by their ends, so a prefix such as a time stamp before
                // them does not matter.
                Assert.Contains(after, l => l.EndsWith("Village 'Grenvik' built at (10,-630) by Ana's game."));
                Assert.Contains(after, l => l.Contains("Town life: Grenvik at (10,-630) has") && l.Contains("a heart at its site marker"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ASurtrVampiresAbilityHitsABoarScaledAndDrainsOnlyWithDrainBlood()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The boar is struck twice with the same ability. The first strike comes three
                // seconds after the path is chosen, and the second comes after a 61-second wait.
                // Only the second window is expected to hold the drain line.
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg embrace Ana 6 zillahites\nvg path Ana Surtr\nwait 3\nspawn Boar\nlook Boar\nkey Q\nrelease Q\n"
                    + "wait 61\nlook Boar\nkey Q\nrelease Q", "--players", "Ana");

                List<string> first = HostTests.After(output, "key Q");
                Assert.Contains("NorseDemigods: Ember Heart strikes Boar for 3.", first);
                // The scaling notice says it is not reported again, so it is looked for only after
                // the first key Q.
                Assert.Contains(first, l => l.EndsWith("NorseDemigods: a vampire path hit was scaled to 75% (path Surtr); not reported again."));
                Assert.DoesNotContain(first, l => l.Contains("drain heal applied"));
                // The count of 2 reads from the second key Q onward. The drain line is therefore
                // checked only after the long wait, while the damage stays 3 in both windows.
                List<string> second = HostTests.After(output, "key Q", 2);
                Assert.Contains("NorseDemigods: Ember Heart strikes Boar for 3.", second);
                Assert.Contains(second, l => l.EndsWith("NorseDemigods: Surtr drain heal applied (100% of the damage); not reported again."));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
