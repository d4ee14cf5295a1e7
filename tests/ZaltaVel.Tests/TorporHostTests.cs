/*
 * One host session, shared through a class fixture, puts each vampire state on the first player
 * with an admin command and lets waits of game time take it off again. Every fact reads its own
 * slice of the output. The order matters: resist is read before expose so the holy resistance is
 * known, and the torpor timer must have fired before vg wake runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZaltaVel.Tests
{
    // Torpor and hunting through the start, on the host's own vampire (the peers have no client to turn them):
    // each state is put on by its command and taken off by game time passing.
    public class TorporHostTests : IClassFixture<TorporHostTests.Run>
    {
        public sealed class Run : IDisposable
        {
            private readonly string _dir = HostTests.TempDir();
            public readonly List<string> Output;

            public Run()
            {
                // The waits are split around each timeout: 15 then 10 around the 20 s frenzy, 4
                // then 3 around the 6 s torpor, and 290 then 20 around the 300 s stake.
                Output = HostTests.RunHost(_dir, "vg embrace Ana 5 enochians\nvg frenzy Ana\nwait 15\nwait 10\nvg resist\nvg expose Ana holy 45\nscreen\n"
                    + "vg torpor Ana 0.1\nwait 4\nwait 3\nvg wake Ana\nvg stake Ana\nwait 290\nwait 20\nvg cure Ana\nvg status", "--players", "Ana,Bo");
            }

            public void Dispose() { Directory.Delete(_dir, true); }
        }

        private readonly List<string> _output;

        public TorporHostTests(Run run) { _output = run.Output; }

        /// <summary>Every line printed after the typed line, log lines and messages too.</summary>
        private List<string> After(string typed)
        {
            // Skips to the first echo of the typed line, drops the echo itself and stops at the
            // next echoed command. Later runs of a repeated command are never reached.
            return _output.SkipWhile(l => l != "> " + typed).Skip(1).TakeWhile(l => !l.StartsWith("> ", StringComparison.Ordinal)).ToList();
        }

        [Fact]
        public void VgFrenzyLastsItsSecondsAndPasses()
        {
            Assert.Contains("Ana is in frenzy for 20 seconds.", HostTests.ConsoleReply(_output, "vg frenzy Ana"));
            Assert.DoesNotContain(After("wait 15"), l => l.EndsWith("Frenzy: Ana ended (timeout).", StringComparison.Ordinal));
            Assert.Contains(After("wait 10"), l => l.EndsWith("Frenzy: Ana ended (timeout).", StringComparison.Ordinal));
        }

        [Fact]
        public void VgResistGivesTheResistancesOfTheGeneration()
        {
            Assert.Contains(HostTests.ConsoleReply(_output, "vg resist"), l => l.StartsWith("Holy: 16 (generation 16, brews 0,", StringComparison.Ordinal));
        }

        [Fact]
        public void VgExposeHolyRunsForTheSecondsLessTheHolyResistance()
        {
            string holy = HostTests.ConsoleReply(_output, "vg resist").First(l => l.StartsWith("Holy: ", StringComparison.Ordinal));
            // The last word of the Holy line, without its percent sign, is the share by which holy
            // exposure is cut.
            int reduces = int.Parse(holy.Substring(holy.LastIndexOf(' ') + 1).TrimEnd('%'), CultureInfo.InvariantCulture);
            int shown = int.Parse(HostTests.ConsoleReply(_output, "screen").Select(l => Regex.Match(l, @"^  Holy (\d+)$")).Single(m => m.Success).Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.Contains("Ana is exposed to holy for 45 seconds.", HostTests.ConsoleReply(_output, "vg expose Ana holy 45"));
            // With a 20% cut, 45 * 80 / 100 = 36, so the screen has to show 34 to 36. The two
            // seconds of slack allow the countdown to drop before screen runs.
            Assert.InRange(shown, (int)Math.Ceiling(45f * (100 - reduces) / 100f) - 2, (int)Math.Ceiling(45f * (100 - reduces) / 100f));
        }

        [Fact]
        public void VgTorporLastsItsMinutesAndTheTimerWakesWithAFifthOfTheBlood()
        {
            // 0.1 minutes is 6 s. The 4 s wait is too soon, and the further 3 s (7 s in all)
            // passes the timer.
            Assert.Contains(After("vg torpor Ana 0.1"), l => l.EndsWith("Torpor: Ana (gen 6) for 6 s (admin).", StringComparison.Ordinal));
            Assert.DoesNotContain(After("wait 4"), l => l.EndsWith("Torpor: Ana woke (timer).", StringComparison.Ordinal));
            Assert.Contains(After("wait 3"), l => l.EndsWith("Torpor: Ana woke (timer).", StringComparison.Ordinal));
            Assert.Contains("[message] You wake from torpor with 20% blood.", After("wait 3"));
        }

        [Fact]
        public void VgWakeFindsNoTorporOnceTheTimerHasWoken()
        {
            // The start's only vampire is the admin, whose console takes nothing but help while in torpor.
            Assert.Contains("Ana is not in torpor.", HostTests.ConsoleReply(_output, "vg wake Ana"));
        }

        [Fact]
        public void VgStakeHoldsForTheWakeTimeOfTheGeneration()
        {
            Assert.Contains("Ana is staked; they wake in 300 s.", HostTests.ConsoleReply(_output, "vg stake Ana"));
            Assert.DoesNotContain("[message] The stake is gone.", After("wait 290"));
            // The stake lasts 300 s: after 290 s it is still on, and the further 20 s (310 s in
            // all) takes it off.
            Assert.Contains("[message] The stake is gone.", After("wait 20"));
        }

        [Fact]
        public void VgCureMakesTheVampireMortal()
        {
            Assert.Contains("Ana is cured and no longer a vampire.", HostTests.ConsoleReply(_output, "vg cure Ana"));
            // Once cured, the player has no generation, clan or seat, as the status reply shows.
            Assert.Contains("Ana: generation none (mortal), clan -, seat -", HostTests.ConsoleReply(_output, "vg status"));
        }
    }
}
