using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The partner mods' stand-ins through the start: with them all loaded, the patch audit installs every class
    // but the two that thin out the graphics (the start draws nothing), and the hook summaries count every hook in.
    public class PartnerHooksHostTests
    {
        [Fact]
        public void WithEveryPartnerModLoadedTheAuditSkipsOnlyTheGraphicsClasses()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "", "--players", "Ana,Bo");
                List<string> skipped = output.Where(l => l.StartsWith("  - skipped ", StringComparison.Ordinal))
                    .Select(l => l.Substring(12, l.IndexOf(':') - 12)).ToList();

                Assert.Equal(new[] { "SmallPiecePatch92", "SmokeAmountPatch92" }, skipped);
                Assert.Contains(output, l => l.EndsWith("Valheim Legends hooks: 16/16 installed.", StringComparison.Ordinal));
                Assert.Contains(output, l => l.EndsWith("Companions of Northarun 1.0.0: 5/5 hooks installed.", StringComparison.Ordinal));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
