/*
 * One host run builds and spawns wood portals in four hometowns, then checks three windows of its
 * output. The first window holds the refusal to build in nidavellir. The second holds the refusal
 * of portal travel after walking in midgard. The last checks that walking into the alfheim portal
 * leaves the player close to the fire pit spawned beside the greenwood portal.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The wood portal and the Dvergr city: no portal built in it, none used to or from it; elsewhere a portal takes the player to its twin.
    public class PortalHostTests
    {
        [Fact]
        public void NoPortalIsBuiltInTheCityNorUsedToItWhileTwoOutsideTakeThePlayerAcross()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The config file is written before the run so the host reads it at start. It
                // defines the hunter test kit that vg testkit hunter hands out later in the
                // script.
                HostTests.Config(dir, "kim.pridalio.zaltavel.cfg", "[AdminTools]\nTestkitHunter = Hammer:1\n");
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\nwait 2\ndevcommands\nvg testkit hunter\nkey Alpha2\nvg hometown tp nidavellir\nwait 3\n"
                    + "build portal_wood\nkey Mouse0\nrelease Mouse0\nspawn portal_wood\nvg hometown tp midgard\nwait 2\nbuild portal_wood\nkey Mouse0\nrelease Mouse0\n"
                    + "key W\nwait 3\nrelease W\nvg hometown tp greenwood\nspawn fire_pit\nspawn portal_wood\nvg hometown tp alfheim\nspawn portal_wood\nkey W\nwait 1.5\nrelease W\nlook fire_pit", "--players", "Ana");

                // SkipWhile and TakeWhile cut the output to the lines from the first key Mouse0 up
                // to the spawn. The refusal must therefore come from the build attempt in
                // nidavellir, not the later one in midgard.
                Assert.Contains("[message] You cannot build a portal here.", output.SkipWhile(l => l != "> key Mouse0").TakeWhile(l => l != "> spawn portal_wood"));
                // The window runs from the first key W to the greenwood teleport, so the message
                // belongs to the walk in midgard and not to the last walk in alfheim.
                Assert.Contains("[message] No portal works here.", output.SkipWhile(l => l != "> key W").TakeWhile(l => l != "> vg hometown tp greenwood"));
                // The look reply after the alfheim walk shows that the player arrived by the
                // greenwood portal, next to its fire pit.
                Assert.Contains(HostTests.ConsoleReply(output, "look fire_pit"), l => l.StartsWith("Looking at fire_pit, 2."));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
