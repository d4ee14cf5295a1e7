using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Village55;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// The settlement houses: the site key, the upgrade materials and the frame a site's layout is
    /// placed through. Pure.
    /// </summary>
    public static class Houses53_2
    {
        /// <summary>
        /// Where a site's layout stands: its anchor and its turn about Y in degrees. Y is the height
        /// the layout's local 0 lands at.
        /// </summary>
        public sealed class Frame
        {
            public float X;
            public float Y;
            public float Z;
            public float Yaw;

            /// <summary>A layout piece at local (x, y, z) with local rotation rot, placed in the world.</summary>
            public PlanPiece53_2 Piece(string prefab, float x, float y, float z, Q47 rot, float scale)
            {
                double a = Yaw * Math.PI / 180.0;
                float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
                return new PlanPiece53_2
                {
                    Prefab = prefab ?? "",
                    X = X + x * c + z * s,
                    Y = Y + y,
                    Z = Z - x * s + z * c,
                    Rot = Q47.Yaw(Yaw).Mul(rot).Normalized(),
                    Scale = scale,
                };
            }
        }

        /// <summary>
        /// A site's key: the layout and the rounded position, "layout@x,z", read back by
        /// SitePosition.
        /// </summary>
        public static string SiteId(string layout, float x, float z)
        {
            return (layout ?? "") + "@" + Math.Round(x).ToString("0", CultureInfo.InvariantCulture)
                + "," + Math.Round(z).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A tier's materials: item:count, comma separated. A broken entry is skipped and added to
        /// errors.
        /// </summary>
        public static List<UpgradeNeed53_2> ParseNeeds(string text, List<string> errors = null)
        {
            var list = new List<UpgradeNeed53_2>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (string raw in text.Split(','))
            {
                string e = raw.Trim();
                if (e.Length == 0) continue;
                string[] p = e.Split(':');
                if (p.Length == 2 && Missions43b.IsName(p[0].Trim())
                    && int.TryParse(p[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0)
                    list.Add(new UpgradeNeed53_2 { Item = p[0].Trim(), Count = count });
                else
                    errors?.Add(e);
            }
            return list;
        }

        /// <summary>How near the board or chest a delivering player must stand.</summary>
        public const float DeliverDistance = 10f;

        /// <summary>
        /// The highest tier the world allows: tiers open in order, each once its boss key is set
        /// (an empty key needs nothing). 0 with upgrades off.
        /// </summary>
        public static int MaxTier(Func<string, bool> hasKey, HouseSettings53_2 s)
        {
            s = s ?? new HouseSettings53_2();
            if (!s.Upgrades) return 0;
            int max = 0;
            for (int t = HouseTiers53_2.Stone; t <= HouseTiers53_2.BlackMarble && t < s.Keys.Length; t++)
            {
                string key = s.Keys[t];
                if (!string.IsNullOrEmpty(key) && (hasKey == null || !hasKey(key))) break;
                max = t;
            }
            return max;
        }

        /// <summary>
        /// A delivery: there must be a place, the player within reach, its services running and
        /// a job still wanting goods.
        /// </summary>
        public static UpgradeVerdict53_2 CheckDeliver(bool place, float distance, bool running, UpgradeJob53_2 job)
        {
            if (!place) return UpgradeVerdict53_2.NotPlace;
            // NaN counts as too far.
            if (float.IsNaN(distance) || distance > DeliverDistance) return UpgradeVerdict53_2.TooFar;
            if (!running) return UpgradeVerdict53_2.Closed;
            if (job == null || job.Full) return UpgradeVerdict53_2.NoJob;
            return UpgradeVerdict53_2.Ok;
        }

        /// <summary>
        /// Takes what the job still lacks from what is offered and pays the share of the job's
        /// coins and standing those units earn. The shares are worked out on the running total, so
        /// rounding never pays more than the job's totals.
        /// </summary>
        public static UpgradeVerdict53_2 Deliver(UpgradeJob53_2 job, IDictionary<string, int> offered,
            out Dictionary<string, int> taken, out int coins, out int standing)
        {
            taken = new Dictionary<string, int>(StringComparer.Ordinal);
            coins = standing = 0;
            if (job == null || job.Full) return UpgradeVerdict53_2.NoJob;
            if (offered == null) return UpgradeVerdict53_2.Nothing;
            foreach (UpgradeNeed53_2 n in job.Needs)
            {
                int have;
                if (n.Left <= 0 || !offered.TryGetValue(n.Item, out have) || have <= 0) continue;
                int take = Math.Min(have, n.Left);
                n.Got += take;
                taken[n.Item] = (taken.TryGetValue(n.Item, out int before) ? before : 0) + take;
            }
            if (taken.Count == 0) return UpgradeVerdict53_2.Nothing;
            int units = Math.Max(1, job.Units);
            coins = Math.Max(0, (int)Math.Floor((double)job.CoinsTotal * job.UnitsIn / units) - job.CoinsPaid);
            standing = Math.Max(0, (int)Math.Floor((double)job.StandingTotal * job.UnitsIn / units) - job.StandingPaid);
            job.CoinsPaid += coins;
            job.StandingPaid += standing;
            return UpgradeVerdict53_2.Ok;
        }

        /// <summary>The localization key of a refused delivery; empty when there is none.</summary>
        public static string RefusalToken(UpgradeVerdict53_2 v)
        {
            switch (v)
            {
                case UpgradeVerdict53_2.TooFar: return "$vg_l541_msg_too_far";
                case UpgradeVerdict53_2.Closed: return "$vg_l541_msg_closed";
                case UpgradeVerdict53_2.NoJob: return "$vg_l532_msg_no_upgrade";
                case UpgradeVerdict53_2.Nothing: return "$vg_l532_msg_nothing";
                default: return "";
            }
        }

        /// <summary>How near a player must be for the settlers to rebuild a ruin.</summary>
        public const float RebuildRadius = 300f;

        /// <summary>The most pieces a budget banks between steps.</summary>
        private const double MaxBank = 20d;

        /// <summary>
        /// The site's plan: the layout's own pieces, and each house marker realised from its
        /// record (its source at its tier; the target too while it is upgraded). A house with no
        /// source yet is realised as the village built it and its source is recorded, which
        /// sets changed. A house whose source no longer realises is planned but not usable.
        /// With partsOnly (a town whose houses are not there) the plan holds no houses.
        /// </summary>
        public static SitePlan53_2 Plan(string id, bool partsOnly, LayoutFile47 file, VillageBiome51 biome,
            SiteRecord53_2 rec, IBlueprintSource51R designs, int seed, Frame frame,
            Func<string, bool, string> resolve, out bool changed)
        {
            changed = false;
            var plan = new SitePlan53_2 { Id = id ?? "" };
            if (file == null || frame == null) return plan;
            foreach (LayoutPiece47 p in file.Pieces)
            {
                PlanPiece53_2 pp = Place(frame, resolve, p.Prefab, true, p.Pos, p.Rot, p.Scale);
                if (pp != null) plan.Parts.Add(pp);
            }
            if (partsOnly || rec == null) return plan;
            List<BpHouse51R> markers = VillageRealise51R.Houses(file);
            for (int i = 0; i < markers.Count; i++)
            {
                BpHouse51R m = markers[i];
                PlanPiece53_2 at = frame.Piece("", m.X, 0f, m.Z, Q47.Identity, 1f);
                var h = new HousePlan53_2 { Plot = i, X = at.X, Z = at.Z, Role = m.Role };
                HouseRecord53_2 hr = rec.Get(i);
                HouseBuild51R now;
                bool missing = false;
                if (hr == null || hr.Source.Length == 0)
                {
                    now = VillageRealise51R.Realise(m, biome, designs, seed);
                    if (now.IsDesign)
                    {
                        rec.GetOrAdd(i).Source = "bp:" + now.DesignName;
                        changed = true;
                    }
                    else
                        missing = true;
                }
                else
                    now = PlaceScenery55_1.Realise(m, biome, hr.Source + "|" + hr.Tier.ToString(CultureInfo.InvariantCulture), designs, seed, out missing);
                hr = rec.Get(i);
                h.Source = hr != null ? hr.Source : "";
                h.Usable = now != null && !missing;
                if (now != null)
                    h.Pieces.AddRange(Pieces(frame, resolve, now));
                if (h.Usable && hr != null && hr.State == Rec53.Upgrading && hr.Phase == Phase53.Move)
                {
                    // The target's pieces are built; the current ones it does not share are taken down.
                    HouseBuild51R to = PlaceScenery55_1.Realise(m, biome, hr.ToSource + "|" + hr.ToTier.ToString(CultureInfo.InvariantCulture), designs, seed, out bool gone);
                    if (to == null || gone)
                        h.Usable = false;
                    else
                    {
                        List<PlanPiece53_2> target = Pieces(frame, resolve, to);
                        h.Old.AddRange(h.Pieces.Where(o => !target.Any(t => Same(o, t))));
                        h.Pieces.Clear();
                        h.Pieces.AddRange(target);
                    }
                }
                plan.Houses.Add(h);
            }
            return plan;
        }

        private static List<PlanPiece53_2> Pieces(Frame frame, Func<string, bool, string> resolve, HouseBuild51R b)
        {
            var list = new List<PlanPiece53_2>();
            foreach (RealPiece51R r in b.Pieces)
            {
                // A design's pieces are placed as they are; anything else is hardened.
                string prefab = resolve != null ? resolve(r.Prefab, !b.IsDesign) : r.Prefab;
                if (string.IsNullOrEmpty(prefab)) continue;
                PlanPiece53_2 pp = frame.Piece(prefab, r.X, r.Y, r.Z, r.Rot, r.Scale);
                // A bed or the hearth keeps the house a home; losing one makes it a ruin.
                pp.Key = HouseRoles51R.IsAnyBed(r.Prefab) || r.Prefab == "hearth";
                list.Add(pp);
            }
            return list;
        }

        private static PlanPiece53_2 Place(Frame frame, Func<string, bool, string> resolve, string raw, bool hardened, float[] pos, float[] rot, float scale)
        {
            if (pos == null || pos.Length < 3) return null;
            string prefab = resolve != null ? resolve(raw, hardened) : raw;
            if (string.IsNullOrEmpty(prefab)) return null;
            float rx = rot != null && rot.Length > 0 ? rot[0] : 0f;
            float ry = rot != null && rot.Length > 1 ? rot[1] : 0f;
            float rz = rot != null && rot.Length > 2 ? rot[2] : 0f;
            return frame.Piece(prefab, pos[0], pos[1], pos[2], Q47.FromEuler(rx, ry, rz), scale);
        }

        /// <summary>Two planned pieces of one prefab on one spot.</summary>
        private static bool Same(PlanPiece53_2 a, PlanPiece53_2 b)
        {
            return a.Prefab == b.Prefab && Math.Abs(a.X - b.X) <= 0.3f && Math.Abs(a.Z - b.Z) <= 0.3f && Math.Abs(a.Y - b.Y) <= 0.6f;
        }

        /// <summary>The seen piece of the plan piece's prefab on its spot, or null.</summary>
        private static SeenPiece53_2 Standing(PlanPiece53_2 p, List<SeenPiece53_2> seen)
        {
            return seen.FirstOrDefault(s => s.Prefab == p.Prefab && Math.Abs(s.X - p.X) <= 0.3f
                && Math.Abs(s.Z - p.Z) <= 0.3f && Math.Abs(s.Y - p.Y) <= 0.6f);
        }

        /// <summary>
        /// One step of work on a site, from what stands. A house that lost its bed or hearth
        /// becomes a ruin (with ruins on), and its settlers put back one piece every
        /// RuinSecondsPerPiece while the site has people and a player is within 300 m; once
        /// whole it is rebuilt. Missing pieces of the layout and of standing houses are put back
        /// near players at RepairPerSecond while services run. An upgrading house has its old
        /// pieces taken down and the target's built at UpgradePerSecond, then takes its new tier.
        /// Each budget banks at most 20 pieces; only pieces no person placed are taken down.
        /// </summary>
        public static StepResult53_2 Step(StepInput53_2 input)
        {
            var result = new StepResult53_2();
            if (input == null || input.Plan == null || input.Record == null) return result;
            HouseSettings53_2 s = input.Settings ?? new HouseSettings53_2();
            Budget53_2 b = input.Budget ?? new Budget53_2();
            List<SeenPiece53_2> seen = input.Seen ?? new List<SeenPiece53_2>();
            double seconds = Math.Max(0d, input.Seconds);
            var repair = new List<KeyValuePair<int, PlanPiece53_2>>();
            foreach (PlanPiece53_2 p in input.Plan.Parts)
                if (Standing(p, seen) == null) repair.Add(new KeyValuePair<int, PlanPiece53_2>(-1, p));
            var rebuild = new List<KeyValuePair<int, PlanPiece53_2>>();
            bool upgrading = false;
            foreach (HousePlan53_2 h in input.Plan.Houses)
            {
                HouseRecord53_2 hr = input.Record.Get(h.Plot);
                if (!h.Usable || hr == null) continue;
                List<PlanPiece53_2> missing = h.Pieces.Where(p => Standing(p, seen) == null).OrderBy(p => p.Y).ToList();
                if (hr.State == Rec53.Upgrading)
                {
                    upgrading = true;
                    continue;
                }
                if (s.Ruins && hr.State == 0 && missing.Any(p => p.Key))
                {
                    hr.State = 1;
                    result.RecordChanged = true;
                    result.Events.Add(new StepEvent53_2 { Kind = "ruined", Plot = h.Plot, Tier = hr.Tier });
                }
                else if (hr.State == 1 && missing.Count == 0)
                {
                    hr.State = 0;
                    result.RecordChanged = true;
                    result.Events.Add(new StepEvent53_2 { Kind = "rebuilt", Plot = h.Plot, Tier = hr.Tier });
                    continue;
                }
                // With ruins off a ruin is repaired like any house.
                List<KeyValuePair<int, PlanPiece53_2>> to = hr.State == 1 && s.Ruins ? rebuild : repair;
                foreach (PlanPiece53_2 p in missing)
                    to.Add(new KeyValuePair<int, PlanPiece53_2>(h.Plot, p));
            }

            // Ruins: the settlers rebuild while the site has people and a player is near.
            rebuild.RemoveAll(kv => !PlayerNear(input.Players, kv.Value.X, kv.Value.Z, RebuildRadius));
            if (rebuild.Count == 0 || input.Settlers <= 0 || s.RuinSecondsPerPiece <= 0f)
                b.Rebuild = 0;
            else
            {
                b.Rebuild = Math.Min(MaxBank, b.Rebuild + seconds / s.RuinSecondsPerPiece);
                foreach (var kv in rebuild.Take((int)Math.Floor(b.Rebuild + 1e-9)))
                {
                    result.Actions.Add(new StepAction53_2 { Create = true, Piece = kv.Value, Plot = kv.Key, Why = "rebuild" });
                    b.Rebuild -= 1;
                }
            }

            // Repair: near players, while the services run.
            repair.RemoveAll(kv => !PlayerNear(input.Players, kv.Value.X, kv.Value.Z, s.RepairRadius));
            if (repair.Count == 0 || !s.Repair || !input.ServicesRunning)
                b.Repair = 0;
            else
            {
                b.Repair = Math.Min(MaxBank, b.Repair + Math.Max(0d, s.RepairPerSecond * seconds));
                int n = 0;
                foreach (var kv in repair.Take((int)Math.Floor(b.Repair + 1e-9)))
                {
                    result.Actions.Add(new StepAction53_2 { Create = true, Piece = kv.Value, Plot = kv.Key, Why = "repair" });
                    n++;
                }
                b.Repair -= n;
                if (n > 0) result.Events.Add(new StepEvent53_2 { Kind = "repaired", Count = n });
            }

            // Upgrades: old pieces down first, then the target's pieces from the lowest up.
            if (!upgrading)
            {
                b.Upgrade = 0;
                return result;
            }
            b.Upgrade = Math.Min(MaxBank, b.Upgrade + Math.Max(0d, s.UpgradePerSecond * seconds));
            foreach (HousePlan53_2 h in input.Plan.Houses)
            {
                HouseRecord53_2 hr = input.Record.Get(h.Plot);
                if (!h.Usable || hr == null || hr.State != Rec53.Upgrading) continue;
                List<SeenPiece53_2> down = h.Old.Select(o => seen.FirstOrDefault(x => x.Creator == 0L && x.Prefab == o.Prefab
                        && Math.Abs(x.X - o.X) <= 0.3f && Math.Abs(x.Z - o.Z) <= 0.3f && Math.Abs(x.Y - o.Y) <= 0.6f))
                    .Where(x => x != null).Distinct().ToList();
                List<PlanPiece53_2> up = h.Pieces.Where(p => Standing(p, seen) == null).OrderBy(p => p.Y).ToList();
                if (down.Count == 0 && up.Count == 0)
                {
                    hr.Tier = hr.ToTier;
                    hr.Source = hr.ToSource;
                    hr.State = 0;
                    hr.Phase = 0;
                    hr.ToTier = 0;
                    hr.ToSource = "";
                    result.RecordChanged = true;
                    result.Events.Add(new StepEvent53_2 { Kind = "upgraded", Plot = h.Plot, Tier = hr.Tier });
                    continue;
                }
                foreach (SeenPiece53_2 x in down)
                {
                    if (b.Upgrade < 1d - 1e-9) break;
                    result.Actions.Add(new StepAction53_2 { Create = false, RemoveId = x.Id, Plot = h.Plot, Why = "upgrade" });
                    b.Upgrade -= 1;
                }
                foreach (PlanPiece53_2 p in up)
                {
                    if (b.Upgrade < 1d - 1e-9) break;
                    result.Actions.Add(new StepAction53_2 { Create = true, Piece = p, Plot = h.Plot, Why = "upgrade" });
                    b.Upgrade -= 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Posts the next upgrade job: with none open and no house being upgraded, the first
        /// standing house or hall below the world's highest tier whose next tier has materials
        /// and is allowed. Only while the site has people and its services run. True when a
        /// job was posted; posted is then its event, else null.
        /// </summary>
        public static bool Post(SitePlan53_2 plan, SiteRecord53_2 rec, int maxTier, int settlers, bool running,
            HouseSettings53_2 settings, out StepEvent53_2 posted, Func<HousePlan53_2, int, bool> allowed)
        {
            posted = null;
            if (plan == null || rec == null || rec.Job != null || rec.AnyUpgrading || settlers <= 0 || !running) return false;
            foreach (HousePlan53_2 h in plan.Houses)
            {
                HouseRecord53_2 hr = rec.Get(h.Plot);
                if (!h.Usable || hr == null || hr.State != 0 || !Halls55_2.Upgradable(h.Role)) continue;
                int tier = hr.Tier + 1;
                if (tier > maxTier) continue;
                List<UpgradeNeed53_2> needs = Halls55_2.Needs(settings, h.Role, tier);
                if (needs == null || needs.Count == 0 || allowed != null && !allowed(h, tier)) continue;
                var job = new UpgradeJob53_2
                {
                    Plot = h.Plot,
                    ToTier = tier,
                    CoinsTotal = Halls55_2.Coins(settings, h.Role, tier),
                    StandingTotal = Halls55_2.Standing(settings, h.Role, tier),
                };
                foreach (UpgradeNeed53_2 n in needs)
                    job.Needs.Add(new UpgradeNeed53_2 { Item = n.Item, Count = n.Count });
                rec.Job = job;
                posted = new StepEvent53_2 { Kind = "upgrade_posted", Plot = h.Plot, Tier = tier };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the record's full job: its house moves to the job's tier and the given source
        /// (its own source when none is given) and the job is closed. Null without a job.
        /// </summary>
        public static StepEvent53_2 Start(SiteRecord53_2 rec, string toSource)
        {
            if (rec == null || rec.Job == null) return null;
            HouseRecord53_2 hr = rec.GetOrAdd(rec.Job.Plot);
            hr.State = Rec53.Upgrading;
            hr.Phase = Phase53.Move;
            hr.ToTier = rec.Job.ToTier;
            hr.ToSource = toSource ?? hr.Source;
            rec.Job = null;
            return new StepEvent53_2 { Kind = "upgrade_started", Plot = hr.Plot, Tier = hr.ToTier };
        }

        /// <summary>
        /// The source a house is upgraded to: a whole building the tier lists for its role
        /// ([VillageBuildings] Upgrade*), installed, allowed in the biome, passing the filter
        /// and fitting the plot, picked as the village picks ("ub:key"). Null when none does.
        /// The house's current source does not change the pick.
        /// </summary>
        public static string UpgradeSource(BpHouse51R m, VillageBiome51 biome, string source, int toTier,
            IBlueprintSource51R designs, int seed, Func<HouseDesign51, bool> filter)
        {
            IWholeBuildings81 lib = (designs as WholeBuildingSource81)?.Library;
            if (m == null || lib == null) return null;
            List<BuildingInfo81> choice = VillageBuildings81.Candidates(VillageBuildings81.ForUpgrade(toTier, m.Role), m.Role, biome, lib)
                .Where(i => filter == null || filter(i.Design)).ToList();
            BuildingInfo81 info = Placement81.Pick(choice, m.W, m.D, seed, m.Plot);
            return info == null ? null : "ub:" + info.Key;
        }

        /// <summary>Whether any player, given as {x, z}, stands within radius of (x, z).</summary>
        public static bool PlayerNear(IList<float[]> players, float x, float z, float radius)
        {
            if (players == null) return false;
            float r2 = radius * radius;
            foreach (float[] p in players)
            {
                if (p == null || p.Length < 2) continue;
                float dx = p[0] - x, dz = p[1] - z;
                if (dx * dx + dz * dz <= r2) return true;
            }
            return false;
        }
    }

    /// <summary>Whether an upgrade delivery is taken.</summary>
    public enum UpgradeVerdict53_2
    {
        Ok,
        Busy,
        NotPlace,
        TooFar,
        Closed,
        NoJob,
        Nothing,
    }

    /// <summary>A house record's state as stored: 2 while it is being upgraded.</summary>
    public static class Rec53
    {
        public const int Upgrading = 2;
    }

    /// <summary>The phase of a house upgrade as stored: Move while the house moves to its target design.</summary>
    public static class Phase53
    {
        public const int Move = 1;
    }
}
