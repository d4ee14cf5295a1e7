using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The partner mods' stand-ins through the start: with them all loaded, the patch audit skips none of
    // their classes and their hook summaries count every hook in.
    public class PartnerHooksHostTests
    {
        [Fact]
        public void WithThePartnerModsLoadedTheAuditSkipsNoneOfTheirClasses()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "", "--players", "Ana,Bo");
                List<string> skipped = output.Where(l => l.StartsWith("  - skipped ", StringComparison.Ordinal))
                    .Select(l => l.Substring(12, l.IndexOf(':') - 12)).ToList();

                Assert.Empty(skipped.Intersect(new[]
                {
                    "FotGOfferPatch", "FotGPledgePatch", "FotGServerPledgePatch", "ReviveInteractPatch", "ReviveDonePatch",
                    "PlanBuildTerrainPatch52", "PlanBuildDeleteObjectsPatch52", "PlanBuildDeletePlansPatch52",
                    "SlsRaidCheckPatch", "SlsForcedRaidPatch", "SlsRelayedCommandScopePatch",
                }));
                Assert.Contains(output, l => l.EndsWith("Valheim Legends hooks: 16/16 installed.", StringComparison.Ordinal));
                Assert.Contains(output, l => l.Contains("Companions of Northarun 1.0.0: 5/5 hooks installed"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
