using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    /// <summary>
    /// The pure shape of the road. The leader's path between two settlements, how far along it is an
    /// hour in, and the point next to that one that the settlers walking it are walking towards.
    /// <para>
    /// No game object in here, so the arithmetic is tested without a server running. What it decides
    /// is what every other machine sees - a trader standing half a kilometre from any settlement is
    /// this function's answer - so it is written to do exactly what it says and nothing more.
    /// </para>
    /// </summary>
    public static class Caravans54_2
    {
        // ---- wire -------------------------------------------------------------------------------
        // The mod's NetRouter connects by one exact RPC name, so they live here rather than in the
        // wiring. A typo or a rename is a packet nothing is listening for and no error anywhere.
        public const string RpcJob = "VG_L542EscortJob";           // a closed job notice
        public const string RpcTake = "VG_L542EscortTake";         // the taker has walked to the board
        public const string RpcTaken = "VG_L542EscortTaken";       // the server's answer
        public const string RpcPaid = "VG_L542EscortPaid";         // a closed job and what it is worth
        /// <summary>
        /// Every RPC name above must also appear in this list; a name left out is missing for
        /// anything that walks it.
        /// </summary>
        public static readonly string[] Rpcs = { RpcJob, RpcTake, RpcTaken, RpcPaid };

        // ---- ZDO ---------------------------------------------------------------------------------
        // The trip is one blob per living trader, so a load is at most a few hundred bytes and the
        // "record shape" family does not apply to a few flat keys.
        public const string KeyTrip = "vg_l542_trip";
        public const string KeyLast = "vg_l542_last";       // whole-second time of the last departure
        public const string KeyMember = "vg_l542_member";   // which of a size-2 pair walks the way out
        public const string KeyWalk = "vg_l542_walk";       // a two-segment home walk, serialised
        public const string KeyHomeSpot = "vg_l542_home";
        public const string KeyAway = "vg_l542_away";
        public const string KeyVisit = "vg_l542_visit";
        public const string KeyVisitBiome = "vg_l542_vbiome";
        /// <summary>
        /// A new key must be added here as well as above.
        /// </summary>
        public static readonly string[] ZdoKeys =
        {
            KeyTrip, KeyLast, KeyMember, KeyWalk, KeyHomeSpot, KeyAway, KeyVisit, KeyVisitBiome,
        };

        // ---- content ------------------------------------------------------------------------------
        public const string PackPrefab = "VG_PackCalf";     // what walks with the goods and gets cut off

        // ---- tokens -------------------------------------------------------------------------------
        // Settlement history phrases, each in English and Russian (VisitorTokens51R). The removal
        // families recognise these, so a layout's town simulation may shed any of them, and the
        // history-reference test checks that none is left dangling.
        public const string TokHistLeft = "$vg_l534_hist_l542_left";
        public const string TokHistBack = "$vg_l534_hist_l542_back";
        public const string TokHistVisitor = "$vg_l534_hist_l542_visitor";
        public const string TokHistRaided = "$vg_l534_hist_l542_raided";
        public const string TokHistRepelled = "$vg_l534_hist_l542_repelled";
        public const string TokHistLost = "$vg_l534_hist_l542_lost";
        /// <summary>
        /// A new history phrase must be added here too, or the history-reference test does not see
        /// it.
        /// </summary>
        public static readonly string[] HistoryTokens =
        {
            TokHistLeft, TokHistBack, TokHistVisitor, TokHistRaided, TokHistRepelled, TokHistLost,
        };

        public const string TokSeer = "$vg_l542_seer_warning";
        public const string TokRaidNear = "$vg_l542_msg_raid";
        public const string TokAway = "$vg_l542_trader_away";
        public const string TokVisiting = "$vg_l542_trader_visiting";

        // ---- settings -----------------------------------------------------------------------------
        public const string Section = "SettlementCaravans";
        public const float DefaultIntervalMinutes = 60f;
        public const float DefaultChance = 0.5f;
        public const float DefaultRange = 800f;
        public const float DefaultSpeed = 2.5f;
        public const int DefaultMaxOnRoad = 3;
        public const int DefaultRaidSize = 3;
        public const int DefaultCouriers = 2;
        public const int DefaultEscortCoins = 60;
        public const int DefaultEscortStanding = 3;
        public const int DefaultMaxEscorts = 4;
        public const int DefaultStockCount = 6;
        public const float DefaultFormSeconds = 120f;
        public const float DefaultStaySeconds = 900f;       // 15 minutes with the trader visibly open at the far end
        public const float DefaultRaidChance = 0.2f;
        public const float DefaultRaidSeconds = 180f;       // 3 minutes to fight
        public const float DefaultStoreGain = 12f;
        public const float DefaultTradeMood = 4f;
        public const float DefaultVisitMood = 2f;
        public const float DefaultRaidMood = -6f;
        public const float DefaultLostMood = -10f;
        public const float DefaultMaxSlope = 1.2f;          // rise over run between two ground samples

        // ---- pacing --------------------------------------------------------------------------------
        public const float StepSeconds = 2f;                // the leader's clock
        public const float CheckSeconds = 60f;              // how often the server looks at the road
        public const float MaxStepSeconds = 30f;            // one catch-up, so a restart does not lurch anyone
        public const float LiveRange = 100f;
        public const float EscortRange = 60f;               // how close an escort must stay to be paid
        public const float LagMetres = 25f;                 // how far the leader may get ahead before he waits
        public const float MaxHoldSeconds = 120f;           // the most the leader will wait before walking on alone
        public const float WalkAhead = 4f;                  // how far along the path past the leader the walkers aim
        public const float SaveSeconds = 30f;
        public const float Spacing = 3f;
        public const float SampleStep = 8f;                 // the ground is checked this far apart
        public const float WaterMargin = 0.3f;              // how far below the water line the ground may dip
        public const float MaxDetour = 1.8f;                // a road may be this many times the straight line before we call it hopeless
        public const float CentreJoin = 16f;                // a street's end this close to the centre is the centre
        public const float StreetJoin = 6f;                 // two streets that really meet in the layout are the same street here
        /// <summary>
        /// Keep this equal to the Places43b value; ValidDest uses this copy.
        /// </summary>
        public const float MinStopDistance = 60f;           // Settlements43.Places43b.MinStopDistance, repeated
        public const float BoardDistance = 8f;              // close enough to read the notice and stand up from it

        /// <summary>
        /// Shares are tried in this order, narrowest first and alternating sides, and the first
        /// clear route wins. With one waypoint, a share of 0.8 makes the road about 1.89 times the
        /// straight line, so it passes the length cap only on lines under about 11.5 m.
        /// </summary>
        public static readonly float[] DetourShares = { 0.25f, -0.25f, 0.5f, -0.5f, 0.8f, -0.8f };

        // ---- geometry ---------------------------------------------------------------------------

        /// <summary>Ground distance between two points, kept here so the tests do not need Unity.</summary>
        public static float Flat(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Total length of a ground polyline. Ignores y - the trip tracks distance covered, not altitude reached.</summary>
        public static float Length(IList<Pt54> path)
        {
            float total = 0f;
            // Null and single-point paths measure 0.
            if (path == null) return 0f;
            for (int i = 1; i < path.Count; i++)
                total += Flat(path[i - 1].X, path[i - 1].Z, path[i].X, path[i].Z);
            return total;
        }

        /// <summary>The point <paramref name="d"/> metres along the path from its first point, clamped to its ends.</summary>
        public static Pt54 PointAt(IList<Pt54> path, float d)
        {
            if (path == null || path.Count == 0) return new Pt54();
            if (d <= 0f) return new Pt54(path[0].X, path[0].Z);
            for (int i = 1; i < path.Count; i++)
            {
                float seg = Flat(path[i - 1].X, path[i - 1].Z, path[i].X, path[i].Z);
                // The seg > 0 guard skips zero-length segments, so a doubled point never divides
                // by zero and d passes through it unchanged.
                if (d <= seg && seg > 0f)
                {
                    float f = d / seg;
                    return new Pt54(path[i - 1].X + (path[i].X - path[i - 1].X) * f,
                                    path[i - 1].Z + (path[i].Z - path[i - 1].Z) * f);
                }
                d -= seg;
            }
            // Past the end, the point clamps to the last one. For (0,0),(10,0),(10,10): d 15 gives
            // (10,5), and d 30 gives (10,10).
            var last = path[path.Count - 1];
            return new Pt54(last.X, last.Z);
        }

        /// <summary>Where the leader is <paramref name="d"/> metres into the current leg: the return leg walks back along the same road.</summary>
        public static Pt54 TripPoint(CaravanTrip54 t, float d)
        {
            float total = t.Length;
            // The return leg counts progress from the destination. On a 500 m road, 100 m into the
            // return is 400 m along the path from home.
            return PointAt(t.Path, t.Phase == TripPhase54.Returning ? total - d : d);
        }

        /// <summary>The first path point more than <see cref="WalkAhead"/> metres past <paramref name="d"/> on this leg, or the leg's end.</summary>
        public static Pt54 WalkTarget(CaravanTrip54 t, float d)
        {
            // This copies the path, so reversing for the return leg leaves t.Path in
            // home-to-destination order. It needs at least one point, since the last one is
            // indexed.
            var ordered = new List<Pt54>(t.Path);
            if (t.Phase == TripPhase54.Returning) ordered.Reverse();

            // Walk the path for the first point past d + WalkAhead, which is not PointAt(d
            // + WalkAhead): the walkers aim at a real corner of the road, not a point between two.
            float acc = 0f;
            for (int i = 1; i < ordered.Count; i++)
            {
                acc += Flat(ordered[i - 1].X, ordered[i - 1].Z, ordered[i].X, ordered[i].Z);
                // The comparison is strictly greater, so a corner exactly WalkAhead ahead is
                // skipped for the next one.
                if (acc > d + WalkAhead) return new Pt54(ordered[i].X, ordered[i].Z);
            }
            var end = ordered[ordered.Count - 1];
            return new Pt54(end.X, end.Z);
        }

        /// <summary>The streets a layout marks, turned into world coordinates at the settlement's origin and yaw.</summary>
        public static List<Street54> StreetsOf(LayoutFile47 file, float ox, float oz, float oyaw)
        {
            var streets = new List<Street54>();
            if (file == null) return streets;
            foreach (LayoutMarker47 marker in file.Markers)
            {
                // Pos is x, y, z; only x and z are used, and the height is ignored.
                if (marker == null || marker.Type != "street" || marker.Pos == null || marker.Pos.Length < 3) continue;
                Dictionary<string, string> fields = BpHouse51R.Fields(marker.Data);
                string to;
                if (!fields.TryGetValue("to", out to)) continue;
                // "to" is the street's other end as "x,z" in the layout's own frame. It is parsed
                // with the invariant culture, so the machine's locale does not change it. Anything
                // else drops the marker without a word.
                string[] parts = to.Split(',');
                float toX, toZ;
                if (parts.Length != 2
                    || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out toX)
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out toZ)) continue;
                float ax, az, bx, bz;
                VillageRealise51R.ToWorld(ox, oz, oyaw, marker.Pos[0], marker.Pos[2], out ax, out az);
                VillageRealise51R.ToWorld(ox, oz, oyaw, toX, toZ, out bx, out bz);
                string kind;
                streets.Add(new Street54
                {
                    AX = ax, AZ = az, BX = bx, BZ = bz,
                    Kind = fields.TryGetValue("kind", out kind) && !string.IsNullOrEmpty(kind) ? kind : "main",
                });
            }
            return streets;
        }

        /// <summary>Route from a settlement's centre. If the centre has no streets or they are too short, the centre is the start, as before.</summary>
        public static List<Pt54> StreetsOut(float cx, float cz, IList<Street54> streets, float tx, float tz)
        {
            // The centre is always the first point, so a trip starts there even with no usable
            // street.
            var outList = new List<Pt54> { new Pt54(cx, cz) };
            if (streets == null || streets.Count == 0) return outList;

            Street54 best = null;
            bool whole = true;
            float bestDist = float.MaxValue;
            foreach (Street54 s in streets)
            {
                if (s == null) continue;
                // Only main and road streets lead out; other kinds never start a route.
                if (s.Kind != "main" && s.Kind != "road") continue;
                float hub = Flat(s.AX, s.AZ, tx, tz);
                float far = Flat(s.BX, s.BZ, tx, tz);
                // atB marks B as the street's outer end, farther from the centre. The street whose
                // outer end lies nearest the target wins.
                bool atB = Flat(s.BX, s.BZ, cx, cz) >= Flat(s.AX, s.AZ, cx, cz);
                float d = atB ? far : hub;
                if (d < bestDist) { bestDist = d; best = s; whole = atB; }
            }
            if (best == null) return outList;

            // From the centre out along this street, its near end first.
            var end = whole ? new Pt54(best.AX, best.AZ) : new Pt54(best.BX, best.BZ);
            var far0 = whole ? new Pt54(best.BX, best.BZ) : new Pt54(best.AX, best.AZ);

            if (Flat(end.X, end.Z, cx, cz) > CentreJoin)
            {
                // The chosen street starts away from the centre: a main street that meets it there
                // and reaches back to the centre closes the gap.
                Street54 fringe = null;
                Pt54 fringeFar = null, fringeEnd = null;
                foreach (Street54 s in streets)
                {
                    if (s == null || s == best) continue;
                    if (s.Kind != "main") continue;
                    // atB here means the other street's A end sits on the chosen street's near
                    // end, so its B end is the one tested against the centre.
                    bool atB = Flat(s.AX, s.AZ, end.X, end.Z) <= StreetJoin;
                    bool atA = Flat(s.BX, s.BZ, end.X, end.Z) <= StreetJoin;
                    if (!atA && !atB) continue;
                    fringe = s;
                    fringeEnd = atB ? new Pt54(s.AX, s.AZ) : new Pt54(s.BX, s.BZ);
                    fringeFar = atB ? new Pt54(s.BX, s.BZ) : new Pt54(s.AX, s.AZ);
                    break;
                }
                // The bridge is added only if its far end really reaches the centre; otherwise the
                // path goes straight from the centre to the street's near end.
                if (fringe != null && Flat(fringeFar.X, fringeFar.Z, cx, cz) <= CentreJoin)
                {
                    // The resulting order is the centre, the bridge's centre end, its joining end,
                    // then the chosen street.
                    outList.Add(fringeFar);
                    outList.Add(fringeEnd);
                }
            }

            outList.Add(end);
            outList.Add(far0);
            return outList;
        }

        /// <summary>True if no sampled point along the segment is in the water and no step between samples is too steep.</summary>
        public static bool SegmentOk(float ax, float az, float bx, float bz,
            Func<float, float, float> height, float water, float maxSlope)
        {
            // Without a height function, every segment passes.
            if (height == null) return true; // no terrain to ask
            float len = Flat(ax, az, bx, bz);
            // Example: a 20 m segment gets 3 steps 6.67 m apart, and a slope of 1.2 then allows up
            // to 8 m of height change between neighbours. A zero-length segment gets one 0 m step:
            // the slope test is skipped and only water is checked.
            int steps = Math.Max(1, (int)Math.Ceiling(len / SampleStep));
            float step = len / steps;
            float prevH = height(ax, az);
            // The start point is checked for water too, not only the samples after it.
            if (prevH < water - WaterMargin) return false;
            for (int i = 1; i <= steps; i++)
            {
                float f = (float)i / steps;
                float px = ax + (bx - ax) * f, pz = az + (bz - az) * f;
                float h = height(px, pz);
                // Ground down to 0.3 m under the water line still counts as dry, so shallow edges
                // pass.
                if (h < water - WaterMargin) return false;
                if (step > 0f && Math.Abs(h - prevH) / step > maxSlope) return false;
                prevH = h;
            }
            return true;
        }

        /// <summary>
        /// Every segment must pass; a list with fewer than two points passes.
        /// </summary>
        static bool PathOk(IList<Pt54> pts, Func<float, float, float> height, float water, float maxSlope)
        {
            for (int i = 1; i < pts.Count; i++)
                if (!SegmentOk(pts[i - 1].X, pts[i - 1].Z, pts[i].X, pts[i].Z,
                              height, water, maxSlope)) return false;
            return true;
        }

        /// <summary>Find a clear route between two road ends across the overworld, or <c>null</c>.
        /// The straight line first, then sideways detours with one or two waypoints.</summary>
        public static List<Pt54> Overland(Pt54 a, Pt54 b,
            Func<float, float, float> height, float water, float maxSlope)
        {
            float straight = Flat(a.X, a.Z, b.X, b.Z);
            var direct = new List<Pt54> { a, b };
            if (PathOk(direct, height, water, maxSlope)) return direct;
            // Below 1 m the unit direction would divide by almost nothing, so a blocked short hop
            // is given up.
            if (straight < 1f) return null;

            // Perpendicular to a — b, used to push the middle waypoints sideways.
            float ux = (b.X - a.X) / straight, uz = (b.Z - a.Z) / straight;
            float nx = -uz, nz = ux;

            // Every share is tried with one waypoint before any with two, so the simpler detour is
            // preferred.
            foreach (int k in new[] { 1, 2 })
            {
                foreach (float share in DetourShares)
                {
                    var pts = new List<Pt54> { a };
                    for (int i = 1; i <= k; i++)
                    {
                        // Waypoints split the line evenly (1/2 for one; 1/3 and 2/3 for two), each
                        // pushed sideways by the same share of the straight length. Example: a 100
                        // m line at share 0.25 gets a midpoint 25 m to one side, about 112 m in
                        // all.
                        float f = (float)i / (k + 1);
                        float off = share * straight;
                        pts.Add(new Pt54(a.X + (b.X - a.X) * f + nx * off,
                                         a.Z + (b.Z - a.Z) * f + nz * off));
                    }
                    pts.Add(b);
                    // The extra 1 m gives very short lines some slack; longer detours than the cap
                    // are never checked against the ground.
                    if (Length(pts) > straight * MaxDetour + 1f) continue;
                    if (PathOk(pts, height, water, maxSlope)) return pts;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the whole road: home centre out along a street, across country, then in along the
        /// destination's street to its centre. It returns null when no overland route is clear,
        /// with roadFrom and roadTo left at 0.
        /// </summary>
        public static List<Pt54> Route(CaravanPlace54 home, IList<Street54> homeStreets,
            CaravanPlace54 dest, IList<Street54> destStreets,
            Func<float, float, float> height, float water, float maxSlope,
            out float roadFrom, out float roadTo)
        {
            roadFrom = roadTo = 0f;
            var outS = StreetsOut(home.X, home.Z, homeStreets, dest.X, dest.Z);
            var inS  = StreetsOut(dest.X, dest.Z, destStreets, home.X, home.Z);
            var ovStart = outS[outS.Count - 1];
            var ovEnd = inS[inS.Count - 1];

            var overland = Overland(ovStart, ovEnd, height, water, maxSlope);
            if (overland == null) return null; // no clear road

            var path = new List<Pt54>(outS);
            // roadFrom and roadTo bound the overland stretch in metres along the finished path,
            // and PlanRaid keeps ambushes between them.
            roadFrom = Length(path);
            // This starts at 1 because overland[0] is ovStart, already the last point of outS.
            for (int i = 1; i < overland.Count; i++) path.Add(overland[i]);
            roadTo = Length(path);
            // Destination streets are added backwards, skipping their last point because overland
            // already ends there, so the path finishes at the destination centre.
            for (int i = inS.Count - 2; i >= 0; i--) path.Add(inS[i]);

            // Drop doubled points where the streets share the same end segment.
            for (int i = path.Count - 1; i > 0; i--)
            {
                if (Flat(path[i].X, path[i].Z, path[i - 1].X, path[i - 1].Z) < 0.01f)
                    path.RemoveAt(i);
            }
            if (path.Count < 2) return null;
            return path;
        }

        // ---- pacing verdicts --------------------------------------------------------------------

        /// <summary>Trips on the road right now, forming or selling included.</summary>
        public static int ActiveCount(IEnumerable<CaravanTrip54> trips)
        {
            int n = 0;
            if (trips != null)
                foreach (var t in trips)
                    if (t != null && t.Active) n++;
            return n;
        }

        /// <summary>Why a trader may or may not leave now.</summary>
        public static StartVerdict54 CheckStart(CaravanSettings54 s, double now, double lastTrip,
            int active, bool homeBusy, bool running, bool hasTrader, int freePeople, double roll)
        {
            // Each check returns the first failing reason, and the order matters: GoodsOnly relies
            // on NoTrader and NoPeople coming after the switch, busy, running, interval and cap
            // checks and before the chance roll. A goods-only caravan obeys all of those but is
            // never rolled for.
            if (s == null || !s.On) return StartVerdict54.Off;
            if (homeBusy) return StartVerdict54.Busy;
            if (!running) return StartVerdict54.NotRunning;
            // The interval has a floor of one minute, so an IntervalMinutes of 0 or less still
            // waits 60 s between departures.
            if (now - lastTrip < Math.Max(60d, s.IntervalMinutes * 60d)) return StartVerdict54.NotDue;
            // The cap counts trips on the road, not trips leaving at once.
            if (active >= Math.Max(0, s.MaxOnRoad)) return StartVerdict54.Capped;
            if (!hasTrader) return StartVerdict54.NoTrader;
            if (freePeople < 2) return StartVerdict54.NoPeople;
            // With a chance of 0.5, a roll of 0.49 leaves and 0.5 does not. A chance of 0 never
            // passes.
            if (roll >= s.Chance) return StartVerdict54.NotChosen;
            return StartVerdict54.Ok;
        }

        /// <summary>The caravan that still goes out even with nobody to walk it.</summary>
        public static bool GoodsOnly(StartVerdict54 v)
            => v == StartVerdict54.NoTrader || v == StartVerdict54.NoPeople;

        /// <summary>Everything on the road: trader trips plus runners travelling alone.</summary>
        public static int RoadCount(int traderTrips, int runnersAlone)
            => Math.Max(0, traderTrips) + Math.Max(0, runnersAlone);

        /// <summary>Whether a place is worth sending goods from: not a town, not in the Ashlands, and a player near enough.</summary>
        public static bool GoodsReady(CaravanSettings54 s, CaravanPlace54 home, float nearestPlayer)
            => s != null && home != null && !home.Town && !home.Ashlands && nearestPlayer <= s.PlayerNear;

        /// <summary>True if <paramref name="p"/> is somewhere a trader from <paramref name="home"/> may go.</summary>
        public static bool ValidDest(CaravanPlace54 home, CaravanPlace54 p, float range, ICollection<long> visited)
        {
            if (home == null || p == null || p.Id == home.Id || !p.Running || !p.Built) return false;
            if (home.Ashlands || p.Ashlands) return false;                 // nobody plants or trades there
            // A VvTown is accepted as a destination without being a kind with people; GoodsReady
            // keeps towns from sending.
            if (!Places43b.HasPeople(p.Kind) && p.Kind != PlaceKind43.VvTown) return false;
            // Once every candidate is in visited, ChooseDest returns null.
            if (visited != null && visited.Contains(p.Id)) return false;   // everyone gets a visit before anyone gets two
            float d = Flat(home.X, home.Z, p.X, p.Z);
            // Both bounds are inclusive: a place exactly 60 m away or exactly at range qualifies.
            return d >= MinStopDistance && d <= range;
        }

        /// <summary>Of the places valid for this trader, sorted nearest first, the one <paramref name="pick"/> lands on.</summary>
        public static CaravanPlace54 ChooseDest(CaravanPlace54 home, IEnumerable<CaravanPlace54> places,
            float range, ICollection<long> visited, double pick)
        {
            var cands = new List<CaravanPlace54>();
            if (places != null)
                foreach (var p in places) if (ValidDest(home, p, range, visited)) cands.Add(p);
            if (cands.Count == 0) return null;
            // Sorting makes the choice independent of the order places arrive in, so the same pick
            // gives the same place.
            cands.Sort((a, b) => Flat(home.X, home.Z, a.X, a.Z)
                .CompareTo(Flat(home.X, home.Z, b.X, b.Z)));
            // Capping pick just under 1 keeps the index below Count. With 3 candidates, pick 0.5
            // gives 1, pick 1.0 gives 2, and a negative pick gives 0.
            int i = (int)(Math.Max(0d, Math.Min(0.999999, pick)) * cands.Count);
            return cands[i];
        }

        /// <summary>What the trader buys there - one of that place's sells, chosen by <paramref name="pick"/>. Empty
        /// if the place sells nothing.</summary>
        public static string ChooseBought(TradeStock43 destStock, double pick)
        {
            if (destStock == null || destStock.Sells.Count == 0) return "";
            int i = (int)(Math.Max(0d, Math.Min(0.999999, pick)) * destStock.Sells.Count);
            // A null item name comes back as "".
            return destStock.Sells[i].Item ?? "";
        }

        /// <summary>Decide in advance whether and where this trip is hit. The point is kept on the
        /// overland road, off both settlements' streets.</summary>
        public static void PlanRaid(CaravanTrip54 t, float chance, double roll,
            double legRoll, double whereRoll)
        {
            // Raid is cleared first, so a replanned trip never keeps an old plan.
            t.Raid = RaidState54.None;
            if (roll >= chance) return;
            // Under 10 m of overland road there is nothing to ambush on, and the trip stays
            // unraided.
            if (t.RoadTo - t.RoadFrom < 10f) return;           // nothing to be on but road
            t.Raid = RaidState54.Planned;
            t.RaidLeg = legRoll < 0.5 ? TripPhase54.Outbound : TripPhase54.Returning;
            // whereRoll clamped to 0..1 gives a share from 0.3 to 0.7 of the overland stretch, so
            // an ambush never sits at either end of it.
            float share = WaterMargin + 0.4f * (float)Math.Max(0d, Math.Min(1d, whereRoll));
            float roadDist = t.RoadFrom + (t.RoadTo - t.RoadFrom) * share;
            // RaidAt is measured in leg progress, and the return leg counts from the destination.
            // Example: Length 1000, RoadFrom 100, RoadTo 900, whereRoll 0 gives a road point 340 m
            // from home, which is progress 340 outbound or 660 returning.
            t.RaidAt = t.RaidLeg == TripPhase54.Outbound ? roadDist : t.Length - roadDist;
        }

        /// <summary>How far the clock steps this tick: never negative and no more than <see cref="MaxStepSeconds"/>,
        /// so a restart or a long gap does not move the caravan all at once.</summary>
        public static float StepDt(double since)
            => (float)Math.Max(0d, Math.Min(MaxStepSeconds, double.IsNaN(since) ? 0d : since));

        // ---- escort walk -------------------------------------------------------------------------
        // The settlers walk the leader's path after him. When the leader is simulated and too far
        // ahead, he waits for them for a while.

        /// <summary>True while the leader should wait for the settlers rather than walk on.</summary>
        public static bool Hold(bool leaderSimulated, float leaderToPoint, float heldSoFar)
            => leaderSimulated && !float.IsNaN(leaderToPoint)
               && leaderToPoint > LagMetres && heldSoFar < MaxHoldSeconds;

        /// <summary>True if the walker is farther from the corner than the point is: they are still
        /// catching up.</summary>
        public static bool Behind(float walkerToCorner, float pointToCorner)
            => !float.IsNaN(walkerToCorner) && walkerToCorner > pointToCorner;

        /// <summary>Step the leader's clock and report what happened.</summary>
        public static TripEvent54 Advance(CaravanTrip54 t, double now, float dt, float speed, bool hold, float staySeconds)
        {
            switch (t.Phase)
            {
                case TripPhase54.Forming:
                    // Departure takes its own tick; the caravan does not move on the tick it sets
                    // off.
                    if (now < t.FormUntil) return TripEvent54.None;
                    t.Phase = TripPhase54.Outbound; t.Progress = 0f; t.HoldSeconds = 0f;
                    return TripEvent54.Departed;
                case TripPhase54.Selling:
                    if (now < t.SellUntil) return TripEvent54.None;
                    t.Phase = TripPhase54.Returning; t.Progress = 0f; t.HoldSeconds = 0f;
                    return TripEvent54.LeftDest;
                case TripPhase54.Outbound:
                case TripPhase54.Returning:
                {
                    // A fight freezes the clock; only ResolveFight moves the raid on.
                    if (t.Raid == RaidState54.Fighting) return TripEvent54.None;
                    // Holding adds up, and any tick without a hold resets it, so MaxHoldSeconds
                    // limits one unbroken wait.
                    if (hold) { t.HoldSeconds += dt; return TripEvent54.None; }
                    t.HoldSeconds = 0f;
                    // A negative speed or dt never moves the caravan backwards.
                    float next = t.Progress + Math.Max(0f, speed) * Math.Max(0f, dt);
                    // Advance leaves Raid at Planned and Progress exactly on RaidAt, so the caller
                    // must move Raid on (RaidReached) or the same point is reported again next
                    // tick. This check runs before the arrival check, so a raid point at the very
                    // end of a leg is still reached.
                    if (t.Raid == RaidState54.Planned && t.RaidLeg == t.Phase
                        && t.Progress <= t.RaidAt && next >= t.RaidAt)
                    {
                        t.Progress = t.RaidAt;          // the tick that crosses the point is the one that stops there
                        return TripEvent54.RaidReached;
                    }
                    float total = t.Length;
                    if (next < total) { t.Progress = next; return TripEvent54.None; }
                    t.Progress = total;
                    if (t.Phase == TripPhase54.Outbound)
                    {
                        // Progress restarts at zero for the selling stay and the return leg, which
                        // TripPoint measures from the destination.
                        t.Phase = TripPhase54.Selling;
                        t.SellUntil = now + Math.Max(0f, staySeconds);
                        t.Progress = 0f;
                        return TripEvent54.Arrived;
                    }
                    // Progress stays at the full length. Advance does nothing further for Home or
                    // Lost.
                    t.Phase = TripPhase54.Home;
                    return TripEvent54.CameHome;
                }
                default:
                    return TripEvent54.None;
            }
        }

        /// <summary>Decide what a reached raid point means: a fight when someone is there to see it,
        /// otherwise the caravan is robbed.</summary>
        public static TripEvent54 RaidReached(CaravanTrip54 t, bool live, double now, float raidSeconds)
        {
            if (live)
            {
                t.Raid = RaidState54.Fighting;
                // A fight lasts at least 10 s, whatever raidSeconds says.
                t.RaidUntil = now + Math.Max(10f, raidSeconds);
                return TripEvent54.RaidStarted;
            }
            // With nobody near to see it, the caravan is robbed at once, with no fight.
            Rob(t);
            return TripEvent54.Robbed;
        }

        public static TripEvent54 ResolveFight(CaravanTrip54 t, int raidersAlive, double now)
        {
            if (t.Raid != RaidState54.Fighting) return TripEvent54.None;
            // All raiders dead wins even after the deadline, because it is checked first.
            if (raidersAlive <= 0)
            {
                t.Raid = RaidState54.Repelled;
                return TripEvent54.Repelled;
            }
            if (now >= t.RaidUntil)
            {
                Rob(t);
                return TripEvent54.Robbed;
            }
            return TripEvent54.None;
        }

        /// <summary>The raid beat the escort: the goods are gone, and an outbound caravan turns back from where it stood.</summary>
        public static void Rob(CaravanTrip54 t)
        {
            t.Raid = RaidState54.Robbed;
            // Clearing Bought means a robbed trip brings home no stock; Robbed also stops escort
            // pay and trade gains.
            t.Robbed = true;
            t.Bought = ""; t.BoughtCount = 0;
            if (t.Phase == TripPhase54.Outbound)
            {
                float total = t.Length;
                t.Phase = TripPhase54.Returning;
                // This converts outbound progress to return progress at the same spot. On a 1000 m
                // road robbed at 340 m, the return leg starts at 660.
                t.Progress = Math.Max(0f, total - t.Progress);
            }
            // A Returning leg keeps its own Progress: it is already on its way home.
        }

        public static TripEvent54 Lose(CaravanTrip54 t)
        {
            // Progress is left as it was, and Advance ignores a Lost trip from then on.
            t.Phase = TripPhase54.Lost;
            return TripEvent54.Lost;
        }

        // ---- overlap: home trader away vs visitor at my booth ----------------------------------

        public static bool HomeTraderAway(CaravanTrip54 t)
            => t != null && (t.Phase == TripPhase54.Outbound || t.Phase == TripPhase54.Selling
                             || t.Phase == TripPhase54.Returning);

        /// <summary>
        /// The trader is at the far booth only while selling. Forming counts as neither away nor
        /// visiting.
        /// </summary>
        public static bool VisitorAt(CaravanTrip54 t)
            => t != null && t.Phase == TripPhase54.Selling;

        /// <summary>True when the services are open and the home trader is not away on a trip.</summary>
        public static bool TraderOpen(bool servicesOpen, long awayTrip)
            => servicesOpen && awayTrip == 0L;

        // ---- results ------------------------------------------------------------------------------

        /// <summary>Applies the village effects of a trip event.</summary>
        public static void ApplyContract(CaravanTrip54 t, TripEvent54 e, CaravanSettings54 s)
        {
            // A visit lifts the destination's mood; every other event lands on home. Departed,
            // Repelled and the rest change nothing here.
            if (t == null || s == null) return;
            switch (e)
            {
                case TripEvent54.Arrived:
                    VillageLife54.ChangeMood(t.Dest, s.VisitMood, "caravan visit");
                    break;
                case TripEvent54.CameHome:
                    // A robbed trip took RaidMood when it was robbed, so coming home afterwards
                    // adds nothing.
                    if (!t.Robbed)                                  // goods sold and nothing lost
                    {
                        VillageLife54.AddStore(t.Home, "food", s.StoreGain, "caravan trade");
                        if (!string.IsNullOrEmpty(t.Bought) && t.BoughtCount > 0)
                            VillageLife54.AddTraderStock(t.Home, t.Bought, t.BoughtCount, "caravan trade");
                        VillageLife54.ChangeMood(t.Home, s.TradeMood, "caravan trade");
                    }
                    break;
                case TripEvent54.Robbed:
                    VillageLife54.ChangeMood(t.Home, s.RaidMood, "caravan raided");
                    break;
                case TripEvent54.PackKilled:
                    VillageLife54.ChangeMood(t.Home, s.RaidMood, "caravan pack calf killed");
                    break;
                case TripEvent54.Lost:
                    VillageLife54.ChangeMood(t.Home, s.LostMood, "caravan lost");
                    break;
            }
        }

        // ---- escort take ---------------------------------------------------------------------------

        /// <summary>Decide whether a claimed job notice may be taken. A missing board and a missing place both fold into
        /// <see cref="EscortVerdict54.NoBoard"/> so the reply gives away nothing about which was true.</summary>
        public static EscortVerdict54 CheckTake(bool boardExists, bool placeFound, float distance,
            bool shunned, CaravanTrip54 trip, long player, int maxEscorts)
        {
            // Place, distance and standing are checked before the caravan, so a player too far
            // away or shunned learns nothing of the caravan's state.
            if (!boardExists || !placeFound) return EscortVerdict54.NoBoard;
            if (float.IsNaN(distance) || distance > BoardDistance) return EscortVerdict54.TooFar;
            if (shunned) return EscortVerdict54.Shunned;
            if (trip == null || !trip.Active) return EscortVerdict54.NoCaravan;
            // && binds tighter than ||, so this is closed if the notice is closed or the trip is
            // past Outbound.
            if (trip.EscortClosed || trip.Phase != TripPhase54.Forming && trip.Phase != TripPhase54.Outbound)
                return EscortVerdict54.Closed;
            // Already comes before Full, so a player already signed hears that even when the list
            // is full.
            if (trip.Escorts.Contains(player)) return EscortVerdict54.Already;
            // A maxEscorts of 0 or less still allows one escort.
            if (trip.Escorts.Count >= Math.Max(1, maxEscorts)) return EscortVerdict54.Full;
            return EscortVerdict54.Ok;
        }

        /// <summary>True while a notice on this place is claimable - forming or the way there, not back.</summary>
        public static bool EscortOpen(CaravanTrip54 t)
            => t != null && !t.EscortClosed && (t.Phase == TripPhase54.Forming || t.Phase == TripPhase54.Outbound);

        /// <summary>Which escorts to pay when the trip resolves: everyone within EscortRange. A robbed caravan pays nobody.</summary>
        public static List<long> EscortsToPay(CaravanTrip54 t, Func<long, float> distanceToWalker)
        {
            var paid = new List<long>();
            // A repelled raid still pays; only a robbed caravan pays nobody.
            if (t == null || t.Robbed) return paid;
            foreach (long p in t.Escorts)
            {
                // An unknown distance, or no way to ask, leaves that escort unpaid.
                float d = distanceToWalker != null ? distanceToWalker(p) : float.NaN;
                if (!float.IsNaN(d) && d <= EscortRange) paid.Add(p);
            }
            return paid;
        }

        /// <summary>Chat token for a take verdict. Shunned shares one line with the trader's refusal.</summary>
        public static string RefusalToken(EscortVerdict54 v)
        {
            switch (v)
            {
                case EscortVerdict54.Ok: return "$vg_l542_msg_taken";
                case EscortVerdict54.TooFar: return "$vg_l542_msg_far";
                case EscortVerdict54.NoCaravan: return "$vg_l542_msg_no_caravan";
                case EscortVerdict54.Closed: return "$vg_l542_msg_closed";
                case EscortVerdict54.Full: return "$vg_l542_msg_full";
                case EscortVerdict54.Already: return "$vg_l542_msg_already";
                case EscortVerdict54.Shunned: return "$vg_msg_p44_trader_refuses"; // already in Localization
                // NoBoard has no line of its own and gets an empty token here.
                default: return "";
            }
        }

        /// <summary>Accept an RPC only from the server peer, and never from peer 0.</summary>
        public static bool AcceptFromServer(long sender, long serverPeer)
            => sender == serverPeer && sender != 0L;
    }
}
