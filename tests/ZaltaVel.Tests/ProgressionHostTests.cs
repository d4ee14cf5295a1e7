/*
 * A class fixture runs the host twice on one folder before any test runs. Every test reads only
 * the second run's captured output, so the tests share one run's state. Each test picks out the
 * reply to its own command instead of relying on test order. ReplyAfter reads a command typed
 * again after another, such as the second pardon or the list after a teleport. Places parses
 * numbered settlement lines, so the list, find and tp tests agree on names, coordinates and
 * distances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZaltaVel.Tests
{
    // Settlements and progression through the start. The first run makes Bo a vampire; between the runs the
    // test writes the world's thrall and betrayal files (two thralls of Bo, Bo's betrayal of two clans), which
    // the second run reads as the plug-in wrote them.
    public class ProgressionHostTests : IClassFixture<ProgressionHostTests.Runs>
    {
        /// <summary>
        /// xUnit builds this once for the whole class and disposes it after the last test. The
        /// first run's output is dropped; that run only has to leave Bo a vampire in the save.
        /// </summary>
        public sealed class Runs : IDisposable
        {
            internal readonly string Dir = HostTests.TempDir();
            internal readonly List<string> Output;

            public Runs()
            {
                HostTests.RunHost(Dir, "vg embrace Bo 5 enochians", "--players", "Ana,Bo");
                string world = Path.Combine(Dir, "save", "worlds_local", "World");
                // These are tab-separated records of two thralls of Bo, written straight beside
                // the world save. The tests read back only the names and the coordinate pairs 120,
                // -40 and 130, -50.
                File.WriteAllText(world + ".vg_s43c1.txt", "T\t77\t2\t\t1\t0\t1\t120\t-40\tSigrid\nT\t78\t2\t\t1\t0\t2\t130\t-50\tHalla\n");
                // One betrayal record for Bo names two clans, which the pardon test expects back
                // as 2 settlements.
                File.WriteAllText(world + ".vg_s43b4.txt", "B\t2:enochians:1;2:iradites:1\n");
                // The commands run in this order, and state builds up along it. Thralls are listed
                // before they are freed, and the first pardon clears both clans so the second
                // finds nothing. click Start and the waits come before the quest and spawn choice
                // commands, and the screen dumps are taken on both sides of the spawn choice
                // reset.
                Output = HostTests.RunHost(Dir, string.Join("\n",
                    "vg thrall list", "vg thrall free Bo", "vg thrall list Bo", "vg thrall free Bob",
                    "vg settlement pardon Bo", "vg settlement pardon Bo", "vg settlement pardon Bob",
                    "vg settlement list", "vg settlement find", "vg settlement tp 1", "vg settlement list",
                    "vg unlock give Bo Dvergar", "vg unlock list Bo", "vg unlock take Bo Dvergar", "vg unlock give Bo Elves",
                    "vg season start", "vg season status", "vg season end", "vg season history",
                    "vg rank set Bo 5", "vg rank list", "vg rank set Bo 13",
                    "vg codex unlock Ana hunters", "vg codex list Ana", "vg codex lock Ana hunters", "vg codex unlock Ana nopage",
                    "click Start", "wait 3", "screen", "vg quest status Ana", "vg quest reset Ana",
                    "vg spawnchoice reset Ana", "wait 3", "screen", "vg quest status Ana", "vg spawnchoice reset Bob"), "--players", "Ana,Bo");
            }

            /// <summary>
            /// Removes the whole folder, including the saves of both runs.
            /// </summary>
            public void Dispose() { Directory.Delete(Dir, true); }
        }

        private readonly List<string> _output;

        public ProgressionHostTests(Runs runs) { _output = runs.Output; }

        private List<string> Reply(string typed) { return HostTests.ConsoleReply(_output, typed); }

        /// <summary>
        /// Borrows the helper of AdminToolsHostTests. It is used where a command is typed twice, or
        /// after another, so the later reply is read.
        /// </summary>
        private List<string> ReplyAfter(string after, string typed) { return AdminToolsHostTests.ReplyAfter(_output, after, typed); }

        [Fact]
        public void VgThrallListsTheThrallsOnFileAndFreesThem()
        {
            List<string> list = Reply("vg thrall list");
            // Both records written by the fixture appear, each with the coordinates as written in
            // the file.
            Assert.Contains("Bo: Sigrid (VS_Settler), stowed, at 120, -40", list);
            Assert.Contains("Bo: Halla (VS_Settler), stowed, at 130, -50", list);
            Assert.Contains("Freed 2 thrall(s) of Bo.", Reply("vg thrall free Bo"));
            // After the free, asking about Bo reports that no one has thralls at all.
            Assert.Contains("No one has thralls.", Reply("vg thrall list Bo"));
            Assert.Contains("No player named Bob.", Reply("vg thrall free Bob"));
        }

        [Fact]
        public void VgSettlementPardonClearsTheBetrayalsOnFile()
        {
            Assert.Contains("Bo is pardoned in 2 settlement(s).", Reply("vg settlement pardon Bo"));
            // The second pardon finds nothing, because the first already cleared both clans.
            Assert.Contains("Bo had nothing to pardon.", ReplyAfter("vg settlement pardon Bo", "vg settlement pardon Bo"));
            Assert.Contains("No player named Bob.", Reply("vg settlement pardon Bob"));
        }

        private static IEnumerable<Match> Places(List<string> list)
        {
            // Distinct drops repeated lines. Group 1 is the place number, 2 the name, 3 and 4 the
            // coordinates, 5 the distance in metres and 6 the rest. A line such as "1. Grenvik
            // village (village) at 10, -630, 40 m away: x" gives 10, -630 and 40.
            return list.Distinct().Select(l => Regex.Match(l, @"^(\d+)\. (.+) \(\w+\) at (-?\d+), (-?\d+), (\d+) m away: (.*)$")).Where(m => m.Success);
        }

        [Fact]
        public void VgSettlementFindNamesTheNearestVillageOfTheList()
        {
            // Only names ending in "village" are kept, and the smallest distance wins. find must
            // print that distance and those coordinates in the same form.
            Match nearest = Places(Reply("vg settlement list")).Where(m => m.Groups[2].Value.EndsWith("village", StringComparison.Ordinal))
                .OrderBy(m => int.Parse(m.Groups[5].Value)).First();
            Assert.Contains("Nearest village: " + nearest.Groups[5].Value + " m away at " + nearest.Groups[3].Value + ", " + nearest.Groups[4].Value + ".",
                Reply("vg settlement find"));
        }

        [Fact]
        public void VgSettlementTpGoesToThePlaceOfTheList()
        {
            // Single fails the test if the list has no place numbered 1, or several.
            Match first = Places(Reply("vg settlement list")).Single(m => m.Groups[1].Value == "1");
            string at = first.Groups[3].Value + ", " + first.Groups[4].Value;
            // The teleport reply must quote the coordinates that the list printed for place 1.
            Assert.Contains("Teleported to place 1 at " + at + ".", Reply("vg settlement tp 1"));
            // once there, the place is read from its heart, which stands 2.5 m from the location's centre
            Assert.InRange(int.Parse(Places(ReplyAfter("vg settlement tp 1", "vg settlement list")).Single(m => m.Groups[1].Value == "1").Groups[5].Value), 0, 3);
        }

        [Fact]
        public void VgUnlockGivesARaceAndTakesItBack()
        {
            // Only the start of the line is matched, so anything the reply adds after the sentence
            // is ignored.
            Assert.Contains(Reply("vg unlock give Bo Dvergar"), l => l.StartsWith("Bo now has Dvergar.", StringComparison.Ordinal));
            Assert.Contains(Reply("vg unlock list Bo"), l => l.StartsWith("Bo (Bo): unlocked Dvergar.", StringComparison.Ordinal));
            Assert.Contains(Reply("vg unlock take Bo Dvergar"), l => l.StartsWith("Dvergar was taken from Bo.", StringComparison.Ordinal));
            Assert.Contains("Elves is not a race that unlocks.", Reply("vg unlock give Bo Elves"));
        }

        [Fact]
        public void VgSeasonRunsForItsDaysUntilEnded()
        {
            // The season length is read from the start reply instead of being fixed here, so a
            // different configured length does not break the check. Right after the start, the
            // status must show all those days with 0 hours.
            string days = Regex.Match(string.Join("\n", Reply("vg season start")), @"Season 1 started: (\d+) days,").Groups[1].Value;
            Assert.Contains(Reply("vg season status"), l => l.StartsWith("Season 1: ") && l.EndsWith(", " + days + " days 0 hours left."));
            Assert.Contains("Season 1 ended.", Reply("vg season end"));
            // The history line ends with the name of the player who typed vg season end.
            Assert.Contains(Reply("vg season history"), l => l.StartsWith("Season 1: ") && l.EndsWith(", ended by Ana"));
        }

        [Fact]
        public void VgRankSetGivesTheRanksPoints()
        {
            // Rank 5 carries 80 points, and the list line must repeat both.
            Assert.Contains("Bo is now Shieldbearer (rank 5 of 12) (80 points).", Reply("vg rank set Bo 5"));
            Assert.Contains(Reply("vg rank list"), l => l.StartsWith("Bo (2): Shieldbearer (rank 5 of 12), 80 points", StringComparison.Ordinal));
            // Ranks run from 1 to 12, so 13 is refused with the valid range in the reply.
            Assert.Contains("Rank 13 does not exist (1 to 12).", Reply("vg rank set Bo 13"));
        }

        [Fact]
        public void VgCodexUnlockOpensAPageAndLockClosesIt()
        {
            Assert.Contains("Ana: 1 page(s) opened (hunters).", Reply("vg codex unlock Ana hunters"));
            List<string> list = Reply("vg codex list Ana");
            Assert.Contains("hunters: open, not read", list);
            // One opened page counts as 1 of 12 and shows as not yet read.
            Assert.Contains("Codex of Ana: 1 of 12 pages open.", list);
            Assert.Contains("Ana: 1 page(s) locked (hunters).", Reply("vg codex lock Ana hunters"));
            // An unknown page name is quoted back in the refusal.
            Assert.Contains(Reply("vg codex unlock Ana nopage"), l => l.StartsWith("Unknown page \"nopage\".", StringComparison.Ordinal));
        }

        [Fact]
        public void VgQuestStartsInTheTownChosen()
        {
            // The status is read after click Start and the wait, so Ana stands at the first step
            // in Midgard.
            Assert.Contains("Ana in Midgard: step 1, Reach the town.", Reply("vg quest status Ana"));
            Assert.Contains("The town tasks of Ana in Midgard start over.", Reply("vg quest reset Ana"));
        }

        [Fact]
        public void VgSpawnchoiceResetOpensTheChoiceAgain()
        {
            // The first screen dump, taken before the reset, must not show the choice window.
            Assert.DoesNotContain("window VG_ChoiceWindow60:", Reply("screen"));
            Assert.Contains("Ana chooses a start again now.", Reply("vg spawnchoice reset Ana"));
            // The log record names the player, who reset the choice, whether a choice had been
            // made and whether the player was online. It is matched by its end, so whatever
            // precedes it on the line is ignored.
            Assert.Contains(_output, l => l.EndsWith("spawn_choice_reset\tplayer=Ana(1)\tby=Ana\thad_choice=yes\tonline=yes", StringComparison.Ordinal));
            // The screen and quest replies typed after the reset show that the window is back and
            // that the town tasks are gone.
            Assert.Contains("window VG_ChoiceWindow60:", ReplyAfter("vg spawnchoice reset Ana", "screen"));
            Assert.Contains("Ana has no town tasks.", ReplyAfter("vg spawnchoice reset Ana", "vg quest status Ana"));
            Assert.Contains("No player named Bob.", Reply("vg spawnchoice reset Bob"));
        }
    }
}
