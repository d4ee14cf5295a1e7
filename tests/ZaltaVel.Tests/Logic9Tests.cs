/*
 * Tests the game-logic services, each built over a small in-memory host that records what the
 * service calls back (saves, unlocks, broadcasts) so the asserts can check it. A service is made
 * with its host, driven by ticks and events, then queried. The register tests write a real file in
 * a temporary place and read it back. The season test registers with the static title registry and
 * resets it in a finally block, which is why all these tests share one class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Feats67;
using ZaltaVel.Logic.Quests67;
using ZaltaVel.Logic.Race81;
using ZaltaVel.Logic.Ranks67;
using ZaltaVel.Logic.Seasons67;
using ZaltaVel.Logic.Unlocks61;

namespace ZaltaVel.Tests
{
    // One class, so the tests that touch the shared title registry never run side by side.
    public class Logic9Tests
    {
        // ---------- race unlocks ----------

        private sealed class UnlockHost : IUnlocks61Host
        {
            /// <summary>
            /// Rules is set per test by the object initialiser. Store is keyed ordinally by
            /// platform string, and the playtime test shows progress is saved under that key.
            /// </summary>
            public UnlockRules61 Rules { get; set; }
            public Dictionary<string, UnlockProgress61> Store { get; } = new Dictionary<string, UnlockProgress61>(StringComparer.Ordinal);
            /// <summary>
            /// On is what Online() hands the service, so a test adds players here before ticking.
            /// </summary>
            public List<Unlocks61Online> On = new List<Unlocks61Online>();
            public List<string> Unlocks = new List<string>();
            /// <summary>
            /// Counts SaveRegister calls; the first test only checks that it rose above zero.
            /// </summary>
            public int Saves;
            public IList<Unlocks61Online> Online() { return On; }
            /// <summary>
            /// Returned for every player id, so a test can fake the platform lookup for a player
            /// whose own platform is empty.
            /// </summary>
            public string Known = "";
            public string PlatformOf(long playerId) { return Known; }
            public void Message(long uid, string packed) { }
            public void SaveRegister() { Saves++; }
            public void Log(string line) { }
            /// <summary>
            /// Records each unlock as key/race, so a test can compare the exact sequence and would
            /// catch a race unlocked twice.
            /// </summary>
            public void Unlocked(string key, string race) { Unlocks.Add(key + "/" + race); }
        }

        [Fact]
        public void UnlockConditionParsedFromConfigOpensTheRaceOnceMet()
        {
            // Three condition strings, one per race as the asserts show: the first needs both the
            // boss and the biome (all:), "never" stays shut, and the empty one is open from the
            // start.
            var host = new UnlockHost { Rules = UnlockRules61.Build(true, "all: boss=Eikthyr, biome=Meadows", "never", "") };
            host.On.Add(new Unlocks61Online { Uid = 9, PlayerId = 7, Platform = "Steam_1", Biome = "Meadows", Name = "Ana" });
            var svc = new Unlocks61Server(host);

            Assert.False(svc.IsUnlocked("Steam_1", 7, "Dvergar"));
            Assert.True(svc.IsUnlocked("Steam_1", 7, "Alfar"));       // an empty condition is free
            svc.Tick(1);                                              // the biome is seen
            // Only one of the two terms in the "all" group is met, so the race is still locked.
            Assert.False(svc.IsUnlocked("Steam_1", 7, "Dvergar"));
            // The kill returns the ids of the players credited with it; player 7 is credited
            // although the passed id array is empty.
            Assert.Equal(new long[] { 7 }, svc.OnBossKilled("Eikthyr(Clone)", 0f, 0f, new long[0]));

            Assert.True(svc.IsUnlocked("Steam_1", 7, "Dvergar"));
            Assert.False(svc.IsUnlocked("Steam_1", 7, "Trenta"));     // "never" stays locked
            // Exactly one unlock callback: meeting the condition unlocks once, and checking other
            // races adds nothing.
            Assert.Equal(new[] { "Steam_1/Dvergar" }, host.Unlocks);
            Assert.True(host.Saves > 0);
        }

        [Fact]
        public void PlaytimeOfAPlayerWithAnEmptyLauncherPlatformGoesToTheKnownPlatform()
        {
            // The host reports a known platform while the online entry's own platform is empty.
            var host = new UnlockHost { Rules = UnlockRules61.Build(true, "biome=Meadows", "never", ""), Known = "Steam_1" };
            host.On.Add(new Unlocks61Online { Uid = 9, PlayerId = 7, Platform = "", Biome = "Meadows", Name = "Ana" });
            var svc = new Unlocks61Server(host);

            svc.Tick(1);
            // After the tick and the mission, progress is stored under the known platform only,
            // with no entry keyed by the empty string, and the unlock is reported there.
            svc.OnMission(7);
            Assert.Equal(new[] { "Steam_1" }, host.Store.Keys.ToArray());
            Assert.Equal(new[] { "Steam_1/Dvergar" }, host.Unlocks);
        }

        [Fact]
        public void BadUnlockTermLocksTheRaceAndNamesTheError()
        {
            // Groups are separated by ";", and the second group's hours value is not a number.
            UnlockCondition61 c = UnlockParse61.Parse("Trenta", "boss=Eikthyr; hours=abc");
            // One bad term invalidates the whole condition and drops every group, so the race
            // stays locked rather than half-open.
            Assert.False(c.Valid);
            Assert.Empty(c.Groups);
            // The error text gives the race, the group counted from 1, then the bad term.
            Assert.Contains(c.Errors, e => e.StartsWith("Trenta: group 2: hours=abc"));
        }

        [Fact]
        public void AdminUnlockWordsSplitIntoActionAndRace()
        {
            UnlockAction61 act;
            string[] target;
            CommandNameSpec spec;
            // The words are command, action, player and race; a null return means no error.
            Assert.Null(UnlockCommand61.Split(new[] { "unlock", "give", "Ana", "Trenta" }, "", out act, out target, out spec));
            Assert.Equal(UnlockAction61.Give, act);
            Assert.Same(UnlockCommand61.RaceSpec, spec);
            // ActionWord maps the enum back to the same lowercase word that was typed.
            Assert.Equal("give", UnlockCommand61.ActionWord(act));
        }

        // ---------- the Nightwarden rank ----------

        private sealed class RankHost : IRanks67Host
        {
            /// <summary>
            /// Rank records per player id. Player returns null for unknown ids, so only players
            /// added to Players are found.
            /// </summary>
            public RankRules67 Rules { get; set; }
            public Dictionary<long, NightwardenRecord67> Store { get; } = new Dictionary<long, NightwardenRecord67>();
            public Dictionary<long, PlayerRecord> Players = new Dictionary<long, PlayerRecord>();
            public PlayerRecord Player(long playerId) { PlayerRecord r; return Players.TryGetValue(playerId, out r) ? r : null; }
            /// <summary>
            /// PeerOf returns 0 and the message and save calls do nothing; the test checks only
            /// return values.
            /// </summary>
            public long PeerOf(long playerId) { return 0; }
            public void Message(long peer, string packed) { }
            public void SaveRegister() { }
            public void Log(string line) { }
        }

        [Fact]
        public void MortalStakeFeatsClimbTheRankAndGiveItsTitle()
        {
            // Twelve rank thresholds from 10 to 120 and a second argument of 10. A feat with Count
            // 2 yields 20 points below, which is consistent with 10 per stake, and 20 reaches the
            // second threshold, so the rank is 2 of 12.
            var host = new RankHost { Rules = RankRules67.Build(new[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 110, 120 }, 10, 0, 0, 0, 0, 0, true) };
            host.Players[5] = new PlayerRecord { PlayerId = 5, Name = "Bo" };
            var ranks = new Ranks67Server(host);

            Assert.Equal(20, ranks.OnFeat(new Feat67 { PlayerId = 5, Kind = FeatKind67.StakeLanded, Count = 2 }));
            Assert.Equal(2, ranks.RankOf(5));
            // The title is built from the name key for rank 2 together with the 2-of-12 figures.
            Assert.Equal(VgLang.T("$vg_l67ranks_title", "$vg_l67ranks_name_2", 2, 12), ranks.TitleOf(5));
            // Season points add nothing to this rank, so OnFeat returns 0 for them.
            Assert.Equal(0, ranks.OnFeat(new Feat67 { PlayerId = 5, Kind = FeatKind67.SeasonPoints, Count = 1 }));
        }

        // ---------- the season's turn ----------

        private sealed class SeasonHost : ISeasonHost67
        {
            /// <summary>
            /// A one-day season with the daily message off, so the only broadcasts are the start
            /// and the end.
            /// </summary>
            public SeasonSettings67 Settings { get; } = new SeasonSettings67 { LengthDays = 1, DailyMessage = false };
            public Dictionary<long, PlayerRecord> Players = new Dictionary<long, PlayerRecord>();
            public List<string> All = new List<string>();
            public PlayerRecord Record(long playerId) { PlayerRecord r; return Players.TryGetValue(playerId, out r) ? r : null; }
            /// <summary>
            /// No seat holders are online, so the season has no one to message directly.
            /// </summary>
            public IList<long> OnlineSeatHolders() { return new long[0]; }
            public void MessageAll(string packed) { All.Add(packed); }
            public void Message(long playerId, string packed) { }
            public void SaveStore(string json) { }
            public void Log(string line) { }
        }

        [Fact]
        public void SeasonEndsOnTimeAndItsLeaderHoldsTheTitle()
        {
            var host = new SeasonHost();
            host.Players[5] = new PlayerRecord { PlayerId = 5, Name = "Bo" };
            var season = new Season67Server(host, null);
            // Starts at time 1000; the tick below is at 1000 + 86400, exactly one day later,
            // matching LengthDays = 1.
            season.Start("admin", 1000L, new DateTime(2026, 1, 1, 8, 0, 0));
            // A single feat is enough to make player 5 the leader.
            season.OnFeat(new Feat67 { PlayerId = 5, PlayerName = "Bo", Kind = FeatKind67.Diablerie, Count = 1 });
            season.Tick(1, 1000L + 86400L, new DateTime(2026, 1, 2, 8, 0, 0));

            Assert.False(season.Running);
            // Ending archives the season exactly once, and its first title goes to the leader.
            SeasonTitle67 first = Assert.Single(season.Store.Archive).Titles.First();
            Assert.Equal(5, first.PlayerId);
            Assert.Equal(SeasonTitle67.First, first.Kind);
            try
            {
                // Register makes the season a title source for the static registry; the finally
                // resets it so no other test sees this title.
                Titles67.Register(season);
                Assert.Equal(new[] { first.Text() }, Titles67.AllTitles(5));
            }
            finally { Titles67.ResetForTests(); }
            Assert.Equal(2, host.All.Count);                          // started, ended
        }

        // ---------- the starter quest ----------

        private sealed class QuestHost : IQuests67Host
        {
            /// <summary>
            /// Default quest settings. NowUtc is fixed at 1, and TryHome always succeeds at the
            /// origin, so location lookups never fail on the host side.
            /// </summary>
            public Quest67Settings Settings { get; } = new Quest67Settings();
            public long NowUtc { get { return 1; } }
            public IList<Quest67Online> Online() { return new List<Quest67Online>(); }
            public bool TryHome(string town, out float x, out float z) { x = z = 0f; return true; }
            public bool TryNearest(string town, out float x, out float z) { x = z = 0f; return false; }
            public string HomeTownOf(long playerId) { return null; }
            public void Send(long uid, string rpc, string text) { }
            public void Message(long uid, string packed) { }
            /// <summary>
            /// Standing changes are ignored and always report 0.
            /// </summary>
            public int AddStanding(string town, int delta, long playerId) { return 0; }
            public void SaveStore(string text) { }
            public void Log(string line) { }
        }

        [Fact]
        public void QuestStepsAdvanceAndBankTheirRewards()
        {
            var quests = new Quests67Server(new QuestHost(), null);
            // Starts player 5 on the quest "first" for the town; true means the choice was taken.
            Assert.True(quests.OnChosen(5, "Bo", "midgard", "first"));
            // Each event below answers one step in order: opening the town's lectern codex,
            // sheltering, finishing a mission, then planting garlic.
            quests.OnFeat(new Feat67 { PlayerId = 5, Kind = FeatKind67.CodexOpened, Detail = "lectern:midgard" });
            quests.OnShelter(5, true, true);
            quests.OnFeat(new Feat67 { PlayerId = 5, Kind = FeatKind67.MissionFinished, Count = 1 });
            // Three events moved the step to 4, so counting starts at 1 and each event advances
            // exactly one step.
            Assert.Equal(4, quests.Get(5).Step);
            quests.OnGarlicPlanted(5);

            Quest67Record r = quests.Get(5);
            Assert.Equal(5, r.Step);
            // Four step payments of 10 coins, merged with the help kit paid at step 3.
            Assert.Equal("Coins:40,VG_GarlicSeeds:2", r.Pending);
        }

        [Fact]
        public void QuestItemListSkipsBadEntries()
        {
            List<string> bad;
            // Entries split on commas: "Resin" has no count, ":3" has no name and "Coins:0" has a
            // zero count, so those three go to bad and only the rest are kept.
            List<QuestItem67> items = QuestItems67.Parse("Torch:2, Resin, :3, Coins:0, Coins:5", out bad);
            // Pack joins the kept items with "," and no spaces, in input order.
            Assert.Equal("Torch:2,Coins:5", QuestItems67.Pack(items));
            Assert.Equal(3, bad.Count);
        }

        // ---------- the register's file ----------

        [Fact]
        public void RegisterSavedAndLoadedKeepsLongIdsExactly()
        {
            // A fresh directory per run under the system temp path, deleted with its contents in
            // finally.
            string dir = Path.Combine(Path.GetTempPath(), "l9-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string path = RegisterStore.PathFor(dir, "Midgard");
                RegisterData d = GenerationRegister.CreateNew("Midgard", 638000000000000001L);
                // 9007199254740993 is 2^53 + 1, which a double cannot hold exactly, so this checks
                // that the store keeps it as an integer.
                d.Players[1234567890123456789L] = new PlayerRecord { PlayerId = 1234567890123456789L, Name = "Bo", Generation = 7, TorporX = 1.5f,
                    RevealedVillages = new List<long> { 9007199254740993L }, DiscoveredLairs = new List<string> { "lair_a" }, EmbraceSealed = false };
                d.Archive.Add(new ArchivedLife { LifeId = 3, Name = "Cy", Bonds = new List<BloodBond> { new BloodBond { BoundLifeId = 3, ToLifeId = 4 } } });
                d.Nightwarden[5] = new NightwardenRecord67 { PlayerId = 5, Points = 12, Rank = 1 };
                RegisterStore.Save(path, d);

                string note;
                RegisterData back = RegisterStore.Load(path, out note);
                // A null note means the file loaded with nothing to report.
                Assert.Null(note);
                // The file on disk carries the current schema version.
                Assert.Equal(RegisterData.CurrentVersion, RegisterStore.VersionOnDisk(path));
                Assert.Equal(638000000000000001L, back.CreatedUtc);
                PlayerRecord p = back.Players[1234567890123456789L];
                // A tuple checks several fields in one assert, including a float and the false
                // flag.
                Assert.Equal(("Bo", 7, 1.5f, false), (p.Name, p.Generation, p.TorporX, p.EmbraceSealed));
                Assert.Equal(new[] { 9007199254740993L }, p.RevealedVillages);
                Assert.Equal(4, back.Archive.Single().Bonds.Single().ToLifeId);
                Assert.Equal(12, back.Nightwarden[5].Points);
                // The test sets no seats, so whatever CreateNew puts there must survive the round
                // trip.
                Assert.Equal(d.Seats.Count, back.Seats.Count);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void RegisterOfANewerSchemaIsNeitherReadNorOverwritten()
        {
            // GetTempFileName creates an empty file, which is overwritten below with a register of
            // version 12.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "{\"version\": 12, \"world\": \"Midgard\"}");
                string note;
                // Load throws with the version it found rather than reading the newer data.
                Assert.Equal(12, Assert.Throws<FutureVersionException>(() => RegisterStore.Load(path, out note)).FoundVersion);
                // Save also checks the version on disk and throws before writing, so the last
                // assert finds the text unchanged.
                Assert.Throws<FutureVersionException>(() => RegisterStore.Save(path, GenerationRegister.CreateNew("Midgard", 1)));
                Assert.Equal("{\"version\": 12, \"world\": \"Midgard\"}", File.ReadAllText(path));
            }
            finally { File.Delete(path); }
        }

        // ---------- smaller rules ----------

        [Fact]
        public void OnlyHelpPassesTheTorporCommandGate()
        {
            // Uppercase HELP passes, so the check ignores case; an empty word list is refused.
            Assert.True(Torpor28.CommandAllowedInTorpor(new[] { "HELP" }));
            Assert.False(Torpor28.CommandAllowedInTorpor(new[] { "status" }));
            Assert.False(Torpor28.CommandAllowedInTorpor(new string[0]));
        }

        [Fact]
        public void LockedRaceReportedIsRevertedThenHeldWhileCooling()
        {
            RaceLocks81 unknown = RaceLocks81.Unknown();
            // With unknown locks, a reported locked race is reverted. With the last argument true
            // it is held instead, and when the fifth argument names the same race it is kept.
            Assert.Equal(Backstop81.Revert, RovPicker81.Backstop("Trenta", true, unknown, null, null, false));
            Assert.Equal(Backstop81.Hold, RovPicker81.Backstop("Trenta", true, unknown, null, null, true));
            Assert.Equal(Backstop81.Keep, RovPicker81.Backstop("Trenta", true, unknown, null, "Trenta", false));
            // With the second argument false, the race is refused outright.
            Assert.Equal(PickVerdict81.Refuse, RovPicker81.Select("Trenta", false, unknown));
        }

        [Fact]
        public void ClosedPatrolRouteRoundTripsAndItsWalkerMovesOn()
        {
            var r = new PatrolRoute();
            // All points use the same limits; the first three lie 10 apart and are accepted.
            foreach (var p in new[] { new RoutePoint(0, 0), new RoutePoint(10, 0), new RoutePoint(10, 10) })
                Assert.Equal(RouteAdd.Added, Route32.Add(r, p, 0, 0, 12, 300, 150, 8));
            // A fourth point at (1, 1), near the first point, closes the loop instead of being
            // added, so the count stays at 3.
            Assert.Equal(RouteAdd.ClosedLoop, Route32.Add(r, new RoutePoint(1, 1), 0, 0, 12, 300, 150, 8));

            // Encode then Decode must keep the closed flag and all three points.
            PatrolRoute back = Route32.Decode(Route32.Encode(r));
            Assert.True(back.Closed);
            Assert.Equal(3, back.Count);
            // The walker stands at (10, 10), which is point 2, with progress index 2, and is told
            // to walk to the next point.
            Patrol35.Decision d = Patrol35.Decide(back, false, 10, 10, 0, 0, 50, new Route32.Progress { Index = 2 }, true);
            Assert.Equal((Patrol35.Action.Walk, 0f, 0f), (d.Action, d.X, d.Z));   // the loop wraps to its first point
        }

        [Fact]
        public void RaidNpcsFleeWhenTheirRaidMustEndAndFightByTheSplit()
        {
            // With the second argument false, raiders flee and hunters stay.
            Assert.True(RaidNpcRules.ShouldFlee("raiders", false));
            Assert.False(RaidNpcRules.ShouldFlee("hunters", false));
            // Under these flags hunters count as enemies and raiders do not.
            Assert.True(RaidNpcRules.IsEnemy("hunters", true, true, false, null, false));
            Assert.False(RaidNpcRules.IsEnemy("raiders", true, true, false, null, false));
        }
    }
}
