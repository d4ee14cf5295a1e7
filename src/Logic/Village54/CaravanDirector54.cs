/*
 * Runs caravan trips between settlements, once per Tick. On the first Tick, Load rebuilds trips
 * from the strings saved on each place. After that, each trip is stepped at a rate set by how near
 * the closest player is, and StepTrip collects the events that Caravans54_2 reports. Handle turns
 * those events into world effects, and ended trips are then dropped. Last, CheckStarts looks for
 * new trips and goods shipments. Due times are kept per trip id (_nextStep, _savedAt) and per
 * place id (_nextCheck). Reset clears everything, so the next Tick loads again from the saved
 * places.
 */
using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54 {
    public sealed class CaravanDirector54 {
        /// <summary>
        /// Holds the running trips; a trip that ends during a Tick stays here until the RemoveAll
        /// at the end of that Tick's stepping.
        /// </summary>
        public readonly List<CaravanTrip54> Trips = new List<CaravanTrip54>();
        /// <summary>
        /// Keyed by place Id: the world time before which CheckStarts skips that place.
        /// </summary>
        readonly Dictionary<long, double> _nextCheck = new Dictionary<long, double>();
        /// <summary>
        /// Keyed by trip Id: the world time before which StepTrip does nothing for that trip.
        /// </summary>
        readonly Dictionary<long, double> _nextStep = new Dictionary<long, double>();
        /// <summary>
        /// Keyed by trip Id: when the trip was last saved, so a running trip with no events is
        /// still saved at least every 30 seconds.
        /// </summary>
        readonly Dictionary<long, double> _savedAt = new Dictionary<long, double>();
        /// <summary>
        /// Makes Load run only once, until Reset clears it.
        /// </summary>
        bool _loaded;
        public readonly ZaltaVel.Logic.Village55.PackWatch55 Packs = new ZaltaVel.Logic.Village55.PackWatch55();
        public int Steps, Checks, Skipped, GoodsSent;
        public void Reset() { Trips.Clear(); _nextCheck.Clear(); _nextStep.Clear(); _savedAt.Clear(); _loaded = false; Steps = Checks = Skipped = GoodsSent = 0; Packs.Reset(); }
        /// <summary>
        /// Returns the first active trip whose home is homeId, or null; Load and CheckStarts use
        /// this to keep one trip per home.
        /// </summary>
        public CaravanTrip54 TripOf(long homeId) { return Trips.Find(delegate(CaravanTrip54 t) { return t.HomeId == homeId && t.Active; }); }
        /// <summary>
        /// A saved string that fails to unpack but is not empty is overwritten with "". Inactive
        /// trips, trips whose HomeId differs from the place holding them, and second trips for the
        /// same home are ignored.
        /// </summary>
        void Load(ICaravanWorld54 w) {
            if (_loaded) return; _loaded = true;
            var places = w.Places();
            foreach (var p in places) {
                var t = CaravanTrip54.Unpack(p.Saved);
                if (t == null) { if (!string.IsNullOrEmpty(p.Saved)) w.Save(p.Id, ""); continue; }
                if (!t.Active || t.HomeId != p.Id || TripOf(p.Id) != null) continue;
                Trips.Add(t);
            }
        }
        /// <summary>
        /// Gives the smallest player distance to the caravan's current spot, its home or its
        /// destination. The current spot is the point along the path while on the road, the
        /// destination while selling, and home otherwise.
        /// </summary>
        float Nearest(ICaravanWorld54 w, CaravanTrip54 t) {
            var pt = t.OnRoad ? Caravans54_2.TripPoint(t, t.Progress)
                : t.Phase == TripPhase54.Selling ? new Pt54(t.DestX, t.DestZ) : new Pt54(t.HomeX, t.HomeZ);
            return Math.Min(Math.Min(w.NearestPlayer(pt.X, pt.Z), w.NearestPlayer(t.HomeX, t.HomeZ)), w.NearestPlayer(t.DestX, t.DestZ));
        }
        public void Tick(ICaravanWorld54 w, CaravanSettings54 s) {
            if (w == null || s == null) return;
            Load(w); double now = w.Now;
            // Steps a copy of the list; Handle reads the trip's state during its final step, so
            // ended trips are only removed afterwards.
            var i = Trips.ToArray();
            foreach (var t in i) StepTrip(w, s, t, now);
            Trips.RemoveAll(delegate(CaravanTrip54 t) { return !t.Active; });
            // Running trips keep stepping when s.On is false; only new starts stop.
            if (s.On) CheckStarts(w, s, now);
            // When the world also implements ILootWorld57 and has a Carry, it is ticked after the
            // caravans.
            var c = w as ZaltaVel.Logic.Village57.ILootWorld57;
            if (c != null && c.Carry != null) c.Carry.Tick(c);
        }
        void StepTrip(ICaravanWorld54 w, CaravanSettings54 s, CaravanTrip54 t, double now) {
            // The interval grows or stops with player distance. When it is not positive the trip
            // pauses, but LastStep still moves to now, so the first dt after the pause does not
            // include the paused time.
            float iv = VillageLife54.TickSeconds(2f, Nearest(w, t));
            if (iv <= 0f) { t.LastStep = now; return; }
            double due; if (_nextStep.TryGetValue(t.Id, out due) && now < due) return;
            _nextStep[t.Id] = now + iv; Steps++;
            // On the first step LastStep is NaN, so the interval itself is used as the elapsed
            // time; otherwise the real gap since the last step goes through StepDt.
            float dt = Caravans54_2.StepDt(double.IsNaN(t.LastStep) ? iv : now - t.LastStep); t.LastStep = now;
            var ev = new List<TripEvent54>();
            // A forming trip counts as alive whatever its leader's state. Once it has left, a dead
            // leader yields only the Lose event, and the pack event and movement are skipped.
            bool alive = t.Phase == TripPhase54.Forming || w.Alive(t.Leader);
            var pack = Packs.Step(w, s, t, alive);
            if (!alive) ev.Add(Caravans54_2.Lose(t));
            else {
                if (pack != TripEvent54.None) ev.Add(pack);
                // Drops dead followers; the leader stays in Members even if dead.
                t.Members.RemoveAll(delegate (string m) { return m != t.Leader && !w.Alive(m); });
                if (t.Raid == RaidState54.Fighting) {
                    int left = w.RaidersAlive(t.Raiders);
                    // Cargo is read before ResolveFight is called, and only when raiders remain
                    // and the raid time is up; it is handed to ToCamp if the fight ends in Robbed.
                    var cargo = left > 0 && now >= t.RaidUntil ? ZaltaVel.Logic.Village57.RaidLoot57.CargoOf(w, s, t) : null;
                    var f = Caravans54_2.ResolveFight(t, left, now);
                    if (f == TripEvent54.Robbed) ZaltaVel.Logic.Village57.RaidLoot57.ToCamp(w, t, cargo);
                    if (f != TripEvent54.None) ev.Add(f);
                }
                // Written as a separate check, not an else, so a fight resolved in this step lets
                // the caravan move in the same step.
                if (t.Raid != RaidState54.Fighting) {
                    bool here = w.Simulated(t.Leader);
                    var at = Caravans54_2.TripPoint(t, t.Progress);
                    bool hold = false;
                    // Only a simulated leader on the road can hold the caravan, and only when it
                    // is behind its walk target and Hold allows it for its distance to the trip
                    // point and HoldSeconds.
                    if (t.OnRoad && here) {
                        var target = Caravans54_2.WalkTarget(t, t.Progress);
                        bool behind = Caravans54_2.Behind(w.DistanceTo(t.Leader, target.X, target.Z),
                            Caravans54_2.Flat(at.X, at.Z, target.X, target.Z));
                        hold = behind && Caravans54_2.Hold(here, w.DistanceTo(t.Leader, at.X, at.Z), t.HoldSeconds);
                    }
                    var e = Caravans54_2.Advance(t, now, dt, s.Speed, hold, s.StaySeconds);
                    if (e == TripEvent54.RaidReached) {
                        var at2 = Caravans54_2.TripPoint(t, t.Progress);
                        // With a player within 100 and the leader simulated, the raid is held for
                        // play and no cargo is taken. Otherwise the cargo is read first and
                        // dropped at the raid point through Straight.
                        bool hold2 = w.NearestPlayer(at2.X, at2.Z) <= 100f && w.Simulated(t.Leader);
                        var cargo = hold2 ? null : ZaltaVel.Logic.Village57.RaidLoot57.CargoOf(w, s, t);
                        ev.Add(Caravans54_2.RaidReached(t, hold2, now, s.RaidSeconds));
                        if (!hold2 && cargo != null) ZaltaVel.Logic.Village57.RaidLoot57.Straight(w, t, cargo, at2.X, at2.Z);
                    } else if (e != TripEvent54.None) ev.Add(e);
                }
            }
            foreach (var e in ev) Handle(w, s, t, e, now);
            if (t.Active) Place(w, t);
            // A save happens when there were events, when the trip has ended (it then saves "" and
            // forgets its save time), when it was never saved, or when 30 seconds have passed.
            double since; if (ev.Count > 0 || !t.Active || !_savedAt.TryGetValue(t.Id, out since) || now - since >= 30.0) {
                w.Save(t.HomeId, t.Active ? t.Pack_() : "");
                if (t.Active) _savedAt[t.Id] = now; else _savedAt.Remove(t.Id);
            }
        }
        /// <summary>
        /// Linear search over the world's places; returns null when no place has that id.
        /// </summary>
        CaravanPlace54 PlaceById(ICaravanWorld54 w, long id) {
            foreach (var p in w.Places()) if (p.Id == id) return p;
            return null;
        }
        /// <summary>
        /// Looks up the home place, which may be null, and applies the contract effects first; then
        /// it performs the world side of the event.
        /// </summary>
        void Handle(ICaravanWorld54 w, CaravanSettings54 s, CaravanTrip54 t, TripEvent54 e, double now) {
            var home = PlaceById(w, t.HomeId);
            string destToken = Takeover43b.KindToken(t.DestKind);
            string homeToken = Takeover43b.KindToken(t.HomeKind);
            Caravans54_2.ApplyContract(t, e, s);
            switch (e) {
                case TripEvent54.Departed:
                    if (home != null) w.SetAway(home, t.Id);
                    foreach (var m in t.Members) w.SetTravel(m, t.Id, 1, t.HomeX, t.HomeZ, t.DestX, t.DestZ);
                    w.History(t.HomeId, "$vg_l534_hist_l542_left", destToken);
                    w.Log($"caravan {t.Id}: left {t.Home} for {t.Dest} ({t.Members.Count} people, {Caravans54_2.Length(t.Path):0} m, raid {t.Raid})");
                    break;
                case TripEvent54.Arrived: {
                    var dest = PlaceById(w, t.DestId);
                    // A gift of guest goods is made only when the home is found and the
                    // destination is not a VvTown.
                    string gift = home != null && t.DestKind != PlaceKind43.VvTown ? Stalls99.GuestGoods(w.StockOf(home), t.Id) : "";
                    if (dest != null && gift.Length > 0)
                        VillageLife54.AddTraderStock(t.Dest, gift, Math.Max(1, s.StockCount), "caravan visit");
                    if (dest != null) t.Bought = Caravans54_2.ChooseBought(w.StockOf(dest), w.Random());
                    // BoughtCount is 0 when nothing was bought, and otherwise StockCount with a
                    // floor of 1.
                    t.BoughtCount = string.IsNullOrEmpty(t.Bought) ? 0 : Math.Max(1, s.StockCount);
                    w.History(t.DestId, "$vg_l534_hist_l542_visitor", homeToken);
                    // Escorts chosen by EscortsToPay are paid and the rest fail. EscortClosed is
                    // then set, so a later FailEscorts call does nothing.
                    var paid = Caravans54_2.EscortsToPay(t, delegate (long pid) { return w.PlayerDistance(pid, t.DestX, t.DestZ); });
                    foreach (var pid in t.Escorts)
                        if (paid.Contains(pid)) w.PayEscort(pid, s.EscortCoins, s.EscortStanding, t.HomeId, t.DestKind);
                        else w.EscortFailed(pid, t.DestKind);
                    t.EscortClosed = true;
                    w.Log($"caravan {t.Id}: arrived at {t.Dest}; {paid.Count}/{t.Escorts.Count} escort(s) paid");
                    break;
                }
                case TripEvent54.LeftDest:
                    if (!string.IsNullOrEmpty(t.Visitor)) { w.Despawn(t.Visitor); t.Visitor = ""; }
                    foreach (var m in t.Members) w.SetTravel(m, t.Id, 2, t.HomeX, t.HomeZ, t.DestX, t.DestZ);
                    break;
                case TripEvent54.RaidStarted: {
                    var pt = Caravans54_2.TripPoint(t, t.Progress);
                    // Replaces any previous raiders; at least one is spawned even if RaidSize is 0
                    // or less.
                    t.Raiders.Clear();
                    t.Raiders.AddRange(w.SpawnRaiders(pt.X, pt.Z, Math.Max(1, s.RaidSize), t.Id));
                    w.MessageNear(pt.X, pt.Z, 100f, "$vg_l542_msg_raid");
                    w.Log($"caravan {t.Id}: Bloodreavers attack on the road ({t.Raiders.Count})");
                    break;
                }
                case TripEvent54.Repelled:
                    t.Raiders.Clear();
                    w.History(t.HomeId, "$vg_l534_hist_l542_repelled");
                    break;
                case TripEvent54.Robbed:
                    foreach (var x in t.Raiders) w.Despawn(x);
                    t.Raiders.Clear();
                    foreach (var m in t.Members) w.SetTravel(m, t.Id, 2, t.HomeX, t.HomeZ, t.DestX, t.DestZ);
                    FailEscorts(w, t);
                    w.History(t.HomeId, t.ToCamp57 ? "$vg_l534_hist_l57_carried" : "$vg_l534_hist_l542_raided");
                    w.Log($"caravan {t.Id}: robbed by Bloodreavers{(t.ToCamp57 ? "; the goods go to their camp" : "")}");
                    // ToCamp57 is cleared only after the history key and log line have read it.
                    t.ToCamp57 = false;
                    break;
                case TripEvent54.PackKilled: {
                    foreach (var m in t.Members) w.SetTravel(m, t.Id, 2, t.HomeX, t.HomeZ, t.DestX, t.DestZ);
                    FailEscorts(w, t);
                    w.History(t.HomeId, "$vg_l534_hist_l556_calf");
                    var at = Caravans54_2.TripPoint(t, t.Progress);
                    w.MessageNear(at.X, at.Z, 100f, "$vg_l556_msg_calf");
                    break;
                }
                case TripEvent54.CameHome:
                    End(w, t, home);
                    w.History(t.HomeId, "$vg_l534_hist_l542_back", destToken);
                    w.Log($"caravan {t.Id}: home{(t.Robbed ? " (robbed)" : "")}");
                    break;
                case TripEvent54.Lost:
                    End(w, t, home);
                    FailEscorts(w, t);
                    w.History(t.HomeId, "$vg_l534_hist_l542_lost");
                    w.Log($"caravan {t.Id}: lost" + (t.Robbed ? " (robbed)" : ""));
                    break;
            }
        }
        /// <summary>
        /// Fails all escorts once per trip, guarded by EscortClosed.
        /// </summary>
        static void FailEscorts(ICaravanWorld54 w, CaravanTrip54 t) {
            if (t.EscortClosed) return; t.EscortClosed = true;
            foreach (var pid in t.Escorts) w.EscortFailed(pid, t.DestKind);
        }
        /// <summary>
        /// Frees everything the trip holds. The home's away marker is set back to 0, the visitor,
        /// pack animal and raiders are despawned, and members still alive are released. The trip's
        /// step time and pack watch are also dropped.
        /// </summary>
        void End(ICaravanWorld54 w, CaravanTrip54 t, CaravanPlace54 home) {
            if (home != null) w.SetAway(home, 0);
            if (!string.IsNullOrEmpty(t.Visitor)) { w.Despawn(t.Visitor); t.Visitor = ""; }
            if (!string.IsNullOrEmpty(t.Pack)) { w.Despawn(t.Pack); t.Pack = ""; }
            foreach (var id in t.Raiders) w.Despawn(id);
            t.Raiders.Clear();
            foreach (var id in t.Members) if (w.Alive(id)) w.Release(id);
            _nextStep.Remove(t.Id);
            Packs.Forget(t.Id);
        }
        /// <summary>
        /// Lines up the members, then the pack animal. Each one stands 3 units further back along
        /// the route by index, with a floor of 0. At Progress 10, index 2 stands at 4 and index 4
        /// at 0. At home or the destination they stand side by side, 2 + 1.5·index along X and 3
        /// along Z from the place point.
        /// </summary>
        static void Place(ICaravanWorld54 w, CaravanTrip54 t) {
            var all = new List<string>(t.Members);
            if (!string.IsNullOrEmpty(t.Pack)) all.Add(t.Pack);
            for (int i = 0; i < all.Count; i++) {
                var id = all[i]; bool sim = w.Simulated(id);
                float back = Math.Max(0f, t.Progress - 3f * i); Pt54 at;
                if (t.OnRoad) at = sim ? Caravans54_2.WalkTarget(t, back) : Caravans54_2.TripPoint(t, back);
                else if (t.Phase == TripPhase54.Selling) at = new Pt54(t.DestX + 2f + 1.5f * i, t.DestZ + 3f);
                else at = new Pt54(t.HomeX + 2f + 1.5f * i, t.HomeZ + 3f);
                w.MoveTo(id, at.X, at.Z, sim);
            }
        }
        void CheckStarts(ICaravanWorld54 w, CaravanSettings54 s, double now) {
            // Last-trip times use the world's real clock when it provides IRealClock54; the
            // per-place check schedule still uses now.
            double real = w is IRealClock54 real2 ? real2.RealNow : now;
            var places = w.Places();
            HashSet<long> headed = null;
            foreach (var p in places) {
                if (p == null || p.Town || !Places43b.HasPeople(p.Kind)) continue;
                // Same distance throttling as trips, with a 60 second base; a non-positive
                // interval skips the place.
                float iv = VillageLife54.TickSeconds(60f, w.NearestPlayer(p.X, p.Z));
                if (iv <= 0f) continue;
                double due; if (_nextCheck.TryGetValue(p.Id, out due) && now < due) continue;
                _nextCheck[p.Id] = now + iv; Checks++;
                // The number of free people asked for is 1 plus Couriers clamped to 1..2, so 2 or
                // 3. Start takes the same count.
                var v = Caravans54_2.CheckStart(s, real, w.LastTrip(p), OnRoad(w), TripOf(p.Id) != null,
                    p.Running, w.HasTrader(p), w.FreePeople(p, 1 + Math.Max(1, Math.Min(2, s.Couriers))).Count, w.Random());
                // A refused start may still ship goods alone when the verdict is goods-only, with
                // probability s.Chance. The last-trip time is stamped only if the goods were sent.
                if (v != StartVerdict54.Ok) {
                    if (Caravans54_2.GoodsOnly(v) && GoodsWorld(w, s, p) != null && w.Random() < s.Chance
                        && SendGoods(w, s, p, null)) w.SetLastTrip(p, real);
                    continue;
                }
                // Built once per call from the destinations of active trips, then grows as trips
                // start in this loop; ChooseDest receives it.
                if (headed == null) { headed = new HashSet<long>(); foreach (var t in Trips) if (t.Active) headed.Add(t.DestId); }
                var dest = Caravans54_2.ChooseDest(p, places, s.Range, headed, w.Random());
                // With no destination or no land route, goods are sent alone if possible, the
                // last-trip time is still stamped, and Skipped is counted.
                if (dest == null) { SendGoods(w, s, p, null); w.SetLastTrip(p, real); Skipped++; continue; }
                float rf, rt;
                var path = Caravans54_2.Route(p, w.Streets(p), dest, w.Streets(dest), w.Height, w.WaterLevel, s.MaxSlope, out rf, out rt);
                if (path == null) { SendGoods(w, s, p, null); w.SetLastTrip(p, real); Skipped++; w.Log("caravan: no way over land from " + p.Site + " to " + dest.Site + "; the trip is skipped"); continue; }
                Start(w, s, p, dest, path, rf, rt, now);
                w.SetLastTrip(p, real);
                SendGoods(w, s, p, dest);
                headed.Add(dest.Id);
            }
        }
        /// <summary>
        /// Combines active people trips with goods shipments on the road, using 0 for goods when
        /// the world lacks IGoodsCaravanWorld54.
        /// </summary>
        int OnRoad(ICaravanWorld54 w) { int people = Caravans54_2.ActiveCount(Trips); var g = w as IGoodsCaravanWorld54; return Caravans54_2.RoadCount(people, g != null ? g.GoodsOnRoad() : 0); }
        /// <summary>
        /// Returns the goods-capable world only when GoodsReady allows it for this home and its
        /// nearest player; otherwise null.
        /// </summary>
        static IGoodsCaravanWorld54 GoodsWorld(ICaravanWorld54 w, CaravanSettings54 s, CaravanPlace54 home) {
            var gw = w as IGoodsCaravanWorld54;
            return gw != null && Caravans54_2.GoodsReady(s, home, w.NearestPlayer(home.X, home.Z)) ? gw : null;
        }
        /// <summary>
        /// Returns true only when the world accepted the shipment; a null dest means the goods
        /// travel without a trader.
        /// </summary>
        bool SendGoods(ICaravanWorld54 w, CaravanSettings54 s, CaravanPlace54 home, CaravanPlace54 dest) {
            var gw = GoodsWorld(w, s, home);
            if (gw == null || !gw.SendGoods(home, dest, s)) return false;
            GoodsSent++; w.Log("caravan: goods from " + home.Site + (dest != null ? " with the trader to " + dest.Site : "")); return true;
        }
        public CaravanTrip54 Start(ICaravanWorld54 w, CaravanSettings54 s, CaravanPlace54 home, CaravanPlace54 dest,
            List<Pt54> path, float roadFrom, float roadTo, double now) {
            // The id is home.Id·31 XOR the rounded now·10, because * binds tighter than ^. For
            // home 5 at now 12.34 that is 155 ^ 123 = 224. A result of 0 is replaced by 1.
            var t = new CaravanTrip54 { Id = home.Id * 31L ^ (long)Math.Round(now * 10), HomeId = home.Id, DestId = dest.Id,
                Home = home.Site ?? "", Dest = dest.Site ?? "", HomeKind = home.Kind, DestKind = dest.Kind,
                HomeX = home.X, HomeZ = home.Z, DestX = dest.X, DestZ = dest.Z, Phase = TripPhase54.Forming,
                FormUntil = now + Math.Max(0f, s.FormSeconds), RoadFrom = roadFrom, RoadTo = roadTo,
                HomeBiome = w.BiomeOf(home), LastStep = now };
            if (t.Id == 0) t.Id = 1;
            t.Path.AddRange(path);
            t.Members.AddRange(w.FreePeople(home, 1 + Math.Max(1, Math.Min(2, s.Couriers))));
            if (s.PackAnimal) t.Pack = w.SpawnPack(home, t.Id) ?? "";
            Caravans54_2.PlanRaid(t, s.RaidChance, w.Random(), w.Random(), w.Random());
            foreach (var id in t.Members) w.SetTravel(id, t.Id, 0, t.HomeX, t.HomeZ, t.DestX, t.DestZ);
            // CheckStarts stamps the last-trip time again with the real clock after this call
            // returns.
            w.SetLastTrip(home, now);
            Trips.Add(t);
            if (t.Raid == RaidState54.Planned && w.HasSeer(home)) w.Warn(home, "$vg_l542_seer_warning");
            // Saved at once, so a trip still forming survives a reload.
            w.Save(home.Id, t.Pack_());
            w.Log($"caravan {t.Id}: forming at {home.Site} for {dest.Site}");
            return t;
        }
        /// <summary>
        /// Checks the place's current trip through CheckTake, using 4 as the escort limit when no
        /// settings are given. On Ok the player is added and the trip is saved at once.
        /// </summary>
        public EscortVerdict54 TakeEscort(ICaravanWorld54 w, bool boardExists, CaravanPlace54 place, float distance,
            bool shunned, long player, CaravanSettings54 s) {
            var t = place != null ? TripOf(place.Id) : null;
            var v = Caravans54_2.CheckTake(boardExists, place != null, distance, shunned, t, player,
                s != null ? s.MaxEscorts : 4);
            if (v != EscortVerdict54.Ok) return v;
            t.Escorts.Add(player); w.Save(t.HomeId, t.Pack_()); return v;
        }
    }
}
