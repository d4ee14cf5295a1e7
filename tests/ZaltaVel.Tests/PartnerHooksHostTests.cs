using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The partner mods' stand-ins through the start: with them all loaded, the patch audit installs every class,
    // and the hook summaries count every hook in.
    public class PartnerHooksHostTests
    {
        [Fact]
        public void WithEveryPartnerModLoadedTheAuditSkipsNoClass()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "", "--players", "Ana,Bo");
                Assert.DoesNotContain(output, l => l.StartsWith("  - skipped ", StringComparison.Ordinal));
                Assert.Contains(output, l => l.Contains("Installed 401/401 patch classes"));
                Assert.Contains(output, l => l.EndsWith("Valheim Legends hooks: 16/16 installed.", StringComparison.Ordinal));
                Assert.Contains(output, l => l.EndsWith("Companions of Northarun 1.0.0: 5/5 hooks installed.", StringComparison.Ordinal));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
