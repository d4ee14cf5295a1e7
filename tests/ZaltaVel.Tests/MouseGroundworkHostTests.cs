/*
 * Runs the host end to end through its mouse handling. A design file placed in the blueprint
 * folder is chosen from the catalogue and placed with a left click, and a second preview is
 * cancelled with a right click. A terrain brush larger than vanilla is left alone for an admin and
 * reduced for a player, with a log line and a message.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: a catalogue design placed with the left mouse key and a second preview cancelled with the
    // right one, and Groundwork's bigger hoe brush kept for an admin and set back for a player.
    public class MouseGroundworkHostTests
    {
        [Fact]
        public void ACatalogueDesignIsPlacedByALeftClickAndASecondPreviewCancelledByARightClick()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The blueprint folder sits under the config directory, and the file lists two
                // pieces.
                string blueprints = Path.Combine(dir, "BepInEx", "config", "Zenmenia", "blueprints");
                Directory.CreateDirectory(blueprints);
                File.WriteAllText(Path.Combine(blueprints, "mossy_hut.blueprint"), "#Name:Mossy Hut\n#Pieces\nstone_floor_2x2;Misc;0;0;0;0;0;0;1\nwoodwall;Misc;0;0;2;0;0;0;1\n");
                // Opens the catalogue with the back-quote key, picks the design by its listed
                // label and presses Place; the script does this twice.
                string choose = "key BackQuote\nclick Mossy Hut (2 pieces, 2 x 3)\nclick Place\n";
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\n" + choose + "key Mouse0\nrelease Mouse0\nrelease BackQuote\n" + choose + "screen\nkey Mouse1\nscreen", "--players", "Ana,Bo");

                Assert.Contains("[message] Placed Mossy Hut: 2 pieces.", HostTests.After(output, "key Mouse0"));
                Assert.Contains(HostTests.After(output, "screen"), l => l.StartsWith("  box: Placing Mossy Hut: "));
                // After the right click the placing box is gone from the screen.
                Assert.DoesNotContain(HostTests.After(output, "screen", 2), l => l.StartsWith("  box: Placing Mossy Hut: "));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void GroundworksBiggerHoeBrushStaysForAnAdminAndIsSetBackForAPlayer()
        {
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitHunter = Hoe:1\n");
            try
            {
                // The first click is an admin's; "vg testas player" makes the second a plain
                // player's.
                List<string> output = HostTests.RunHost(dir, "vg testkit hunter\nkey Alpha1\nbuild mud_road_v2\nkey Mouse0\nrelease Mouse0\nvg testas player\nkey Mouse0", "--players", "Ana,Bo");

                Assert.DoesNotContain(HostTests.After(output, "key Mouse0"), l => l.Contains("P-VAMP-76"));
                // A level, raise, smooth and paint of 4 are each set back to 2 for the non-admin.
                Assert.Contains("[Info   :   Blóðætt] P-VAMP-76: a bigger brush (mud_road_v2: level 4, raise 4, smooth 4, paint 4) was set back to the vanilla size (level 2, raise 2, smooth 2, paint 2) for a non-admin.", HostTests.After(output, "key Mouse0", 2));
                Assert.Contains("[message] Only an admin can use the big brush.", HostTests.After(output, "key Mouse0", 2));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
