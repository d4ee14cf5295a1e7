/*
 * Each run writes a config into the run folder, then starts the host for Ana alone with
 * devcommands prepended to the script. Checks read both console replies and log lines. The third
 * test reuses one folder for three runs and deletes it between them, so each run starts without
 * the previous run's files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // Through the start: ores in the bag on a mist escape, sleeping in a coffin under a roof, and the jobs of the
    // vanilla prefabs the plug-in names.
    public class BedsHostTests
    {
        /// <summary>
        /// cfg may be empty, as several tests pass it, in which case the plug-in runs on its
        /// defaults.
        /// </summary>
        private static List<string> Run(string dir, string cfg, string lines)
        {
            HostTests.Config(dir, "kim.pridalio.zaltavel.cfg", cfg);
            return HostTests.RunHost(dir, "devcommands\n" + lines, "--players", "Ana");
        }

        [Fact]
        public void AMistEscapeWithOreInTheBagLeavesAGraveItsOwnerEmpties()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The vampire kit is set to Iron:5 and Wood:3. Only one of those two stacks is
                // expected as portal-blocked, so the grave line must say 1.
                List<string> output = Run(dir, "[AdminTools]\nTestkitVampire = Iron:5,Wood:3\n[Mist]\nEscapeHealthFraction = 1\n",
                    "vg embrace Ana 6 zillahites\nvg testkit vampire\nkey Y\nrelease Y\nwait 6\nlook Player_tombstone\nkey E\nrelease E\nlook Player_tombstone");

                Assert.Contains(output, l => l.Contains("Mist grave: 1 portal-blocked item stack(s) left at"));
                // Echoed prompts start with "> " and are dropped, so only the two look replies
                // remain. The first finds the tombstone; the second, after E, finds nothing, which
                // means emptying the grave removed it.
                List<string> looks = output.Where(l => l.Contains("Player_tombstone") && !l.StartsWith("> ", StringComparison.Ordinal)).ToList();
                Assert.Equal(2, looks.Count);
                Assert.StartsWith("Looking at Player_tombstone", looks[0]);
                Assert.StartsWith("Nothing named \"Player_tombstone\"", looks[1]);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void AVampireSleepingInACoffinUnderARoofWakesRestedWithTheCoffinsMinutes()
        {
            string dir = HostTests.TempDir();
            try
            {
                // The first E on the coffin comes before the roof is spawned and must give
                // $msg_bedneedroof. The E after the roof must set the spawn point.
                List<string> output = Run(dir, "",
                    "vg embrace Ana 6 zillahites\nspawn VampirizmVampireCoffin\nlook VampirizmVampireCoffin\nkey E\nrelease E\nspawn wood_roof_45\n"
                    + "key E\nrelease E\nwait 11\nkey E\nrelease E\nwait 15\nscreen");

                Assert.Contains(output, l => l.Contains("$msg_bedneedroof"));
                Assert.Contains(output, l => l.Contains("$msg_spawnpointset"));
                // Single demands exactly one Rested line in the screen reply. For "$se_rested_name
                // 612s", the split gives "612s", and trimming the s gives 612, which passes the
                // check against 480.
                string rested = HostTests.ConsoleReply(output, "screen").Single(l => l.Trim().StartsWith("$se_rested_name ", StringComparison.Ordinal));
                // Eight minutes of Rested, and the stone coffin's ten more.
                Assert.True(int.Parse(rested.Trim().Split(' ')[1].TrimEnd('s')) > 480, rested);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void TheVanillaPrefabsTheJobsNameAreSpawnedAndUsed()
        {
            string dir = HostTests.TempDir();
            try
            {
                // This config gives the vampire kit the tools and materials for the jobs checked
                // below. Each assert is tied to one step: the egg, the Vegvisir pin, and the bone
                // pile's Skeleton after wait 65.
                List<string> vampire = Run(dir, "[AdminTools]\nTestkitVampire = PickaxeIron:1,Hammer:1,Eitr:10,BlackMarble:20,YggdrasilWood:20,Carapace:10,GiantBloodSack:10,RoundLog:10,Stone:15,Resin:10,DeerMeat:5\n",
                    "vg embrace Ana 6 zillahites\nvg testkit vampire\nspawn DragonEgg\nkey Alpha1\nrelease Alpha1\nlook DragonEgg\nkey E\nrelease E\n"
                    + "spawn Vegvisir\nlook Vegvisir\nkey E\nrelease E\nwait 1\nscreen\nkey Alpha2\nrelease Alpha2\nbuild VG_BloodForgeOfPotential\nkey Mouse0\nrelease Mouse0\n"
                    + "build VG_Spawner_BonePile\nkey Mouse0\nrelease Mouse0\nwait 65\nlook Skeleton");
                Assert.Contains(vampire, l => l.Contains("Egg break approved for Ana"));
                Assert.Contains(HostTests.ConsoleReply(vampire, "screen"), l => l.StartsWith("pin: Lair of ", StringComparison.Ordinal) && l.Contains("(Boss)"));
                Assert.Contains(HostTests.ConsoleReply(vampire, "look Skeleton"), l => l.StartsWith("Looking at Skeleton", StringComparison.Ordinal));

                // Deleting the folder clears the first run's save and config. The next Run passes
                // an empty cfg, so the kit uses its defaults.
                Directory.Delete(dir, true);
                List<string> trader = Run(dir, "", "vg embrace Ana 6 zillahites\nvg testkit vampire\nspawn Hildir\nlook Hildir\nkey E\nrelease E\nscreen\nkey Escape\nrelease Escape\n"
                    + "spawn BossStone_Eikthyr\nlook BossStone_Eikthyr\nkey E");
                // The default vampire kit must not include a DvergrKey.
                Assert.DoesNotContain(HostTests.ConsoleReply(trader, "vg testkit vampire"), l => l.Contains("DvergrKey"));
                // Lines from "window Store:" onward describe the open store. The next line names
                // the trader, and the key must be listed at 1500.
                List<string> store = HostTests.ConsoleReply(trader, "screen").SkipWhile(l => l != "window Store:").ToList();
                Assert.Equal("Hildir", store[1].Trim());
                Assert.Contains(store, l => l.Contains("$item_dvergrkey x1: 1500"));
                Assert.Contains(trader, l => l.Contains("The stone turns you away."));

                Directory.Delete(dir, true);
                // This run has no embrace, so Ana stays mortal. Haldor must sell silver arrows and
                // the offer altar must stay silent.
                List<string> mortal = Run(dir, "", "spawn Haldor\nlook Haldor\nkey E\nrelease E\nscreen\nkey Escape\nrelease Escape\nspawn offeraltar_eikthyr\nlook offeraltar_eikthyr\nkey E");
                Assert.Contains(HostTests.ConsoleReply(mortal, "screen"), l => l.Contains("$item_arrowsilver x20: 40"));
                Assert.Contains(mortal, l => l.Contains("This altar is silent."));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
