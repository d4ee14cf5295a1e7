using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start, once the beginning is chosen (the choice window keeps harm off): an elder's second form
    // strikes the player with its [Elders] damage, and the vampire Eikthyr with the vanilla damage times [Bosses]
    // DamageMultiplier, its red lightning where it strikes.
    public class CreatureAttacksHostTests
    {
        [Fact]
        public void IradsSecondFormStrikesWithItsSettingsDamage()
        {
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[Elders]\nIradDamage = 3\n");
            try
            {
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\ndevcommands\nspawn VG_Irad_p2\nwait 1\nscreen", "--players", "Ana");

                Assert.Contains("  Health 7", HostTests.ConsoleReply(output, "screen"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void VgEikthyrStrikesWithTheMultipliedDamageAndRedLightning()
        {
            string dir = HostTests.Config(HostTests.TempDir(), "kim.pridalio.zaltavel.cfg", "[Bosses]\nDamageMultiplier = 0.5\n");
            try
            {
                List<string> output = HostTests.RunHost(dir, "wait 2\nclick Start\ndevcommands\nspawn VG_Eikthyr\nwait 1\nscreen\nlook fx_Lightning_red", "--players", "Ana");

                Assert.Contains("  Health 7", HostTests.ConsoleReply(output, "screen"));
                Assert.Contains("Looking at fx_Lightning_red, 1.5 m away.", HostTests.ConsoleReply(output, "look fx_Lightning_red"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
