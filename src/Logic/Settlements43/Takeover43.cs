/*
 * Pure rules for a settlement takeover system, plus a small memory of recent deaths. Next moves a
 * place between Peopled, TakenOver and Freed. CountPeople and ShouldTakeOver decide when an
 * emptied place falls. Raid reports are validated, then mapped to standing and reputation changes.
 * Other helpers cover place lookup, the repopulation schedule, spawn spots and parsing of the
 * settlement admin command. PlaceDeaths43 records deaths per place and arms a delayed check: Died
 * writes, Due hands back places whose delay has passed, ClanFor and LastKiller read what was
 * recorded, and Forget drops a place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Plain data record for one place. Built and HasAnchor start true. PlaceAt uses Radius as the
    /// match range, SettlersDue and StateText read FreedDay, and StateText shows Clan.
    /// </summary>
    public sealed class PlaceRef43
    {
        public long Id;
        public PlaceKind43 Kind;
        public bool Built = true;
        public float X, Y, Z;
        public float Radius;
        public PlaceState43 State;
        public long FreedDay;
        public string Name = "";
        public string Biome = "";
        public string Clan = "";
        public bool HasAnchor = true;
    }

    public static class Takeover43b
    {
        /// <summary>
        /// These arrays name constants declared further down. Constants are compile-time values, so
        /// the arrays are filled correctly despite the order.
        /// </summary>
        public static readonly string[] Rpcs = { RpcRaidReport };
        public static readonly string[] ZdoKeys = { KeyGuard, KeyTakenDay };

        public const string RpcRaidReport = "VG_S43RaidReport";
        public const string KeyGuard = "vg_s43_guard";
        public const string KeyTakenDay = "vg_s43_taken_day";

        public const string TraderPrefab = "VS_Trader";
        public const string TotemPrefab = "VS_CampTotem";
        public const string BedPrefab = "bed";
        public const string NewcomerType = "VikingsVillage.Newcomer";

        public const int DefaultGuardCount = 4;
        public const float DefaultGuardRespawnMinutes = 30f;
        public const float DefaultSettlersPerDay = 1f;
        public const int DefaultRepopulateTarget = 4;
        public const int DefaultVvPeopledAt = 3;
        public const int DefaultAttackStanding = -5;
        public const int DefaultLootStanding = -10;
        public const int DefaultAttackVvReputation = 2;
        public const int DefaultLootVvReputation = 5;
        public const float DefaultReportCooldownSeconds = 10f;
        public const float DefaultCheckDelaySeconds = 10f;
        public const float DefaultRaidMemorySeconds = 600f;
        public const float DefaultPlaceRadius = 48f;
        public const float DefaultVvTownMargin = 10f;
        public const float DefaultPinRadius = 100f;
        /// <summary>
        /// CheckRaidReport applies this limit to both the sender's distance and the attacker's
        /// distance.
        /// </summary>
        public const float MaxReportDistance = 64f;
        public const float TotemOffset = 5f;
        public const float GuardRing = 10f;
        public const float HomeRing = 6f;

        /// <summary>
        /// Only three moves change the state: any state becomes TakenOver on AllDead or
        /// AdminTakeover, TakenOver becomes Freed on TotemBroken or AdminFree, and Freed becomes
        /// Peopled on Repopulated or AdminRepopulate. Any other pair keeps the current state, so
        /// for example Peopled plus TotemBroken stays Peopled.
        /// </summary>
        public static PlaceState43 Next(PlaceState43 state, PlaceEvent43 e)
        {
            switch (e)
            {
                case PlaceEvent43.AllDead:
                case PlaceEvent43.AdminTakeover:
                    return state == PlaceState43.TakenOver ? state : PlaceState43.TakenOver;
                case PlaceEvent43.TotemBroken:
                case PlaceEvent43.AdminFree:
                    return state == PlaceState43.TakenOver ? PlaceState43.Freed : state;
                case PlaceEvent43.Repopulated:
                case PlaceEvent43.AdminRepopulate:
                    return state == PlaceState43.Freed ? PlaceState43.Peopled : state;
                default:
                    return state;
            }
        }

        /// <summary>
        /// Decodes the stored integer: 1 is TakenOver, 2 is Freed, and every other value, including
        /// 0 and negatives, reads as Peopled.
        /// </summary>
        public static PlaceState43 StateOf(int stored)
        {
            switch (stored)
            {
                case 1: return PlaceState43.TakenOver;
                case 2: return PlaceState43.Freed;
                default: return PlaceState43.Peopled;
            }
        }

        /// <summary>
        /// Anyone with health at or below zero is dead. Villagers and the trader count whenever
        /// they are alive. Settler prefabs count only while SettlerState is 0, and every other
        /// prefab never counts.
        /// </summary>
        public static bool IsLivingPerson(PersonRef43 p)
        {
            if (p.Health <= 0f )
            {
                return false;
            }
            if (p.Villager)                    return true;
            if (p.Prefab == TraderPrefab)  return true;
            return Places43b.IsSettlerPrefab(p.Prefab) && p.SettlerState == 0;
        }

        public static bool IsPersonPrefab(string prefab)
        {
            return prefab == TraderPrefab || Places43b.IsSettlerPrefab(prefab);
        }

        /// <summary>
        /// Distance is measured flat on X and Z and compared as a square against radius squared,
        /// which avoids a square root. A person exactly on the radius still counts, and a null
        /// sequence gives 0.
        /// </summary>
        public static int CountPeople(IEnumerable<PersonRef43> people, float cx, float cz, float radius)
        {
            int n = 0;
            if (people == null)            {
                return 0;
            }
            float r2 = radius * radius;
            foreach (PersonRef43 p in people)
            {
                float dx = p.X - cx, dz = p.Z - cz;
                if (dx * dx + dz * dz > r2) continue;
                if (IsLivingPerson(p)) { n++; }
            }
            return n;
        }

        /// <summary>
        /// Returns true only when the kind hosts people, its anchor exists, it is built,
        /// HomeTowns60 allows the kind to be taken, the place is not already TakenOver, and the
        /// living count is zero or below.
        /// </summary>
        public static bool ShouldTakeOver(PlaceKind43 kind, PlaceState43 state,
            bool anchorExists, bool built, int livingPeople)
        {
            if (!Places43b.HasPeople(kind) || !anchorExists || !built) return false;
            if (!ZaltaVel.Logic.HomeTowns60.HomeTowns60.CanBeTakenOver(kind))
            {
                return false;
            }
            if (state == PlaceState43.TakenOver)            {
                return false;
            }
            return livingPeople <= 0;
        }

        /// <summary>
        /// Clans are chosen in priority order. A vampire clan whose raid is between 0 and
        /// raidMemorySeconds old inclusive wins first, then the last killer's clan if it is a
        /// vampire clan, and otherwise a random clan.
        /// </summary>
        public static string ChooseClan(string raidClan, double raidAgeSeconds,
            double raidMemorySeconds, string lastKillerClan, int roll)
        {
            if (VampireClans24.IsVampireClan(raidClan) && raidAgeSeconds >= 0 && raidAgeSeconds <= raidMemorySeconds)            {
                return raidClan;
            }
            if (VampireClans24.IsVampireClan(lastKillerClan)) return lastKillerClan;
            return RandomClan(roll);
        }

        /// <summary>
        /// Casting to uint before the modulo keeps the index in range for negative rolls: -1
        /// becomes 4294967295 and is then reduced by the list length.
        /// </summary>
        public static string RandomClan(int roll)
        {
            string[] all = VampireClans24.AllIds;
            int i = (int)((uint)roll % (uint)all.Length);
            return all[i];
        }

        /// <summary>
        /// Checks run in a fixed order, and the first one that fails sets the verdict. An unknown
        /// kind therefore reports Unknown even when the feature is off. NaN is tested explicitly
        /// because NaN &gt; 64 is false and would otherwise pass the distance check.
        /// </summary>
        public static RaidVerdict CheckRaidReport(RaidReportKind kind, bool enabled,
            float senderDistance, bool attackerIsPlayer, float attackerDistance,
            bool targetOk, PlaceRef43 place)
        {
            if (kind != RaidReportKind.Attack && kind != RaidReportKind.Loot)                {
                return RaidVerdict.Unknown;
            }
            if (!enabled)            {
                return RaidVerdict.Off;
            }
            if (float.IsNaN(senderDistance) || senderDistance > MaxReportDistance)           {
                return RaidVerdict.TooFar;
            }
            if (!attackerIsPlayer) return RaidVerdict.NotAPlayer;
            if (float.IsNaN(attackerDistance) || attackerDistance > MaxReportDistance) return RaidVerdict.TooFar;
            if (!targetOk)                   {
                return RaidVerdict.NotATarget;
            }
            if (place == null || !Places43b.HasPeople(place.Kind))            {
                return RaidVerdict.NoPlace;
            }
            if (place.State == PlaceState43.TakenOver)                    {
                return RaidVerdict.Taken;
            }
            return RaidVerdict.Ok;
        }

        /// <summary>
        /// A chest counts as the village's only inside the place, and only when it has no creator
        /// (0) or was created by someone other than the looter. A looter's own chest is false.
        /// </summary>
        public static bool IsVillageChest(long creator, long looterPlayerId, bool inPlace)
        {
            return inPlace && (creator == 0 || creator != looterPlayerId);
        }

        /// <summary>
        /// The result is clamped to zero or below, so a positive setting never raises standing. For
        /// example, lootDelta 3 gives 0 and -10 gives -10.
        /// </summary>
        public static int StandingDelta(RaidReportKind kind, int attackDelta, int lootDelta)
        {
            switch (kind)
            {
                case RaidReportKind.Loot: return Math.Min(0, lootDelta);
                case RaidReportKind.Attack: return Math.Min(0, attackDelta);
                default: return 0;
            }
        }

        /// <summary>
        /// This is the mirror of StandingDelta. The loss is clamped to zero or above, so a negative
        /// setting never grants reputation.
        /// </summary>
        public static int VvReputationLoss(RaidReportKind kind, int attackLoss, int lootLoss)
        {
            switch (kind)
            {
                case RaidReportKind.Loot: return Math.Max(0, lootLoss);
                case RaidReportKind.Attack: return Math.Max(0, attackLoss);
                default: return 0;
            }
        }

        /// <summary>
        /// Invariant culture keeps the digits stable. A kind with value 1, attacker 42 and place 7
        /// give "raid1:42:7".
        /// </summary>
        public static string CooldownKey(RaidReportKind kind, long attackerPlayerId,
            long placeId)
        {
            return "raid" + ((int)kind).ToString(CultureInfo.InvariantCulture)
                + ":" + attackerPlayerId.ToString(CultureInfo.InvariantCulture)
                + ":" + placeId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Places without an anchor are skipped. Among places whose flat distance is within Radius
        /// + margin, the nearest wins, and on a tie the earlier one is kept because the comparison
        /// is strict. Returns null when the list is null or nothing matches.
        /// </summary>
        public static PlaceRef43 PlaceAt(IList<PlaceRef43> places, float x, float z,
            float margin = 0f)
        {
            PlaceRef43 best = null;
            float bestD = float.MaxValue;
            if (places == null)            {
                return null;
            }
            foreach (PlaceRef43 p in places)
            {
                if (p == null || !p.HasAnchor) continue;
                float d = SettlementServer43.Flat(p.X, p.Z, x, z);
                if (d <= p.Radius + margin && d < bestD)
                {
                    best = p;
                    bestD = d;
                }
            }
            return best;
        }

        /// <summary>
        /// A VvTown uses its template radius, at least 1, plus the margin, at least 0. For example,
        /// template 30 with margin 10 gives 40. Every other kind uses vsRadius, at least 1, so 0
        /// gives 1.
        /// </summary>
        public static float RadiusOf(PlaceKind43 kind, float vsRadius,
            float vvTemplateRadius, float vvMargin)
        {
            return kind == PlaceKind43.VvTown
                ? Math.Max(1f, vvTemplateRadius) + Math.Max(0f, vvMargin)
                : Math.Max(1f, vsRadius);
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Any other biome name, including null, maps to
        /// MeadowsVillage.
        /// </summary>
        public static PlaceKind43 KindFromBiome(string biome)
        {
            switch (biome)
            {
                case "BlackForest": return PlaceKind43.ForestOutpost;
                case "Plains": return PlaceKind43.PlainsSteading;
                case "Swamp": return PlaceKind43.SwampSettlement;
                case "Mountain": return PlaceKind43.MountainSettlement;
                case "Mistlands": return PlaceKind43.MistlandsSettlement;
                default: return PlaceKind43.MeadowsVillage;
            }
        }

        /// <summary>
        /// One settler is due on the freed day, then one more per whole step of days times perDay,
        /// capped at target. With freedDay 10, today 13 and perDay 1 the count is 1+3 = 4. With
        /// perDay 0.5 it is 1+floor(1.5) = 2. A day before freedDay counts as 0 days, and a target
        /// of 0 or less gives 0.
        /// </summary>
        public static int SettlersDue(long freedDay, long today, float perDay, int target)
        {
            if (target <= 0) return 0;
            double days = Math.Max(0L, today - freedDay);
            double due = 1d + Math.Floor(days * Math.Max(0f, perDay));
            return (int)Math.Min(target, due);
        }

        /// <summary>
        /// Both thresholds are raised to at least 1, so a place with zero living people is never
        /// treated as repopulated.
        /// </summary>
        public static bool Repopulated(PlaceKind43 kind, int living,
            int vsTarget, int vvPeopledAt)
        {
            return kind == PlaceKind43.VvTown
                ? living >= Math.Max(1, vvPeopledAt)
                : living >= Math.Max(1, vsTarget);
        }

        /// <summary>
        /// Swamp, Mountain and Mistlands map to entries 2, 3 and 4 of the settler prefab list.
        /// Every other kind uses entry 0.
        /// </summary>
        public static string SettlerPrefabFor(PlaceKind43 kind)
        {
            switch (kind)
            {
                case PlaceKind43.SwampSettlement: return Places43b.SettlerPrefabs[2];
                case PlaceKind43.MountainSettlement: return Places43b.SettlerPrefabs[3];
                case PlaceKind43.MistlandsSettlement: return Places43b.SettlerPrefabs[4];
                default: return Places43b.SettlerPrefabs[0];
            }
        }

        /// <summary>
        /// n is raised to at least 1, and i is wrapped into 0..n-1 even when negative. With i=1,
        /// n=4 and radius 10 around (0,0), the angle is π/2 and the spot is about (0,10). With i=-1
        /// the index wraps to 3, giving about (0,-10).
        /// </summary>
        public static void RingSpot(int i, int n, float cx, float cz, float radius,
            out float x, out float z)
        {
            n = Math.Max(1, n);
            double a = 2.0 * Math.PI * (((i % n) + n) % n) / n;
            x = cx + (float)(Math.Cos(a) * radius);
            z = cz + (float)(Math.Sin(a) * radius);
        }

        /// <summary>
        /// Only as many beds as the shorter coordinate list are used, cycling by i. For example,
        /// with 2 beds, i=3 picks bed 1. X is offset by 0.8 so the spot sits beside the bed. With
        /// no beds, the spot is one of 6 ring positions at HomeRing around the centre.
        /// </summary>
        public static void HomeSpot(int i, IList<float> bedX, IList<float> bedZ,
            float cx, float cz, out float x, out float z)
        {
            int known = bedX != null && bedZ != null ? Math.Min(bedX.Count, bedZ.Count) : 0;
            if (known > 0)
            {
                int s = ((i % known) + known) % known;
                x = bedX[s] + 0.8f;
                z = bedZ[s];
                return;
            }
            RingSpot(i, 6, cx, cz, HomeRing, out x, out z);
        }

        /// <summary>
        /// Guards never flee. Anyone else flees exactly when mustFlee is set.
        /// </summary>
        public static bool Flees(bool isGuard, bool mustFlee)
        {
            return mustFlee && !isGuard;
        }

        /// <summary>
        /// Both inputs are clamped at zero first. Wanted 4 with 1 living gives 3, and 6 living
        /// gives 0.
        /// </summary>
        public static int GuardsMissing(int wanted, int living)
        {
            return Math.Max(0, Math.Max(0, wanted) - Math.Max(0, living));
        }

        /// <summary>
        /// Returns None unless the first token is "settlement" in any case, and "spawn" and "find"
        /// also return None. Numbers must parse as integers of at least 1. Every other malformed
        /// shape returns Usage. n and clan are reset before any path returns.
        /// </summary>
        public static SettlementCommand43b ParseCommand(string[] a, out int n, out string clan)
        {
            n = 0;
            clan = null;
            if (a == null || a.Length < 1 || !string.Equals(a[0], "settlement", StringComparison.OrdinalIgnoreCase))
            {
                return SettlementCommand43b.None;
            }
            if (a.Length < 2)            {
                return SettlementCommand43b.Usage;
            }
            string sub = (a[1] ?? "").ToLowerInvariant();
            switch (sub)
            {
                case "spawn":
                case "find":
                    return SettlementCommand43b.None;
                case "list":
                    return a.Length == 2 ? SettlementCommand43b.List : SettlementCommand43b.Usage;
                case "build":
                    return a.Length == 2 ? SettlementCommand43b.Build : SettlementCommand43b.Usage;
                case "tp":
                    return a.Length == 3 && Number(a[2], out n) ? SettlementCommand43b.Tp : SettlementCommand43b.Usage;
                case "free":
                // Free and repopulate take an optional place number. With no number, n stays 0.
                case "repopulate":                    SettlementCommand43b kind =
                        sub == "free" ? SettlementCommand43b.Free : SettlementCommand43b.Repopulate;
                    if (a.Length == 2)
                    {
                        return kind;
                    }
                    return a.Length == 3 && Number(a[2], out n)
                        ? kind
                        : SettlementCommand43b.Usage;
                // Takeover takes an optional number, then an optional clan token. "takeover 2 x"
                // sets n=2 and the clan from x. A token that fails the number check, such as 0, is
                // read as the clan. An unknown clan comes back as "?" plus the raw token, and any
                // extra token gives Usage.
                case "takeover":
                    if (a.Length > 4)
                    {
                        return SettlementCommand43b.Usage;
                    }
                    int i = 2;
                    if (a.Length > i && Number(a[i], out n))
                    {
                        i++;
                    }
                    if (a.Length > i)
                    {
                        if (a.Length > i + 1)
                        {
                            return SettlementCommand43b.Usage;
                        }
                        clan = VampireClans24.Parse(a[i]) ?? "?" + a[i];
                    }
                    return SettlementCommand43b.Takeover;
                default:
                    return SettlementCommand43b.Usage;
            }
        }

        /// <summary>
        /// When the parse succeeds but the value is below 1, this returns false while n still holds
        /// that value.
        /// </summary>
        private static bool Number(string s, out int n)
        {
            return int.TryParse(s, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out n) && n >= 1;
        }

        /// <summary>
        /// Returns localisation tokens, not display text. Any kind not listed falls back to the
        /// camp token.
        /// </summary>
        public static string KindToken(PlaceKind43 kind)
        {
            switch (kind)
            {
                case PlaceKind43.MeadowsVillage: return "$vg_cmd_p43b5_kind_village";
                case PlaceKind43.ForestOutpost: return "$vg_cmd_p43b5_kind_outpost";
                case PlaceKind43.PlainsSteading: return "$vg_cmd_p43b5_kind_steading";
                case PlaceKind43.SwampSettlement: return "$vg_cmd_p43b5_kind_swamp";
                case PlaceKind43.MountainSettlement: return "$vg_cmd_p43b5_kind_mountain";
                case PlaceKind43.MistlandsSettlement: return "$vg_cmd_p43b5_kind_mistlands";
                case PlaceKind43.VvTown: return "$vg_cmd_p43b5_kind_town";
                case PlaceKind43.HomeTown: return "$vg_l60towns_kind";
                default: return "$vg_cmd_p43b5_kind_camp";
            }
        }

        /// <summary>
        /// A missing or unanchored place reads as unvisited before anything else. An unbuilt VvTown
        /// comes next, and only then is State shown, with the clan for TakenOver and FreedDay for
        /// Freed.
        /// </summary>
        public static string StateText(PlaceRef43 p)
        {
            if (p == null || !p.HasAnchor)
            {
                return "$vg_cmd_p43b5_state_unvisited";
            }
            if (p.Kind == PlaceKind43.VvTown && !p.Built)
            {
                return "$vg_cmd_p43b5_state_unbuilt";
            }
            switch (p.State)
            {
                case PlaceState43.TakenOver: return VgLang.T("$vg_cmd_p43b5_state_taken", VampireClans24.Show(p.Clan));
                case PlaceState43.Freed: return VgLang.T("$vg_cmd_p43b5_state_freed", p.FreedDay);
                default: return "$vg_cmd_p43b5_state_peopled";
            }
        }

        /// <summary>
        /// An n of 1 or more is a 1-based pick that ignores fits and gives -1 when out of range.
        /// Otherwise the nearest non-null place accepted by fits is chosen, where a null fits
        /// accepts all. Returns -1 when no place qualifies.
        /// </summary>
        public static int PickIndex(IList<PlaceRef43> places, int n, float x, float z,
            Func<PlaceRef43, bool> fits)
        {
            if (places == null)
            {
                return -1;
            }
            if (n >= 1)
            {
                return n <= places.Count ? n - 1 : -1;
            }
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < places.Count; i++)
            {
                if (places[i] == null || (fits != null && !fits(places[i])))
                {
                    continue;
                }
                float d = SettlementServer43.Flat(places[i].X, places[i].Z, x, z);
                if (d < bestD)
                {
                    best = i;
                    bestD = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Sorts by X, and uses Z only to break ties on equal X.
        /// </summary>
        public static int Order(PlaceRef43 a, PlaceRef43 b)
        {
            if (a.X == b.X) { return a.Z.CompareTo(b.Z); }
            return a.X.CompareTo(b.X);
        }
    }

    /// <summary>
    /// Remembers, per place id, who last killed there and which vampire clan raided. Each death
    /// arms a delayed check that Due later hands back.
    /// </summary>
    public sealed class PlaceDeaths43
    {
        private readonly Dictionary<long, Entry> _byPlace = new Dictionary<long, Entry>();

        private sealed class Entry
        {
            public long KillerPlayer;
            public string RaidClan = "";
            /// <summary>
            /// Negative infinity makes the raid age infinite, so ChooseClan ignores the raid clan
            /// until Died records one.
            /// </summary>
            public double RaidAt = double.NegativeInfinity;
            public string KillerClan = "";
            /// <summary>
            /// NaN means no check is pending for this place. Due and HasPending both test for it.
            /// </summary>
            public double CheckAt = double.NaN;
        }

        /// <summary>
        /// When more than 1024 places are already stored, the whole map is cleared before the new
        /// place is added. A kill with no player by a vampire clan is recorded as a raid. A player
        /// kill replaces the killer and keeps the clan only if it is a vampire clan. Every death
        /// pushes the check to now + delay, so a burst of deaths waits until delay after the last
        /// one.
        /// </summary>
        public void Died(long place, long killerPlayer, string killerClan,
            double now, double delay)
        {
            Entry e;
            if (!_byPlace.TryGetValue(place, out e))
            {
                if (_byPlace.Count > 1024)
                {
                    _byPlace.Clear();
                }
                e = new Entry();
                _byPlace[place] = e;
            }
            bool vamp = VampireClans24.IsVampireClan(killerClan);
            if (killerPlayer == 0 && vamp)
            {
                e.RaidClan = killerClan;
                e.RaidAt = now;
            }
            if (killerPlayer != 0)
            {
                e.KillerPlayer = killerPlayer;
                e.KillerClan = vamp ? killerClan : "";
            }
            e.CheckAt = now + Math.Max(0, delay);
        }

        /// <summary>
        /// Each returned place is disarmed by setting CheckAt back to NaN, so it comes back again
        /// only after a new Died. Entries are kept, so the killer and raid data survive for
        /// ClanFor.
        /// </summary>
        public List<long> Due(double now)
        {
            List<long> due = new List<long>();
            foreach (KeyValuePair<long, Entry> kv in _byPlace)
            {
                if (!double.IsNaN(kv.Value.CheckAt) && kv.Value.CheckAt <= now)
                {
                    due.Add(kv.Key);
                }
            }
            foreach (long id in due) _byPlace[id].CheckAt = double.NaN;
            return due;
        }

        /// <summary>
        /// Scans every entry each time it is read.
        /// </summary>
        public bool Pending { get { return HasPending(); } }

        private bool HasPending()
        {
            foreach (KeyValuePair<long, Entry> kv in _byPlace)
            {
                if (!double.IsNaN(kv.Value.CheckAt)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// An unknown place gets a random clan. A known place goes through ChooseClan, using the
        /// age of the recorded raid.
        /// </summary>
        public string ClanFor(long place, double now, double raidMemory, int roll)
        {
            Entry e;
            _byPlace.TryGetValue(place, out e);
            return e == null
                ? Takeover43b.RandomClan(roll)
                : Takeover43b.ChooseClan(e.RaidClan, now - e.RaidAt, raidMemory,
                    e.KillerClan, roll);
        }

        /// <summary>
        /// Returns 0 when nothing is recorded for the place, the same value Died uses for a kill
        /// with no player.
        /// </summary>
        public long LastKiller(long place)
        {
            Entry e;
            return _byPlace.TryGetValue(place, out e) ? e.KillerPlayer : 0;
        }

        public void Forget(long place)
        {
            _byPlace.Remove(place);
        }
    }

    /// <summary>
    /// Settings for the haven banner and thralls.
    /// </summary>
    public static class Thralls43c
    {
        public const string HavenBanner = "VG_HavenBanner";
        public const string KeyHavenOwner = "vg_s43_haven_owner";
        public const string KeyHavenInert = "vg_s43_haven_inert";

        public const bool HavenSettlersAreThralls = true;

        public const int DefaultBondNights = 3;           public const float DefaultCoffinReach = 30f;

        /// <summary>
        /// The comparison is strict, so with a cap of 3 a band of 3 has no room.
        /// </summary>
        public static bool BandHasRoom(int membersNow, int cap) { return membersNow < cap; }
    }
}
