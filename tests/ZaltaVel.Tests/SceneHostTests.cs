/*
 * Runs one scripted host session that all three facts share through a class fixture. The fixture
 * writes a config, equips the player, strikes a boss fourteen times, takes over a settlement,
 * starts a raid and keeps the whole printed output. Each fact slices that output by the echoed
 * command lines, so the assertions depend on the order of the script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZaltaVel.Tests
{
    // The game's scene through the start, in one run: a boss beaten down falls into torpor and is drained; what the
    // server makes for a takeover appears (guards, totem, tribute chest); a raid plays its music.
    public class SceneHostTests : IClassFixture<SceneHostTests.Run>
    {
        public sealed class Run : IDisposable
        {
            private readonly string _dir = HostTests.TempDir();
            public readonly List<string> Output;

            public Run()
            {
                // The config gives the vampire testkit a copper knife, lifts spawn-zone protection
                // and scales boss damage by 0.1, so it has to be written before the host starts.
                HostTests.Config(_dir, "kim.pridalio.zaltavel.cfg",
                    "[AdminTools]\nTestkitVampire = KnifeCopper:1\n[PvP]\nSpawnZoneProtectsVampires = false\n[Bosses]\nDamageMultiplier = 0.1\n");
                // Each round aims at the boss and presses and releases the left mouse button; this
                // script uses fourteen rounds to beat the boss down.
                string hits = string.Concat(Enumerable.Repeat("look VG_Eikthyr\nkey Mouse0\nrelease Mouse0\n", 14));
                Output = HostTests.RunHost(_dir, "vg embrace Ana 6 enochians\nvg testkit vampire\ndevcommands\nspawn VG_Eikthyr\nkey Alpha1\nrelease Alpha1\n" + hits
                    + "key Alpha1\nrelease Alpha1\nkey T\nrelease T\nwait 10\n"
                    + "look VG_LootChest58\nvg settlement spawn village\nvg settlement takeover zillahites\nlook VG_LootChest58\nlook VG_SabbatVampire\n"
                    + "vg raid start zillahites", "--players", "Ana,Bo");
            }

            /// <summary>
            /// The temp directory stays in place until xUnit disposes the fixture, after the last
            /// fact has read the output.
            /// </summary>
            public void Dispose() { Directory.Delete(_dir, true); }
        }

        private readonly List<string> _output;

        public SceneHostTests(Run run) { _output = run.Output; }

        [Fact]
        public void ABossBeatenDownFallsIntoTorporAndIsDrained()
        {
            Assert.Contains(_output, l => l.EndsWith("VG_Eikthyr fell into torpor for 60 s.", StringComparison.Ordinal));
            // Only lines from the echoed key T press onward are searched, so the drain has to come
            // after that key and not merely after the torpor message.
            Assert.Contains(_output.SkipWhile(l => l != "> key T"), l => l.Contains("Boss defeated: VG_Eikthyr at ") && l.Contains(", drained; "));
        }

        [Fact]
        public void ATakeoverBringsGuardsAndATributeChestToLookAt()
        {
            // The chest is looked at twice. The first look runs before the takeover and must find
            // nothing, while the same command inside this slice must find the chest.
            List<string> after = _output.SkipWhile(l => l != "> vg settlement takeover zillahites").ToList();
            Assert.Contains(HostTests.ConsoleReply(_output, "look VG_LootChest58"), l => l.StartsWith("Nothing named \"VG_LootChest58\"", StringComparison.Ordinal));
            Assert.Contains(HostTests.ConsoleReply(after, "look VG_LootChest58"), l => l.StartsWith("Looking at VG_LootChest58 (", StringComparison.Ordinal));
            Assert.Contains(HostTests.ConsoleReply(after, "look VG_SabbatVampire"), l => l.StartsWith("Looking at VG_SabbatVampire (", StringComparison.Ordinal));
        }

        [Fact]
        public void ARaidPlaysItsMusic()
        {
            Assert.Contains("Music: CombatEventL3 plays (forced event vg_raid_raiders)", HostTests.ConsoleReply(_output, "vg raid start zillahites"));
        }
    }
}
