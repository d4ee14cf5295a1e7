/*
 * Tests for settlement missions, place takeover states, caravans, work jobs, village needs, house
 * upgrade materials and the cached search index. Several tests follow a server path in order: read
 * check, deliver check, claim, then pack and unpack. They assert that saving and restoring keeps
 * the outcome. The caravan director runs against FlatWorld, an in-memory world whose fixed answers
 * make a trip start on the first tick and record what it saves. The village needs tests share
 * static state, which they reset before and after.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Village55;

namespace ZaltaVel.Tests
{
    public class Logic8Tests
    {
        // The server's hand-in path: read, check, claim, then the board is saved and read back.
        [Fact]
        public void MissionBoardSharedJobIsWonOnce()
        {
            var st = new MissionBoardState43();
            // Roll returns true on a fresh board. The shared job is then made from a seed of 7, 5,
            // the board's Gen and 0, and with default settings it comes out as a Deliver job.
            Assert.True(st.Roll(5));
            st.Shared = Missions43b.Make(Missions43b.Seed(7, 5, st.Gen, 0), new MissionSettings43(), false, float.NaN, 0f, 0f, false);
            Assert.Equal(MissionKind43.Deliver, st.Shared.Kind);

            // CheckRead decides whether the board may be read at all; a place that has been taken
            // over gives Closed. The read verdict is then passed into CheckDeliver.
            MissionVerdict43 read = Missions43b.CheckRead(true, MissionPlace43.VsPlace, 3f, PlaceState43.Peopled);
            Assert.Equal(MissionVerdict43.Ok, read);
            Assert.Equal(MissionVerdict43.Closed, Missions43b.CheckRead(true, MissionPlace43.VsPlace, 3f, PlaceState43.TakenOver));
            // One unit short of the job's Count gives NotEnough; exactly Count is accepted.
            Assert.Equal(MissionVerdict43.NotEnough, Missions43b.CheckDeliver(read, st, MissionSlot43.Shared, 1, st.Shared.Count - 1));
            Assert.Equal(MissionVerdict43.Ok, Missions43b.CheckDeliver(read, st, MissionSlot43.Shared, 1, st.Shared.Count));
            // Player 1 claims and wins the shared job. After pack and unpack, the same claim reads
            // AlreadyDone and another player gets Taken, so the winner is stored in the packed
            // form.
            Assert.Equal(MissionVerdict43.Ok, st.Claim(MissionSlot43.Shared, 1, "Ann"));

            MissionBoardState43 back = MissionBoardState43.Unpack(st.Pack());
            Assert.Equal(MissionVerdict43.AlreadyDone, back.Claim(MissionSlot43.Shared, 1, "Ann"));
            Assert.Equal(MissionVerdict43.Taken, back.Claim(MissionSlot43.Shared, 2, "Bo"));
            // Each refusal verdict maps to a fixed localisation token that the server sends.
            Assert.Equal("$vg_msg_p43b3_job_taken", Missions43b.RefusalToken(MissionVerdict43.Taken));
        }

        [Fact]
        public void PlaceStatesFollowTheirEventsAndStoredValues()
        {
            // Next moves a state on by an event, and StateOf turns the stored int back into a
            // state. Each step is checked through that round trip.
            PlaceState43 s = Takeover43b.Next(PlaceState43.Peopled, PlaceEvent43.AllDead);
            Assert.Equal(PlaceState43.TakenOver, s);
            Assert.Equal(PlaceState43.TakenOver, Takeover43b.StateOf((int)s));
            s = Takeover43b.Next(s, PlaceEvent43.TotemBroken);
            Assert.Equal(PlaceState43.Freed, Takeover43b.StateOf((int)s));
            // Repopulated leads from Freed back to Peopled.
            Assert.Equal(PlaceState43.Peopled, Takeover43b.Next(s, PlaceEvent43.Repopulated));
            // The raiders' totem carries Empty, which reads as no place state of its own.
            Assert.Equal(PlaceState43.Peopled, Takeover43b.StateOf((int)PlaceState43.Empty));
        }

        [Fact]
        public void SettlementWordsTheTakeoverDoesNotOwnFallThrough()
        {
            // Words the takeover does not own parse to None, so other handlers can take them. The
            // tp command reads its number into the first out value.
            Assert.Equal(SettlementCommand43b.None, Takeover43b.ParseCommand(new[] { "settlement", "spawn" }, out _, out _));
            Assert.Equal(SettlementCommand43b.Tp, Takeover43b.ParseCommand(new[] { "settlement", "tp", "2" }, out int n, out _));
            Assert.Equal(2, n);
        }

        // A trip from forming to home, step by step as the director steps it.
        [Fact]
        public void CaravanTripRunsThroughItsPhases()
        {
            // FormUntil 5 keeps the trip forming until the time passes 5. The path runs 100 units
            // along X.
            var t = new CaravanTrip54 { FormUntil = 5 };
            t.Path.Add(new Pt54(0f, 0f));
            t.Path.Add(new Pt54(100f, 0f));

            // At time 1 nothing happens, and at 6 the trip departs. With the larger fourth
            // argument it arrives at 8 and enters Selling. It is still selling at 20 and leaves
            // the destination at 40.
            Assert.Equal(TripEvent54.None, Caravans54_2.Advance(t, 1, 1f, 10f, false, 30f));
            Assert.Equal(TripEvent54.Departed, Caravans54_2.Advance(t, 6, 1f, 10f, false, 30f));
            Assert.Equal(TripEvent54.None, Caravans54_2.Advance(t, 7, 1f, 50f, false, 30f));
            Assert.Equal(TripEvent54.Arrived, Caravans54_2.Advance(t, 8, 1f, 50f, false, 30f));
            Assert.Equal(TripPhase54.Selling, t.Phase);
            Assert.Equal(TripEvent54.None, Caravans54_2.Advance(t, 20, 1f, 50f, false, 30f));
            Assert.Equal(TripEvent54.LeftDest, Caravans54_2.Advance(t, 40, 1f, 50f, false, 30f));

            // Pack_ and Unpack keep the phase, so a trip restored while returning still ends with
            // CameHome and is then no longer Active.
            CaravanTrip54 saved = CaravanTrip54.Unpack(t.Pack_());
            Assert.Equal(TripPhase54.Returning, saved.Phase);
            Assert.Equal(TripEvent54.CameHome, Caravans54_2.Advance(saved, 41, 1f, 200f, false, 30f));
            Assert.False(saved.Active);
        }

        // The director's start check: a peopled home with a trader and free people sends a caravan.
        [Fact]
        public void CaravanDirectorStartsATripFromAPeopledHome()
        {
            var w = new FlatWorld();
            w.Places.Add(new CaravanPlace54 { Id = 1, Kind = PlaceKind43.MeadowsVillage, Site = "home" });
            w.Places.Add(new CaravanPlace54 { Id = 2, Kind = PlaceKind43.VvTown, X = 300f, Site = "dest" });
            var director = new CaravanDirector54();

            // Chance 1 and a Random of 0 make the start roll pass, and no pack animal is asked
            // for.
            director.Tick(w, new CaravanSettings54 { Chance = 1f, PackAnimal = false });

            CaravanTrip54 t = Assert.Single(director.Trips);
            Assert.Equal(TripPhase54.Forming, t.Phase);
            // The only other place, id 2, becomes the destination, and the forming trip is saved
            // under home id 1.
            Assert.Equal(2, t.DestId);
            Assert.Equal(TripPhase54.Forming, CaravanTrip54.Unpack(w.Saved[1]).Phase);
        }

        /// <summary>
        /// An in-memory world with a fixed time, ground at 35 above water at 30, a player 10 units
        /// away, and a trader and three free people at every place. Its other callbacks do nothing.
        /// </summary>
        private sealed class FlatWorld : ICaravanWorld54
        {
            public readonly List<CaravanPlace54> Places = new List<CaravanPlace54>();
            public readonly Dictionary<long, string> Saved = new Dictionary<long, string>();
            public double Now => 5000;
            public float WaterLevel => 30f;
            public double Random() => 0.0;
            IList<CaravanPlace54> ICaravanWorld54.Places() => Places;
            public float NearestPlayer(float x, float z) => 10f;
            public float PlayerDistance(long player, float x, float z) => 10f;
            public float Height(float x, float z) => 35f;
            public IList<Street54> Streets(CaravanPlace54 p) => new List<Street54>();
            /// <summary>
            /// A last trip far in the past keeps any recent trip from holding the start back.
            /// </summary>
            public double LastTrip(CaravanPlace54 p) => -1e9;
            public void SetLastTrip(CaravanPlace54 p, double now) { }
            /// <summary>
            /// Save stores each packed trip under its home id so the test can unpack it.
            /// </summary>
            public void Save(long homeId, string packed) => Saved[homeId] = packed;
            public bool HasTrader(CaravanPlace54 p) => true;
            public void SetAway(CaravanPlace54 home, long tripId) { }
            /// <summary>
            /// Returns up to three ids, never more than the max asked for.
            /// </summary>
            public List<string> FreePeople(CaravanPlace54 p, int max) => new List<string> { "a", "b", "c" }.GetRange(0, Math.Min(3, max));
            public bool HasSeer(CaravanPlace54 p) => false;
            public int BiomeOf(CaravanPlace54 p) => 0;
            public TradeStock43 StockOf(CaravanPlace54 p) => null;
            public string SpawnPack(CaravanPlace54 home, long tripId) => "";
            public List<string> SpawnRaiders(float x, float z, int count, long tripId) => new List<string>();
            public int RaidersAlive(IList<string> ids) => 0;
            public void Despawn(string id) { }
            public bool Alive(string id) => true;
            public bool Simulated(string id) => false;
            public float DistanceTo(string id, float x, float z) => 0f;
            public void MoveTo(string id, float x, float z, bool simulated) { }
            public void SetTravel(string id, long tripId, int courierState, float fromX, float fromZ, float toX, float toZ) { }
            public void Release(string id) { }
            public void Warn(CaravanPlace54 p, string token) { }
            public void MessageNear(float x, float z, float radius, string token) { }
            public void History(long placeId, string token, params string[] args) { }
            public void PayEscort(long player, int coins, int standing, long homeId, PlaceKind43 destKind) { }
            public void EscortFailed(long player, PlaceKind43 destKind) { }
            public void Log(string line) { }
        }

        [Fact]
        public void WorkJobIsWatchedOnlyWhileOpenWithATaker()
        {
            var j = new WorkJob55_3 { Id = 3, Kind = WorkJobKind55_3.Bring, Item = "Wood", Count = 10, State = WorkJobState55_3.Scheduled };
            // Watched reads the packed form: a scheduled job with no takers is not watched, and
            // one taker makes it watched.
            Assert.False(WorkJob55_3.Watched(j.Pack()));
            j.Takers.Add(42);
            Assert.True(WorkJob55_3.Watched(j.Pack()));

            WorkJob55_3 back = WorkJob55_3.Unpack(j.Pack());
            Assert.Equal(WorkJobKind55_3.Bring, back.Kind);
            // Setting Done closes the job, and a closed job is not watched even with a taker.
            back.State = WorkJobState55_3.Done;
            Assert.True(back.Closed);
            Assert.False(WorkJob55_3.Watched(back.Pack()));
            Assert.Equal("$vg_l553_msg_other", WorkJobs55_3.EndToken(WorkJobEnd55_3.DoneByOther));
        }

        // The needs delivery the server hands on: an accepted plan fills the store.
        [Fact]
        public void NeedsDeliveryFillsTheVillageStore()
        {
            // VillageLife54 keeps static state, so each test resets it first and last.
            VillageLife54.ResetForTests();
            // HeartSite rounds the position to whole units: 120.4, -33.6 gives 120, -34.
            string site = VillageLife54.HeartSite(120.4f, -33.6f);
            Assert.True(VillageLife54.SitePosition(site, out float x, out float z));
            Assert.Equal(120f, x);
            Assert.Equal(-34f, z);

            // Cooked meat counts as food. All five are taken, and the food value returned equals
            // what the store then holds.
            NeedsVerdict54 v = VillageLife54.Deliver(site, new Dictionary<string, int> { { "CookedMeat", 5 } },
                out Dictionary<string, int> taken, out float food, out _, out _, out _);
            Assert.Equal(NeedsVerdict54.Ok, v);
            Assert.Equal(5, taken["CookedMeat"]);
            Assert.Equal(food, VillageLife54.Stored(site, "food"));
            // Stone meets no need, so nothing is taken and the verdict is Nothing.
            Assert.Equal(NeedsVerdict54.Nothing, VillageLife54.Deliver(site, new Dictionary<string, int> { { "Stone", 5 } },
                out _, out _, out _, out _, out _));
            VillageLife54.ResetForTests();
        }

        [Fact]
        public void NeedsStorePackedAndSavedIsNotAddedAgainOnLoad()
        {
            VillageLife54.ResetForTests();
            string site = VillageLife54.HeartSite(120f, -34f);
            string saved = null;
            // Loader returns saved, which stays null until Pack sets it. After that, a load must
            // not add the packed food on top of the delivery already held.
            VillageLife54.Loader = s => saved;
            VillageLife54.Deliver(site, new Dictionary<string, int> { { "CookedMeat", 5 } },
                out _, out float food, out _, out _, out _);
            saved = VillageLife54.Pack(site);
            Assert.Equal(food, VillageLife54.Stored(site, "food"));
            VillageLife54.ResetForTests();
        }

        [Fact]
        public void UpgradeMaterialsParseAndRefuseBrokenEntries()
        {
            var errors = new List<string>();
            // Entries are split on commas with spaces trimmed. An entry with no count or a
            // negative count goes into errors as written, which leaves Stone 60 and Wood 30.
            List<UpgradeNeed53_2> needs = Houses53_2.ParseNeeds("Stone:60, Wood:30,Iron,Tar:-1", errors);
            Assert.Equal(2, needs.Count);
            Assert.Equal("Wood", needs[1].Item);
            Assert.Equal(30, needs[1].Left);
            Assert.Equal(new[] { "Iron", "Tar:-1" }, errors);

            // A delivery takes only what is still wanted and pays the share those units earn.
            var job = new UpgradeJob53_2 { ToTier = 1, CoinsTotal = 90, StandingTotal = 9 };
            job.Needs.AddRange(needs);
            Assert.Equal(UpgradeVerdict53_2.Ok, Houses53_2.CheckDeliver(true, 4f, true, job));
            Assert.Equal(UpgradeVerdict53_2.Ok, Houses53_2.Deliver(job, new Dictionary<string, int> { { "Stone", 100 } },
                out Dictionary<string, int> taken, out int coins, out int standing));
            Assert.Equal(60, taken["Stone"]);
            Assert.Equal(60, coins);
            Assert.Equal(6, standing);
            // Stone is already filled, so delivering more Stone gives Nothing.
            Assert.Equal(UpgradeVerdict53_2.Nothing, Houses53_2.Deliver(job, new Dictionary<string, int> { { "Stone", 5 } },
                out _, out _, out _));
            // The last 30 Wood fill the job and pay the remaining 30 coins. CheckDeliver then
            // refuses the full job as NoJob.
            Houses53_2.Deliver(job, new Dictionary<string, int> { { "Wood", 30 } }, out _, out coins, out _);
            Assert.Equal(30, coins);
            Assert.True(job.Full);
            Assert.Equal(UpgradeVerdict53_2.NoJob, Houses53_2.CheckDeliver(true, 4f, true, job));
        }

        // A stationary piece re-added as a mover at the same spot is held to the mover reach at once.
        [Fact]
        public void CachedSearchSeesAPieceTurnedMover()
        {
            var index = new SearchIndex44<Piece44>(32f);
            var chest = new Piece44 { Id = 1, Kind = SearchKind44.Container, X = 10f };
            index.Add(chest, SearchKind44.Container, 10f, 0f, 0f);
            // The chest is 10 units away, which is outside the reach of 5 and inside the reach of
            // 20. While it is stationary, the cached search does not find it.
            Assert.Empty(index.Cached(SearchKind44.Container, 0f, 0f, 0f, 5f, 20f));
            // Adding the same piece again with the mover flag changes what the cached search
            // returns, with no separate call needed to refresh it.
            index.Add(chest, SearchKind44.Container, 10f, 0f, 0f, true);
            Assert.Equal(new[] { chest }, index.Cached(SearchKind44.Container, 0f, 0f, 0f, 5f, 20f));
        }
    }
}
