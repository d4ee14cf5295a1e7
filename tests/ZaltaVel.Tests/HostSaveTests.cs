/*
 * Checks that a vampire made in one host run is still a vampire in a later run on the same folder.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // What one run of the start leaves in its folder is there for the next.
    public class HostSaveTests
    {
        [Fact]
        public void AVampireIsStillAVampireInTheNextRunOnTheSameFolder()
        {
            string dir = HostTests.TempDir();
            try
            {
                HostTests.RunHost(dir, "devcommands\nvg embrace Ana 6 zillahites", "--players", "Ana,Bo");
                // A separate process on the same dir, so any vampire state seen here comes from
                // what the first run left in the folder.
                List<string> output = HostTests.RunHost(dir, "devcommands\nvg debug Ana\nvg torpor Ana 0.1", "--players", "Ana,Bo");

                Assert.Contains(HostTests.ConsoleReply(output, "vg debug Ana"), l => l.Contains("generation 7") && l.Contains("Vampirizm vampire yes"));
                Assert.Contains("Ana falls into torpor for 0.1 minutes.", HostTests.ConsoleReply(output, "vg torpor Ana 0.1"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
