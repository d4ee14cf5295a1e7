using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // Creatures that think and fight, and a player who walks, through the start: a mortal walks to a deer and kills
    // it, then raiders come at night and the mortal they kill is offered the embrace; by day hunters come to a
    // vampire's coffin, down the vampire and stake it. Raiders and hunters come 10 m from the base. Vikings Village is left out:
    // with it Midgard's stone stands, and no raid begins inside a village.
    public class FightHostTests : IClassFixture<FightHostTests.Runs>
    {
        public sealed class Runs : IDisposable
        {
            private readonly string _mortal = HostTests.TempDir(), _vampire = HostTests.TempDir();
            internal readonly List<string> Mortal, Vampire;

            public Runs()
            {
                Config(_mortal, "TestkitHunter = KnifeCopper:1", "");
                Mortal = HostTests.RunHost(_mortal, "wait 2\nclick Start\nwait 2\ndevcommands\nvg testkit hunter\nkey Alpha2\nspawn Deer\nlook Deer\nkey W\nrelease W\n"
                    + "look Deer\nkey Mouse0\nrelease Mouse0\nkey Mouse0\nrelease Mouse0\nlook Deer\nwait 55\nvg raid start enochians\nwait 20\nscreen", "--players", "Ana,Bo", "--without", "adrian.valheim.vikingsvillage");
                Config(_vampire, "TestkitVampire = Hammer:1", "HunterChance = 1\nCheckIntervalMinutes = 0.5\n");
                Vampire = HostTests.RunHost(_vampire, "wait 2\nclick Start\nvg embrace Ana 6 zillahites\nvg testkit vampire\nkey Alpha1\nbuild VampirizmVampireCoffin\n"
                    + "key Mouse0\nrelease Mouse0\nkey Alpha1\nwait 45", "--players", "Ana,Bo", "--without", "adrian.valheim.vikingsvillage");
            }

            private static void Config(string dir, string kit, string raids)
            {
                HostTests.Config(dir, "kim.pridalio.zaltavel.cfg", "[AdminTools]\n" + kit + "\n[Raids]\nSpawnRadius = 10\n" + raids);
            }

            public void Dispose()
            {
                Directory.Delete(_mortal, true);
                Directory.Delete(_vampire, true);
            }
        }

        private readonly Runs _runs;

        public FightHostTests(Runs runs) { _runs = runs; }

        [Fact]
        public void KeyWWalksTheMortalToTheDeerAndTwoSwingsKillIt()
        {
            List<string> looks = _runs.Mortal.Where(l => l.StartsWith("Looking at Deer", StringComparison.Ordinal) || l.StartsWith("Nothing named \"Deer\"", StringComparison.Ordinal)).ToList();
            Assert.Equal(3, looks.Count);
            Assert.Equal("Looking at Deer, 1.5 m away.", looks[0]);
            Assert.Equal("Looking at Deer, 1.0 m away.", looks[1]);
            Assert.StartsWith("Nothing named \"Deer\" in the world", looks[2]);
        }

        [Fact]
        public void RaidersKillTheMortalWhoIsOfferedTheEmbrace()
        {
            Assert.Contains(_runs.Mortal, l => l.Contains("NPC Embrace offered to Ana: NPC generation 11, bloodline enochians"));
            List<string> screen = HostTests.ConsoleReply(_runs.Mortal, "screen");
            Assert.Contains("  button: Accept the blood", screen);
            Assert.Contains("  button: Refuse and die", screen);
        }

        [Fact]
        public void HuntersDownTheVampireAtItsCoffinAndStakeIt()
        {
            Assert.Contains(_runs.Vampire, l => l.Contains("Hunter raid ") && l.Contains(" hunters spawned around "));
            Assert.Contains(_runs.Vampire, l => l.Contains("Downed: Ana down (Undefined by Vampire hunter)"));
            Assert.Contains(_runs.Vampire, l => l.Contains("Ana was staked by a hunter for 300 s."));
            Assert.Contains("[message] You are staked!", _runs.Vampire);
        }
    }
}
