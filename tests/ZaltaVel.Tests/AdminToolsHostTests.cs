/*
 * Tests read shared outputs. The Runs fixture runs the host twice on one folder, before any test
 * and only once, and keeps both output lists. The second script is built from the backup name
 * parsed out of the first run's reply. Generation and ReplyAfter pick lines out of these lists.
 * Because some commands are typed more than once in a script, ReplyAfter is how a later occurrence
 * gets read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZaltaVel.Tests
{
    // The admin tools through the start: one player alone (photos need it), two runs on one folder, so the
    // backup the first run writes is restored by name in the second.
    public class AdminToolsHostTests : IClassFixture<AdminToolsHostTests.Runs>
    {
        /// <summary>
        /// xUnit builds one Runs for the whole class, hands it to each test through the
        /// constructor, and calls Dispose after the last test, which deletes the shared folder.
        /// </summary>
        public sealed class Runs : IDisposable
        {
            internal readonly string Dir = HostTests.TempDir();
            internal readonly List<string> First, Second;
            internal readonly string Backup;

            public Runs()
            {
                First = HostTests.RunHost(Dir, "devcommands\nvg photo layout vs-camp\nwait 60\nvg photo status\n"
                    + "vg embrace Ana 5 enochians\nvg debug Ana\nvg debug Anna\nvg backup", "--players", "Ana");
                Backup = Regex.Match(string.Join("\n", HostTests.ConsoleReply(First, "vg backup")), @"Backup (\S+) written").Groups[1].Value;
                // vg set runs before vg restore, so the vg debug after the restore shows Ana as
                // the backup left her. vg debug Ana is typed three times here, and ReplyAfter
                // reads the later ones.
                Second = HostTests.RunHost(Dir, "devcommands\nvg set Ana 9\nvg restore " + Backup + "\nvg debug Ana\n"
                    + "vg panel\npick 2 Generation 4\nclick Apply\nvg debug Ana\n"
                    + "vg testas player\nvg debug Ana\nvg testas\nvg testas admin\nvg testkit hunter", "--players", "Ana");
            }

            public void Dispose() { Directory.Delete(Dir, true); }
        }

        private readonly Runs _runs;

        public AdminToolsHostTests(Runs runs) { _runs = runs; }

        /// <summary>The reply to the first <paramref name="typed"/> after the line <paramref name="after"/>.</summary>
        internal static List<string> ReplyAfter(List<string> output, string after, string typed)
        {
            // SkipWhile drops every line before the echoed prompt "> " + after, and Skip(1) drops
            // the prompt itself. ConsoleReply therefore only sees what follows it. If that prompt
            // never appears, the list is empty.
            return HostTests.ConsoleReply(output.SkipWhile(l => l != "> " + after).Skip(1).ToList(), typed);
        }

        /// <summary>
        /// The trailing comma keeps generation 4 from matching "generation 40,". Trim lets indented
        /// reply lines count.
        /// </summary>
        private static bool Generation(List<string> reply, int generation)
        {
            return reply.Any(l => l.Trim().StartsWith("Kind: vampire, generation " + generation + ",", StringComparison.Ordinal));
        }

        [Fact]
        public void VgDebugShowsTheGenerationTheEmbraceGave()
        {
            Assert.True(Generation(HostTests.ConsoleReply(_runs.First, "vg debug Ana"), 6));
            Assert.Contains("No player named Anna.", HostTests.ConsoleReply(_runs.First, "vg debug Anna"));
        }

        [Fact]
        public void VgRestoreBringsBackTheRegisterOfTheBackup()
        {
            // The backup must exist under save/worlds_local in the shared run folder, under the
            // exact name the reply gave.
            Assert.True(File.Exists(Path.Combine(_runs.Dir, "save", "worlds_local", _runs.Backup)));
            Assert.Contains(HostTests.ConsoleReply(_runs.Second, "vg restore " + _runs.Backup), l => l.StartsWith("Restored " + _runs.Backup + " ", StringComparison.Ordinal));
            Assert.True(Generation(HostTests.ConsoleReply(_runs.Second, "vg debug Ana"), 6));
        }

        [Fact]
        public void VgPanelAppliesTheGenerationPicked()
        {
            // This reads the vg debug Ana typed after click Apply, not the earlier one that
            // follows the restore.
            Assert.True(Generation(ReplyAfter(_runs.Second, "click Apply", "vg debug Ana"), 4));
        }

        [Fact]
        public void VgTestasRefusesAdminCommandsUntilTheAdminIsBack()
        {
            // The debug typed right after vg testas player must be refused. The next two asserts
            // read the status reply and the return to admin.
            Assert.Contains("Not while testing as a player.", ReplyAfter(_runs.Second, "vg testas player", "vg debug Ana"));
            Assert.Contains("You are testing as a plain player.", HostTests.ConsoleReply(_runs.Second, "vg testas"));
            Assert.Contains("You are the admin again.", HostTests.ConsoleReply(_runs.Second, "vg testas admin"));
        }

        [Fact]
        public void VgTestkitPutsEachKindInTheInventoryOrAtTheFeet()
        {
            // The kind count comes from the console reply, while the added and dropped counts come
            // from a log line anywhere in the output. For example, 12 kinds pass only if 9 added
            // plus 3 dropped, or any other pair, sums to 12.
            Match sent = Regex.Match(string.Join("\n", HostTests.ConsoleReply(_runs.Second, "vg testkit hunter")), @"Sent the hunter kit: (\d+) kinds");
            Match given = _runs.Second.Select(l => Regex.Match(l, @"vg testkit: (\d+) stacks added to the inventory, (\d+) dropped")).First(m => m.Success);
            Assert.Equal(int.Parse(sent.Groups[1].Value), int.Parse(given.Groups[1].Value) + int.Parse(given.Groups[2].Value));
        }

        [Fact]
        public void VgPhotoTakesTheLayoutsSheet()
        {
            // In the first script, wait 60 separates taking the layout photo from asking its
            // status.
            Assert.Contains("Photos: 1 of 1 done.", HostTests.ConsoleReply(_runs.First, "vg photo status"));
            Assert.True(File.Exists(Path.Combine(_runs.Dir, "BepInEx", "config", "Zenmenia", "photos", "layout-vs-camp.png")));
        }
    }
}
