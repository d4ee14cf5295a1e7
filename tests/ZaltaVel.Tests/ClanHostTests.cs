using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The clan panel's commands typed as `clan <verb> [args]` reach ClanWars' server, where the plug-in's vetoes run.
    public class ClanHostTests
    {
        [Fact]
        public void AVampireIsRefusedAClanAHumanFoundsOne()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, "devcommands\nclan create HU Humans\nvg embrace Ana 10 enochians\nclan create VV Night", "--players", "Ana,Bo");

                Assert.Contains("[message] Clan [HU] founded.", After(output, "clan create HU Humans"));
                List<string> refused = After(output, "clan create VV Night");
                Assert.Contains("[message] Vampires cannot found a clan; they belong to their blood.", refused);
                Assert.DoesNotContain(refused, l => l.Contains("[VV]"));
            }
            finally { Directory.Delete(dir, true); }
        }

        private static List<string> After(List<string> output, string typed)
        {
            return output.SkipWhile(l => l != "> " + typed).Skip(1).TakeWhile(l => !l.StartsWith("> ")).ToList();
        }
    }
}
