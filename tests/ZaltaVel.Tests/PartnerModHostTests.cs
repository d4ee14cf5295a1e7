/*
 * Runs the host end to end with the optional partner mods loaded and checks their main jobs
 * through the console replies. An admin reveals a vampire to the nearest village and then forgets
 * it, a race is given to a character, and a clan path sets up its demigod. Each test uses its own
 * temporary directory, deleted in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The optional partner mods' main jobs, through the start with their stand-ins loaded.
    public class PartnerModHostTests
    {
        [Fact]
        public void AnAdminRevealsAVampireToTheNearestVikingsVillageAndForgetsIt()
        {
            string dir = HostTests.TempDir();
            try
            {
                // Two empty script lines come before the embrace.
                List<string> output = HostTests.RunHost(dir, "\n\nvg embrace Bo 5 enochians\nvg reveal Bo\nvg debug Bo\nvg unreveal Bo", "--players", "Ana,Bo");

                // Exactly one reply line starts with "Revealed "; the village name and the key are
                // cut from it so that later asserts can match them.
                string revealed = HostTests.ConsoleReply(output, "vg reveal Bo").Single(l => l.StartsWith("Revealed ", StringComparison.Ordinal));
                string name = revealed.Substring("Revealed ".Length, revealed.IndexOf(" (", StringComparison.Ordinal) - "Revealed ".Length);
                // The key is the text between the first "(" and the first ")".
                string key = revealed.Substring(revealed.IndexOf('(') + 1, revealed.IndexOf(')') - revealed.IndexOf('(') - 1);
                Assert.Contains(output, l => l.StartsWith("Vikings Village: ", StringComparison.Ordinal) && l.Contains(name + " ("));
                // The debug reply lists exactly one reveal, carrying that key.
                Assert.Contains(HostTests.ConsoleReply(output, "vg debug Bo"), l => l.Trim() == "Village reveals: 1 (" + key + ")");
                Assert.Contains("Forgot 1 village(s) for Bo.", HostTests.ConsoleReply(output, "vg unreveal Bo"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void VgRaceGivesTheCharacterTheRaceThroughRacesOfValheim()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "vg race Ana dvergar\nvg debug Ana", "--players", "Ana,Bo");

                Assert.Contains("Race: Ana is now Dvergar.", HostTests.ConsoleReply(output, "vg race Ana dvergar"));
                // The debug line for Ana shows the race that was given.
                Assert.Contains(HostTests.ConsoleReply(output, "vg debug Ana"), l => l.Contains("; race: Dvergar"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void AVampiresClanPathSetsUpItsNorseDemigod()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "\n\nvg embrace Ana 5 enochians\nvg path Ana Thor" + new string('\n', 12), "--players", "Ana,Bo");

                // The first line is matched whole, and the set-up line only by its ending.
                Assert.Contains(output, l => l == "NorseDemigods: Ana follows Thor (new).");
                Assert.Contains(output, l => l.EndsWith("NorseDemigods: clan path Thor set up.", StringComparison.Ordinal));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
