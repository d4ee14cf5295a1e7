/*
 * Runs one scripted host session, shared by every test in the class, and then checks the replies
 * to the world admin commands it typed. The fixture writes a one-roost layout, runs the whole
 * script once and deletes the directory when the class is done. Tests read replies by the typed
 * command. Commands typed more than once, such as the listings and the blood moon commands, are
 * read after a marker command so that each check sees the right typing. The script's order
 * matters, because later commands depend on earlier ones: the import needs the export, and the
 * second listings need the teleports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZaltaVel.Tests
{
    // The world's admin commands through one run of the start. The world starts at 0.7 of a day: the
    // blood moon is tried by day at the start, and again after the long wait, at night.
    public class WorldCommandsHostTests : IClassFixture<WorldCommandsHostTests.Run>
    {
        /// <summary>
        /// As an xUnit class fixture this is built once for all tests in the class, so the host
        /// runs once, and Dispose removes the directory only after the last test.
        /// </summary>
        public sealed class Run : IDisposable
        {
            internal readonly string Dir = HostTests.TempDir();
            internal readonly List<string> Output;

            public Run()
            {
                // A layout of one bat roost, for vg spawner: placing it makes Ana its builder.
                string layouts = Path.Combine(Dir, "BepInEx", "config", "Zenmenia", "layouts");
                Directory.CreateDirectory(layouts);
                File.WriteAllText(Path.Combine(layouts, "roost.json"),
                    "{\"schema\": 1, \"name\": \"roost\", \"kind\": \"addition\", \"radius\": 4, \"pieces\": [{\"prefab\": \"VG_Spawner_BatRoost\", \"pos\": [0, 0, 3]}]}");
                // Each element is one console line. The earlier bounty, spawner, layout, teleport
                // and lair commands lie between the first blood moon attempt and "wait 65", so the
                // boss spawned in torpor has had time to run out of torpor after the wait.
                Output = HostTests.RunHost(Dir, string.Join("\n",
                    "vg boss spawn elder_nope", "vg boss torpor elder_irad", "vg bloodmoon start", "vg bloodmoon next",
                    "vg embrace Bo 5 enochians", "vg bounty", "vg bounty set Bo 7", "vg bounty list", "vg bounty clear Bo", "vg bounty set Bob 7",
                    "vg layout place roost", "wait 2", "vg spawner list", "vg spawner clear Ana",
                    "vg layout export vs-camp", "vg layout export nope", "vg layout import vs-camp vg_camp", "vg layout export vg_camp", "vg layout list",
                    "vg catalogue reload",
                    "vg tp list", "vg tp lair elder_Eikthyr", "vg tp list",
                    "vg hometown list", "vg hometown tp midgard", "wait 5", "vg hometown list",
                    "vg lair list", "vg lair tp Enoch", "wait 5", "vg lair list",
                    "wait 65", "vg bloodmoon start", "vg bloodmoon next", "vg bloodmoon stop"), "--players", "Ana,Bo");
            }

            public void Dispose() { Directory.Delete(Dir, true); }
        }

        private readonly Run _run;
        private readonly List<string> _output;

        public WorldCommandsHostTests(Run run) { _run = run; _output = run.Output; }

        /// <summary>
        /// Returns the reply to a typed line. The tests use it for commands typed once, or for the
        /// first typing of a repeated one.
        /// </summary>
        private List<string> Reply(string typed) { return HostTests.ConsoleReply(_output, typed); }

        /// <summary>
        /// Returns the reply to a command typed after the marker line, such as the second "vg tp
        /// list" after the teleport.
        /// </summary>
        private List<string> ReplyAfter(string after, string typed) { return AdminToolsHostTests.ReplyAfter(_output, after, typed); }

        [Fact]
        public void VgBossInTorporDiesUndrainedWhenItsTorporRunsOut()
        {
            Assert.Contains(Reply("vg boss spawn elder_nope"), l => l.StartsWith("Unknown seat \"elder_nope\".", StringComparison.Ordinal));
            Assert.Contains("Spawned VG_Irad_p2 for seat elder_irad; it sleeps in torpor for 60 s.", Reply("vg boss torpor elder_irad"));
            int defeated = _output.FindIndex(l => l.Contains("Boss defeated: VG_Irad_p2 ") && l.Contains("not drained"));
            // The boss's torpor is 60 s, so its defeat must be logged after the echoed "wait 65"
            // and not before.
            Assert.True(defeated > _output.IndexOf("> wait 65"));
        }

        [Fact]
        public void VgTpTakesTheAdminToThePlaceItListed()
        {
            string before = Reply("vg tp list").First(l => l.StartsWith("elder_Eikthyr ", StringComparison.Ordinal));
            // Takes the distance from the listing. For example, a line ending ": 312 m" yields
            // "312", which the teleport message must then repeat.
            string metres = Regex.Match(before, @": (\d+) m$").Groups[1].Value;
            Assert.Contains("Teleported to elder_Eikthyr (VG_Eikthyrnir), " + metres + " m away.", Reply("vg tp lair elder_Eikthyr"));
            // After the teleport the admin stands at the lair, so the second listing must show 0
            // m.
            Assert.Contains("elder_Eikthyr (VG_Eikthyrnir): 0 m", ReplyAfter("vg tp lair elder_Eikthyr", "vg tp list"));
        }

        [Fact]
        public void VgBloodmoonStartsOnlyAtNight()
        {
            Assert.Contains("A blood moon can only start at night.", Reply("vg bloodmoon start"));
            Assert.DoesNotContain(Reply("vg bloodmoon next"), l => l.Contains("A blood moon is up now."));
            // The first attempt falls by day and is refused. The same command after the long wait
            // falls at night and succeeds.
            Assert.Contains("Blood moon started.", ReplyAfter("wait 65", "vg bloodmoon start"));
            Assert.Contains(ReplyAfter("wait 65", "vg bloodmoon next"), l => l.EndsWith("A blood moon is up now.", StringComparison.Ordinal));
            Assert.Contains("Blood moon stopped.", Reply("vg bloodmoon stop"));
        }

        [Fact]
        public void VgBountyPricesThePointsAndClearsThem()
        {
            Assert.Contains(Reply("vg bounty"), l => l.StartsWith("Usage: vg bounty list | set ", StringComparison.Ordinal));
            // The reply shows a 7-point bounty priced at 70 coins.
            Assert.Contains(Reply("vg bounty set Bo 7"), l => l.StartsWith("Bounty on Bo: 7 points, 70 coins.", StringComparison.Ordinal));
            Assert.Contains("Bo: 7 points, 70 coins, 1 kills, stake paid: 0", Reply("vg bounty list"));
            Assert.Contains("Bounty on Bo cleared.", Reply("vg bounty clear Bo"));
            // Only Ana and Bo are in the session, so the name Bob must be refused.
            Assert.Contains("No player named Bob.", Reply("vg bounty set Bob 7"));
        }

        [Fact]
        public void VgSpawnerListsTheRoostAnaPlacedAndClearRemovesIt()
        {
            Assert.Contains(Reply("vg spawner list"), l => Regex.IsMatch(l, @"^Bat roost by Ana \(Enochians \(enochians\)\) at -?\d+, \d+$"));
            Assert.Contains("Removed 1 spawner(s) of Ana.", Reply("vg spawner clear Ana"));
        }

        [Fact]
        public void VgLayoutExportsImportsAndListsTheLayouts()
        {
            Assert.Contains("Exported layout vs-camp to vs-camp.blueprint: 1 pieces, 6 markers.", Reply("vg layout export vs-camp"));
            // The export must also write the blueprint file under the config directory, not just
            // report it.
            Assert.True(File.Exists(Path.Combine(_run.Dir, "BepInEx", "config", "PlanBuild", "blueprints", "vs-camp.blueprint")));
            Assert.Contains("No layout named nope.", Reply("vg layout export nope"));
            Assert.Contains(Reply("vg layout import vs-camp vg_camp"), l => l.StartsWith("Imported vs-camp.blueprint as layout vg_camp: 1 pieces, 6 markers,", StringComparison.Ordinal));
            List<string> list = Reply("vg layout list");
            Assert.Contains(list, l => Regex.IsMatch(l, @"^vg_camp \[override\] [0-9a-f]+: 1 pieces, 6 markers valid$"));
            // Distinct removes repeated lines so that each default or override layout is counted
            // once, and the summary line must say that all of them are valid.
            int layouts = list.Distinct().Count(l => Regex.IsMatch(l, @"^\S+ \[(default|override)\] "));
            Assert.Contains(layouts + " layouts: " + layouts + " valid, 0 invalid (piece cap 2000).", list);
        }

        [Fact]
        public void VgCatalogueCountsTheOwnBlueprintAndRefusesTheOutsideOne()
        {
            List<string> reply = Reply("vg catalogue reload");
            // This runs after the import, so the catalogue holds the imported layout as its one
            // buildable entry and refuses the exported vs-camp blueprint.
            Assert.Contains("Catalogue: 1 entries, 1 buildable, 0 not, 1 refused.", reply);
            Assert.Contains("Refused: vs-camp", reply);
        }

        [Fact]
        public void VgHometownTakesTheAdminToTheTownsSpawnAndTheTownIsBuilt()
        {
            string midgard = Reply("vg hometown list").First(l => l.StartsWith("Midgard (Human) at ", StringComparison.Ordinal));
            Assert.Contains("unbuilt", midgard);
            // The spawn coordinates are read from the unbuilt listing. Both the teleport message
            // and the later "built" listing must quote them unchanged.
            string spawn = Regex.Match(midgard, @"spawn (-?\d+, -?\d+)$").Groups[1].Value;
            Assert.Contains("Teleported to the home town of Midgard at " + spawn + ".", Reply("vg hometown tp midgard"));
            Assert.Contains(ReplyAfter("vg hometown tp midgard", "vg hometown list"), l => l.StartsWith("Midgard (Human) at ") && l.Contains(", built, spawn " + spawn));
        }

        [Fact]
        public void VgLairTakesTheAdminToTheLairAndItIsBuilt()
        {
            Match before = Regex.Match(Reply("vg lair list").First(l => l.StartsWith("Enoch: ", StringComparison.Ordinal)), @"^Enoch: at (-?\d+), (-?\d+) .*, not built yet$");
            Assert.True(before.Success);
            // The teleport log must carry the listed x and z. The middle value between them is
            // left unchecked.
            Assert.Contains(_output, l => l.Contains("vg tp: teleporting to (" + before.Groups[1].Value + ",") && l.EndsWith("," + before.Groups[2].Value + ")."));
            // The second listing, made after the teleport and a wait, must show the same position,
            // now built.
            Assert.Contains(ReplyAfter("vg lair tp Enoch", "vg lair list"), l => l.StartsWith("Enoch: at " + before.Groups[1].Value + ", " + before.Groups[2].Value + " ") && l.EndsWith(", built"));
        }
    }
}
