/*
 * Checks the install rules against loaded plugins built from the catalogue of required mods. Also
 * checks how the language file parser handles order, escapes, duplicate keys and format errors.
 * Each rules test starts with every required mod at its tested version and changes one entry, so
 * any problem reported comes from that change alone.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Install59;

namespace ZaltaVel.Tests
{
    public class InstallRulesTests
    {
        private static List<LoadedPlugin59> AllRequired()
        {
            // Builds the baseline: each required mod loaded at its own tested version.
            return InstallMods59.OfKind("required").Select(m => new LoadedPlugin59(m.Guid, m.TestedVersion)).ToList();
        }

        [Fact]
        public void RequiredModAbsentIsReportedMissing()
        {
            var loaded = AllRequired().Where(p => p.Guid != "com.clanwars.valheim").ToList();
            var problems = InstallRules59.Check(loaded);
            var only = Assert.Single(problems);
            Assert.Equal("com.clanwars.valheim", only.Mod.Guid);
            Assert.True(only.Missing);
            Assert.Contains("is missing", InstallRules59.ProblemText(only));
        }

        [Fact]
        public void RequiredModOlderThanItsMinimumIsReportedWithItsVersion()
        {
            var loaded = AllRequired();
            // One version set below its minimum must give exactly one problem, and that problem
            // keeps the version string that was found.
            loaded.Single(p => p.Guid == "com.jotunn.jotunn").Version = "2.30.1";
            var only = Assert.Single(InstallRules59.Check(loaded));
            Assert.Equal("com.jotunn.jotunn", only.Mod.Guid);
            Assert.Equal("2.30.1", only.Found);
        }

        [Fact]
        public void RequiredModsPresentAndNewEnoughPass()
        {
            var loaded = AllRequired();
            // The version is set directly, so the test does not depend on the catalogue's tested
            // version meeting the minimum.
            loaded.Single(p => p.Guid == "com.jotunn.jotunn").Version = "2.31";
            Assert.Empty(InstallRules59.Check(loaded));
        }
    }

    public class LanguageFileTests
    {
        [Fact]
        public void GoodFileParsesInOrderWithNoProblems()
        {
            var problems = new List<string>();
            // The C# string holds a JSON escape for a newline, which the parser must turn into a
            // real newline in the value.
            var entries = VgLang.ParseFile("{ \"vg_a\": \"One {0}\", \"vg_b\": \"Two\\n\" }", problems);
            Assert.Empty(problems);
            Assert.Equal(new[] { "vg_a", "vg_b" }, entries.Select(e => e.Key));
            Assert.Equal("Two\n", entries[1].Value);
        }

        [Fact]
        public void DuplicateKeyIsReportedAndTheFirstWins()
        {
            var problems = new List<string>();
            var entries = VgLang.ParseFile("{\"vg_a\":\"first\",\"vg_a\":\"second\"}", problems);
            Assert.Contains(problems, p => p.Contains("duplicate key 'vg_a'"));
            // ToDictionary keeps the first value of a repeated key, in line with the duplicate the
            // parser reports.
            Assert.Equal("first", VgLang.ToDictionary(entries)["vg_a"]);
        }

        [Fact]
        public void TrailingCommaIsAFormatErrorKeepingWhatWasRead()
        {
            var problems = new List<string>();
            // A trailing comma gives one problem, but the entry read before it is kept.
            var entries = VgLang.ParseFile("{\"vg_a\":\"one\",}", problems);
            Assert.Single(problems);
            Assert.Single(entries);
        }
    }
}
