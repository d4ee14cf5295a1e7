using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ZaltaVel.Tests
{
    public class HostTests
    {
        [Fact(Skip = "Plugin.cs not in the build yet")]
        public void ThePluginStartsInAHostedWorld()
        {
            string dir = TempDir();
            try
            {
                List<string> output = RunHost(dir, "vg status", "--players", "Ana,Bo");

                Assert.True(PluginRunning());
                Assert.Contains(output, l => l.Contains(" patch classes (") && l.Contains("Installed "));
                Assert.Contains(output, l => l.Contains("All Vampirizm/ClanWars members found."));
                Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "config", "kim.pridalio.zaltavel.cfg")));
                Assert.NotEmpty(ConsoleReply(output, "vg status"));
                Assert.DoesNotContain("Unknown command vg", output);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact(Skip = "Plugin.cs not in the build yet")]
        public void WithoutClanWarsThePluginStaysOffAndVgNamesIt()
        {
            string dir = TempDir();
            try
            {
                List<string> output = RunHost(dir, "vg", "--without", "com.clanwars.valheim");

                Assert.False(PluginRunning());
                Assert.DoesNotContain(output, l => l.Contains(" patch classes ("));
                Assert.Contains(ConsoleReply(output, "vg"), l => l.Contains("ClanWars"));
            }
            finally { Directory.Delete(dir, true); }
        }

        private static string TempDir()
        {
            return Path.Combine(Path.GetTempPath(), "vg-host-" + Path.GetRandomFileName());
        }

        private static List<string> RunHost(string dir, string input, params string[] options)
        {
            var output = new StringWriter();
            int code = Host.Program.Run(new[] { "--dir", dir }.Concat(options).ToArray(), new StringReader(input + "\n"), output);
            Assert.Equal(0, code);
            return output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        }

        /// <summary>The console's lines after the typed line (log lines, chat and messages start with '[').</summary>
        private static List<string> ConsoleReply(List<string> output, string typed)
        {
            return output.SkipWhile(l => l != "> " + typed).Skip(1).TakeWhile(l => !l.StartsWith("> ", StringComparison.Ordinal))
                .Where(l => l.Length > 0 && !l.StartsWith("[", StringComparison.Ordinal)).ToList();
        }

        /// <summary>Plugin.Running as the host's run left it (the host loads the plug-in into a context of its own).</summary>
        private static bool PluginRunning()
        {
            Assembly plugin = Host.Program.LastGame.Assemblies.First(a => a.GetName().Name == "ZaltaVel");
            Type type = plugin.GetType("ZaltaVel.Plugin", true);
            return (bool)type.GetProperty("Running", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }
    }
}
