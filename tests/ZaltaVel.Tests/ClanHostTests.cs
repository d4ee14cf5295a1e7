/*
 * Runs the host with a two-player world and a script of typed lines, and checks the messages that
 * follow two clicks. HostTests supplies the temporary folder, the run and the slicing of the
 * output.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The clan panel's buttons, pressed through the start, reach ClanWars' server, where the plug-in's vetoes run.
    public class ClanHostTests
    {
        [Fact]
        public void AHumanClanIsRefusedAVampireAllyAndLeaves()
        {
            string dir = HostTests.TempDir();
            try
            {
                // Each line of the script is one typed step. HostTests.After takes only the lines
                // between that step and the next typed one, so each assertion is tied to the click
                // that caused it.
                List<string> output = HostTests.RunHost(dir, "devcommands\nclan create HU Humans\nkey K\nrelease K\nclick Diplomacy\nclick Ally\nclick Panel\nclick Leave", "--players", "Ana,Bo");

                Assert.Contains("[message] Vampire clans make no alliances.", HostTests.After(output, "click Ally"));
                Assert.Contains("[message] You left [HU].", HostTests.After(output, "click Leave"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
