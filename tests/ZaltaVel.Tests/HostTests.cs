/*
 * Holds the shared host runner and the output helpers the other host tests use, plus a few smoke
 * tests of the host itself. Each test gets a random temp folder and starts the host with "dotnet
 * Host.dll --dir" and its options. The whole script is written to standard input, and the test
 * waits for exit code 0. The output comes back as lines, and each typed line is echoed as "> "
 * plus its text. After and ConsoleReply cut the output at those echoes. Config writes a plug-in
 * settings file into the folder before the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The host runs as its own process, as the README starts it: in this one, the tests have the game's and
    // the mods' assemblies loaded already, and the plug-in finds types by name among every loaded assembly.
    public class HostTests
    {
        [Fact]
        public void ThePluginStartsInAHostedWorld()
        {
            string dir = TempDir();
            try
            {
                List<string> output = RunHost(dir, "vg status", "--players", "Ana,Bo");

                Assert.Contains(output, l => l.Contains("Installed ") && l.Contains(" patch classes ("));
                Assert.Contains(output, l => l.Contains("All Vampirizm/ClanWars members found."));
                // The plug-in's settings file exists after the run, in the BepInEx config folder
                // under dir.
                Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "config", "kim.pridalio.zaltavel.cfg")));
                Assert.Contains(ConsoleReply(output, "vg status"), l => l.EndsWith(" is running on this client.", StringComparison.Ordinal));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void WithoutClanWarsThePluginStaysOffAndVgNamesIt()
        {
            string dir = TempDir();
            try
            {
                // "--without" runs the host without the ClanWars plug-in, so no patch classes may
                // be installed.
                List<string> output = RunHost(dir, "vg", "--without", "com.clanwars.valheim");

                Assert.DoesNotContain(output, l => l.Contains(" patch classes ("));
                Assert.Contains(ConsoleReply(output, "vg"), l => l.Contains("ClanWars") && l.Contains("missing"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void TheSagaKeyShowsTheSagaWithTheGenerationSet()
        {
            string dir = TempDir();
            try
            {
                // Embraced at 8 and then set to 6, the saga window must show generation 6.
                List<string> screen = ConsoleReply(RunHost(dir, "vg embrace Ana 8 iradites\nvg set Ana 6\nkey F9\nscreen", "--players", "Ana,Bo"), "screen");

                Assert.Contains("window VG_SagaWindow76:", screen);
                Assert.Contains(screen, l => l.Trim() == "Vampire, generation 6");
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void TheBloodSenseKeySpendsBlood()
        {
            string dir = TempDir();
            try
            {
                List<string> output = RunHost(dir, "vg embrace Ana 8 iradites\nscreen\nkey N\nscreen", "--players", "Ana,Bo");
                // Split on single spaces, "  Blood 40 ..." gives "", "", "Blood", "40", so index 3
                // is the number.
                Func<List<string>, int> blood = screen => int.Parse(screen.First(l => l.StartsWith("  Blood ", StringComparison.Ordinal)).Split(' ')[3]);

                // Compares the first screen with the first screen typed after "key N". Sensing
                // must cost at least 2 blood.
                Assert.True(blood(ConsoleReply(output, "screen")) - blood(ConsoleReply(output.SkipWhile(l => l != "> key N").ToList(), "screen")) >= 2);
            }
            finally { Directory.Delete(dir, true); }
        }

        internal static string TempDir()
        {
            // Only builds a unique path; nothing is created here.
            return Path.Combine(Path.GetTempPath(), "vg-host-" + Path.GetRandomFileName());
        }

        internal static List<string> RunHost(string dir, string input, params string[] options)
        {
            // Redirecting the streams requires UseShellExecute to be false.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string arg in new[] { "--dir", dir }.Concat(options)) start.ArgumentList.Add(arg);
            using (Process host = Process.Start(start))
            {
                host.StandardInput.WriteLine(input);
                // Closing standard input signals the end of the script, so the host can finish and
                // exit.
                host.StandardInput.Close();
                // Output is read to the end before waiting for exit, so the host never blocks on a
                // full output pipe.
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Equal(0, host.ExitCode);
                // Lines are split on '\n' and a trailing '\r' is trimmed, so line endings of
                // either kind compare equal.
                return output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            }
        }

        /// <summary>Writes a plug-in's settings file (DIR/BepInEx/config/FILE) before a run; gives the folder.</summary>
        internal static string Config(string dir, string file, string text)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", file), text);
            return dir;
        }

        /// <summary>Every line after the n-th time the line was typed, up to the next typed line (log lines and messages too).</summary>
        internal static List<string> After(List<string> output, string typed, int n = 1)
        {
            // Takes the index of the n-th echo of the typed line. ElementAt throws when the line
            // was typed fewer than n times.
            int at = Enumerable.Range(0, output.Count).Where(i => output[i] == "> " + typed).ElementAt(n - 1);
            return output.Skip(at + 1).TakeWhile(l => !l.StartsWith("> ", StringComparison.Ordinal)).ToList();
        }

        /// <summary>The console's lines after the typed line (log lines, chat and messages start with '[').</summary>
        internal static List<string> ConsoleReply(List<string> output, string typed)
        {
            // Takes the first echo only. Empty lines and lines starting with '[' are dropped, and
            // an echo that never appears gives an empty list.
            return output.SkipWhile(l => l != "> " + typed).Skip(1).TakeWhile(l => !l.StartsWith("> ", StringComparison.Ordinal))
                .Where(l => l.Length > 0 && !l.StartsWith("[", StringComparison.Ordinal)).ToList();
        }
    }
}
