/*
 * A fixture runs the host twice on one folder and edits the saved register JSON between the runs.
 * The first output holds the replies to embrace, seat give and list; the second holds every later
 * reply. The tests never start the host themselves. Each one asserts on state left by the commands
 * typed before its own in the script. The order of the second script therefore matters: seat take
 * comes before gen, set before lineage Bo, clans before clan, and clan before path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ZaltaVel.Tests
{
    // The register and seats, clans and paths, through the start. A first run turns Ana, Bo and Cy and seats Cy
    // and Ana; the test then writes into the saved register what the start has no hands for (Bo sired by Ana and
    // bound to her by blood, a mist cooldown on both); a second run on the same folder, Cy away, types the jobs.
    public class RegisterHostTests : IClassFixture<RegisterHostTests.Runs>
    {
        public sealed class Runs : IDisposable
        {
            /// <summary>
            /// This is a fixed bond start in Unix seconds. It is written into the register and
            /// turned back into UTC by the bonds test, so the expected text never depends on the
            /// clock.
            /// </summary>
            public const long BondSince = 1790000000L;
            public readonly string Dir = HostTests.TempDir();
            public readonly List<string> First, Second;
            /// <summary>
            /// Bo's lifeId as the first run saved it. The lineage and history tests expect it
            /// inside their lines.
            /// </summary>
            public readonly string BoLife;

            public Runs()
            {
                First = HostTests.RunHost(Dir, "vg embrace Ana 5 enochians\nvg embrace Bo 6 iradites\nvg embrace Cy 5 zillahites\n"
                    + "vg seat give Cy elder_Bonemass\nvg seat give Ana elder_Eikthyr\nvg list", "--players", "Ana,Bo,Cy");
                // The register is a JSON file beside the world save, and its players array holds
                // one object per player.
                string path = Path.Combine(Dir, "save", "worlds_local", "World.vampgen.json");
                JsonNode register = JsonNode.Parse(File.ReadAllText(path));
                // Single throws if a name is missing or repeated, which fails the fixture before
                // any test runs.
                Func<string, JsonNode> player = name => register["players"].AsArray().Single(p => (string)p["name"] == name);
                JsonNode ana = player("Ana"), bo = player("Bo");
                BoLife = (string)bo["lifeId"];
                // Copying Ana's player and life ids into Bo's sire fields makes Bo her fledgling,
                // which vg lineage Ana then lists.
                bo["sireId"] = (string)ana["playerId"];
                bo["sireLifeId"] = (string)ana["lifeId"];
                // One hour from now in Unix seconds, stored as a string. The cd reset test accepts
                // 3500 to 3600 seconds left, which allows for the time the second run takes to
                // reach that command.
                string mistUntil = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600).ToString(CultureInfo.InvariantCulture);
                ana["mistCooldownUntilUtc"] = mistUntil;
                bo["mistCooldownUntilUtc"] = mistUntil;
                // Any existing bonds array is replaced with a single bond of Bo's current life to
                // Ana's life.
                register["bonds"] = new JsonArray(new JsonObject
                {
                    ["boundLifeId"] = BoLife, ["boundPlayerId"] = (string)bo["playerId"],
                    ["toLifeId"] = (string)ana["lifeId"], ["toPlayerId"] = (string)ana["playerId"], ["sinceUtc"] = BondSince.ToString(CultureInfo.InvariantCulture),
                });
                // The edited tree is written back before the second run starts, so that run loads
                // it.
                File.WriteAllText(path, register.ToJsonString());
                // Cy is left out of the players, so vg inactive finds him absent. vg mistcd reset
                // runs before vg cd reset, so Ana's own mist is already ready when it is reported.
                Second = HostTests.RunHost(Dir, "vg bonds Bo\nvg lineage Ana\nvg mistcd reset\nvg cd reset\nvg cd reset Bo\nvg inactive Cy 60\n"
                    + "vg seat take Ana\nvg set Bo 4\nvg lineage Bo\nvg gen Ana 7\nvg clans\nvg clan Ana iradites\nvg path Ana Thor\n"
                    + "vg cure Bo now\nvg history", "--players", "Ana,Bo");
            }

            public void Dispose() { Directory.Delete(Dir, true); }
        }

        private readonly Runs _runs;

        public RegisterHostTests(Runs runs) { _runs = runs; }

        [Fact]
        public void VgEmbraceMakesAFledglingOneGenerationBelowItsSire()
        {
            // A sire of generation 6 gives a fledgling of generation 7.
            Assert.Contains("Bo is embraced by 6: generation 7, Iradites (iradites).", HostTests.ConsoleReply(_runs.First, "vg embrace Bo 6 iradites"));
        }

        [Fact]
        public void VgSeatGiveRaisesTheHolderToTheSeatsGeneration()
        {
            // Cy entered at generation 6 from a sire of 5, and the seat raises him to its
            // generation of 3.
            Assert.Contains(HostTests.ConsoleReply(_runs.First, "vg seat give Cy elder_Bonemass"), l => l.StartsWith("Cy now holds seat elder_Bonemass (generation 3).", StringComparison.Ordinal));
        }

        [Fact]
        public void VgListNamesThePlayersHoldingSeats()
        {
            List<string> list = HostTests.ConsoleReply(_runs.First, "vg list");
            Assert.Contains("3 elder_Bonemass: held by Cy", list);
            Assert.Contains("3 elder_Eikthyr: held by Ana", list);
        }

        [Fact]
        public void VgInactiveTakesTheSeatOfAnAbsentHolderPastTheLimit()
        {
            // The holder drops one below the seat, from 3 to 4, because he is absent from the
            // second run past the limit of 60 passed in.
            Assert.Contains("Cy lost seat elder_Bonemass: generation 3 to 4.", HostTests.ConsoleReply(_runs.Second, "vg inactive Cy 60"));
        }

        [Fact]
        public void VgSeatTakeDropsTheHolderBelowTheSeat()
        {
            // Ana drops from 3 to 4, the value that vg gen later reports as her starting point.
            Assert.Contains(HostTests.ConsoleReply(_runs.Second, "vg seat take Ana"), l => l.StartsWith("Ana no longer holds seat elder_Eikthyr (now generation 4).", StringComparison.Ordinal));
        }

        [Fact]
        public void VgLineageListsTheFledglingsSiredInTheRegister()
        {
            List<string> lineage = HostTests.ConsoleReply(_runs.Second, "vg lineage Ana");
            // The fledgling is the line right after the heading. Bo still shows generation 7,
            // because lineage Ana is typed before vg set Bo 4.
            Assert.Equal("  Bo (life " + _runs.BoLife + "), generation 7, Iradites (iradites)", lineage[lineage.IndexOf("Fledglings:") + 1]);
        }

        [Fact]
        public void VgBondsShowsWhomThePlayerIsBoundToAndSince()
        {
            // The bond start is formatted in UTC with the invariant culture, to the minute, so the
            // expected text is the same on any machine.
            string since = DateTimeOffset.FromUnixTimeSeconds(Runs.BondSince).UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            Assert.Contains("Bo is bound to Ana since " + since, HostTests.ConsoleReply(_runs.Second, "vg bonds Bo"));
        }

        [Fact]
        public void VgSetGivesTheGenerationTheRegisterShows()
        {
            // vg lineage Bo is typed after vg set Bo 4, so the register already shows 4.
            Assert.Contains("Lineage: Bo (life " + _runs.BoLife + "), generation 4, Iradites (iradites)", HostTests.ConsoleReply(_runs.Second, "vg lineage Bo"));
        }

        [Fact]
        public void VgGenChangesTheGenerationFromWhatItWas()
        {
            // The log shows 4 -> 7, because seat take earlier left Ana at 4.
            Assert.Contains(_runs.Second, l => l.EndsWith("Admin vg gen: Ana generation 4 -> 7.", StringComparison.Ordinal));
            Assert.Contains(HostTests.ConsoleReply(_runs.Second, "vg gen Ana 7"), l => l.StartsWith("Ana is now generation 7 (Enochians (enochians)).", StringComparison.Ordinal));
        }

        [Fact]
        public void VgClansNamesEachClansLeaderWithHisGeneration()
        {
            List<string> clans = HostTests.ConsoleReply(_runs.Second, "vg clans");
            // Each leader line follows its clan heading. vg clans runs after vg gen, so Ana leads
            // at 7, and Cy at 4 after losing his seat.
            Assert.Equal("  Leader: Ana, generation 7", clans[clans.IndexOf("Enochians (enochians): 1 member") + 1]);
            Assert.Equal("  Leader: Cy, generation 4", clans[clans.IndexOf("Zillahites (zillahites): 1 member") + 1]);
        }

        [Fact]
        public void VgClanMovesAVampireIntoALedClanAsAMember()
        {
            // The target clan is already led, so Ana joins it as a member rather than as its
            // leader.
            Assert.Contains("Ana moved to Iradites (iradites) (was Enochians (enochians)), member.", HostTests.ConsoleReply(_runs.Second, "vg clan Ana iradites"));
        }

        [Fact]
        public void VgPathRefusesAPathOutsideTheNewClanAndNamesItsOwn()
        {
            // The path is checked against Iradites, Ana's clan since the command just before, and
            // the refusal lists that clan's own paths.
            Assert.Contains("Ana cannot take the path Stormblood (Thor) (allowed: Huntblood (Ullr), Thornblood (Kvasir), Wolfblood (Fenrir)).",
                HostTests.ConsoleReply(_runs.Second, "vg path Ana Thor"));
        }

        [Fact]
        public void VgCdResetReportsTheMistCooldownThatWasLeft()
        {
            // The seconds left are found by position when the line is split on spaces:
            // "Cooldowns(0) of(1) Bo(2) reset:(3) mist(4) was(5) N(6)".
            string reply = HostTests.ConsoleReply(_runs.Second, "vg cd reset Bo").Single(l => l.StartsWith("Cooldowns of Bo reset: mist was ", StringComparison.Ordinal));
            Assert.InRange(int.Parse(reply.Split(' ')[6], CultureInfo.InvariantCulture), 3500, 3600);
        }

        [Fact]
        public void VgMistcdResetClearsTheOwnMistCooldown()
        {
            Assert.Contains("Mist cooldown reset.", HostTests.ConsoleReply(_runs.Second, "vg mistcd reset"));
            // Plain vg cd reset acts on the one typing. Her mist reads ready because vg mistcd
            // reset ran first.
            Assert.Contains(HostTests.ConsoleReply(_runs.Second, "vg cd reset"), l => l.StartsWith("Cooldowns of Ana reset: mist was ready,", StringComparison.Ordinal));
        }

        [Fact]
        public void VgCureNowCuresAtOnceAndCutsTheSireLink()
        {
            Assert.Contains("Bo is cured.", HostTests.ConsoleReply(_runs.Second, "vg cure Bo now"));
            // The log names the sire link to Ana that was written into the register between the
            // runs.
            Assert.Contains(_runs.Second, l => l.Contains("Admin cure: Bo cured to human") && l.EndsWith(", sire link to Ana removed.", StringComparison.Ordinal));
        }

        [Fact]
        public void VgHistoryListsTheEndedLifeWithItsLastGeneration()
        {
            // The ended life keeps generation 4 from vg set and records admin_cure as the way it
            // ended.
            Assert.Contains(HostTests.ConsoleReply(_runs.Second, "vg history"),
                l => l.EndsWith(" Bo (life " + _runs.BoLife + "): generation 4, Iradites (iradites), ended: admin_cure by admin", StringComparison.Ordinal));
        }
    }
}
