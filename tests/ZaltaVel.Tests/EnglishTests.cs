/*
 * Checks that every localization token written in the plug-in's C# sources has English text. The
 * English resource embedded beside VgLang is parsed into a dictionary. The test then climbs from
 * the test output folder to the folder that holds src/ZaltaVel.csproj and reads every .cs file
 * under src. Comments are blanked before matching, so a token that appears only in a comment is
 * not required. A token counts as missing when localizing it with that dictionary gives back the
 * token unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using ZaltaVel.Logic;

namespace ZaltaVel.Tests
{
    public class EnglishTests
    {
        private static Dictionary<string, string> LoadEnglish(List<string> problems)
        {
            // GetManifestResourceStream gives null when no resource has that name, so the NotNull
            // assert fails the test with a clear cause instead of a later null dereference.
            using (var s = typeof(VgLang).Assembly.GetManifestResourceStream(VgLang.EnglishResource))
            {
                Assert.NotNull(s);
                using (var r = new StreamReader(s, new UTF8Encoding(false)))
                    return VgLang.ToDictionary(VgLang.ParseFile(r.ReadToEnd(), problems));
            }
        }

        [Fact]
        public void EveryTokenInTheSourceHasEnglishText()
        {
            var english = LoadEnglish(new List<string>());
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "ZaltaVel.csproj"))) dir = dir.Parent;
            Assert.NotNull(dir);
            // A token is $vg_/$vs_ plus a-z, 0-9 and _; one that a '+' extends, or that runs on into
            // other name characters, is a prefix of a built token and is not looked up itself.
            var token = new Regex(@"\$(?:vg|vs)_[a-z0-9_]*[a-z0-9](?![A-Za-z0-9_{])(?!""\s*\+)");
            var missing = new SortedSet<string>();
            foreach (var file in Directory.GetFiles(Path.Combine(dir.FullName, "src"), "*.cs", SearchOption.AllDirectories))
                foreach (Match m in token.Matches(WithoutComments(File.ReadAllText(file))))
                    if (VgLang.LocalizeWith(english, null, m.Value) == m.Value) missing.Add(m.Value);
            Assert.True(missing.Count == 0, "No English text for " + missing.Count + " token(s): " + string.Join(", ", missing));
        }

        /// <summary>The source with // and /* */ comments blanked, strings and chars kept.</summary>
        private static string WithoutComments(string s)
        {
            var sb = new StringBuilder(s.Length);
            // This is a single pass. Text inside string and char literals is copied as it is, so a
            // "//" inside a string is never taken for a comment.
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '/' && i + 1 < s.Length && (s[i + 1] == '/' || s[i + 1] == '*'))
                {
                    int end = s[i + 1] == '/' ? s.IndexOf('\n', i) : s.IndexOf("*/", i + 2, StringComparison.Ordinal) + 2;
                    i = (end <= 1 ? s.Length : end) - 1;
                    sb.Append(' ');
                    continue;
                }
                sb.Append(c);
                if (c != '"' && c != '\'') continue;
                // Covers @"..." and $@"..." as well as @$"...". A verbatim string has no backslash
                // escapes and may span lines.
                bool verbatim = c == '"' && i > 0 && (s[i - 1] == '@' || (s[i - 1] == '$' && i > 1 && s[i - 2] == '@'));
                for (i++; i < s.Length; i++)
                {
                    sb.Append(s[i]);
                    // In a normal literal, the character after a backslash is copied with it, so
                    // \" or \' does not end the literal. A normal literal also stops at a newline,
                    // so an unclosed quote cannot swallow the rest of the file.
                    if (!verbatim && s[i] == '\\' && i + 1 < s.Length) sb.Append(s[++i]);
                    else if (s[i] == c || (!verbatim && s[i] == '\n')) break;
                }
            }
            return sb.ToString();
        }
    }
}
