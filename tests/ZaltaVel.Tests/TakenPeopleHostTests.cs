/*
 * Each fact starts its own two-player host, embraces the first player, teleports to a lair, spawns
 * a village and has the iradites take it. It then checks the guards, the trader or the hud. A
 * helper parses distances out of look replies, so positions are compared as numbers rather than as
 * text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: a village the iradites take 15 m from a vampire: its guards keep their post by day, the captive
    // trader stays where it stood and the night's tribute counts it, and a settler's own hover text shows on the hud.
    public class TakenPeopleHostTests
    {
        /// <summary>
        /// Every fact begins with this prefix; the waits put two and then three seconds of game
        /// time between the teleport, the spawn and whatever each fact appends.
        /// </summary>
        private const string TakenVillage = "vg embrace Ana 6 zillahites\nvg tp lair elder_irad\nwait 2\nvg settlement spawn village\nwait 3\n";

        private static float Distance(List<string> output, string typed, int n = 1)
        {
            string line = HostTests.After(output, typed, n).First(l => l.StartsWith("Looking at "));
            // Takes the text after the last comma-space of the first look line and parses its
            // first word with the invariant culture. A line ending ", 12.5 m)" gives 12.5 whatever
            // the machine's locale.
            return float.Parse(line.Substring(line.LastIndexOf(", ") + 2).Split(' ')[0], CultureInfo.InvariantCulture);
        }

        [Fact]
        public void TheGuardsOfATakenVillageKeepTheirPostByDay()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, TakenVillage + "vg settlement takeover iradites\nwait 30\nlook VG_SabbatVampire", "--players", "Ana,Bo");

                Assert.Contains(HostTests.After(output, "vg settlement takeover iradites"), l => l.StartsWith("[Info   :   Blóðætt] Settlement takeover: MeadowsVillage at (")
                    && l.EndsWith(") taken by Bloodreavers of iradites (admin Ana); 4 guards, totem placed."));
                // After 30 s of waiting, the guard is still within 20 units of the player.
                Assert.True(Distance(output, "look VG_SabbatVampire") < 20f);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void TheCaptiveTraderStaysAndTheNightsTributeCountsIt()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, TakenVillage + "vg settlement takeover iradites\nlook VS_Trader\nwait 70\nlook VS_Trader", "--players", "Ana,Bo");

                Assert.Contains(HostTests.After(output, "wait 70"), l => l.StartsWith("[Info   :   Blóðætt] Blood tribute: MeadowsVillage at (")
                    && l.EndsWith(") paid 3 for 1 night(s) (3 captives); 3 waiting for the iradites."));
                // The look after the 70 s wait has to give exactly the same distance as the first
                // look, so the trader has not moved at all.
                Assert.Equal(Distance(output, "look VS_Trader"), Distance(output, "look VS_Trader", 2));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ASettlersOwnHoverTextShowsOnTheHudFreeAndCaptive()
        {
            string dir = HostTests.TempDir();
            try
            {
                List<string> output = HostTests.RunHost(dir, TakenVillage + "look VS_Seer\nkey W\nwait 8\nrelease W\nlook VS_Seer\nscreen\n"
                    + "vg settlement takeover iradites\nlook VS_Settler\nkey W\nwait 5\nrelease W\nlook VS_Settler\nscreen", "--players", "Ana,Bo");

                // Health lines are dropped before the comparison so they don't shift the hover
                // lines. The second screen comes after the takeover.
                List<string> free = HostTests.ConsoleReply(output, "screen").Where(l => !l.StartsWith("  Health ")).ToList(),
                    captive = HostTests.After(output, "screen", 2).Where(l => !l.StartsWith("  Health ")).ToList();
                Assert.Equal(new[] { "window hudroot:", "  Settler", "  [E] Ask to join you", "  [LeftShift + E] Give a gift" }, free.Take(4));
                // Captivity only appends a blank line and a Captive line after the same four hover
                // lines.
                Assert.Equal(new[] { "window hudroot:", "  Settler", "  [E] Ask to join you", "  [LeftShift + E] Give a gift", "  ", "  Captive" }, captive.Take(6));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
