using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: Midgard gets its Vikings Village stone on the first visit, from the shipped stone layout.
    public class SettlementStoneHostTests
    {
        [Fact]
        public void MidgardsStoneIsBuiltOnTheFirstVisit()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\nwait 25\nvg settlement list\nscreen", "--players", "Ana,Bo");

                Assert.Contains(HostTests.ConsoleReply(output, "vg settlement list"), l => l.EndsWith(" m away: peopled stone built: Midgard"));
                Assert.Contains(HostTests.ConsoleReply(output, "screen"), l => l.StartsWith("pin: Midgard "));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
