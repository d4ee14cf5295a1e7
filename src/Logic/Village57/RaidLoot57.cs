/*
 * Holds the pure rules for raid loot: network and stored-key names, text tokens, and tuning
 * constants. It also covers the comma-separated "item:count" ledger format, chest capacity and
 * timed decay of goods, the choice of a home camp, step-by-step movement, chest placement and the
 * permission check for taking from a chest. For a raided caravan, CargoOf first works out what the
 * trip carries. ToCamp or Straight then hands that cargo to the world's CarryDirector57 and, on
 * success, marks the trip with ToCamp57.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Village55;

namespace ZaltaVel.Logic.Village57
{
    // Pure 57 core. No Unity, no ZDO, no tables.
    //
    //   RaidLoot57.Split() is sum-preserving for everything, including 0.
    //   CheckTake() decides who may take from a camp's chest.
    public static class RaidLoot57
    {
        public const string RpcTake = "VG_L57LootTake";
        public const string RpcGive = "VG_L57LootGive";

        /// <summary>
        /// These arrays can name constants declared further down because const values are fixed at
        /// compile time, not at static initialization.
        /// </summary>
        public static readonly string[] Rpcs = { RpcTake, RpcGive };
        public static readonly string[] ZdoKeys =
        {
            KeyCarry, KeyCamp, KeyWalk, KeySpeed, KeyChest, KeyLoot, KeyFreed
        };
        public static readonly string[] HistoryTokens = { TokHistCarried };

        public const string KeyCarry = "vg_l57_carry";
        public const string KeyCamp = "vg_l57_camp";
        public const string KeyWalk = "vg_l57_walk";
        public const string KeySpeed = "vg_l57_speed";
        public const string KeyChest = "vg_l57_chest";
        public const string KeyLoot = "vg_l57_loot";
        public const string KeyFreed = "vg_l57_freed";

        // Texts.
        public const string TokHistCarried = "$vg_l534_hist_l57_carried";
        public const string TokCarryNear = "$vg_l57_msg_carry";
        public const string TokHover = "$vg_l57_hover";
        public const string TokHoverFreed = "$vg_l57_hover_freed";
        public const string TokHoverEmpty = "$vg_l57_hover_empty";
        public const string TokTaken = "$vg_l57_msg_taken";
        public const string Section = "CaravanRaidLoot";

        // Defaults.
        public const float DefaultWalkSpeed = 2.5f;
        public const int DefaultChestSize = 100;
        public const float DefaultGoodsLastDays = 0f;
        public const float DefaultDaySeconds = 1800f;
        public const string ChestPrefab = "VG_LootChest58";

        /// <summary>
        /// Only refusals that have their own text map to a token. NoChest, Busy, Ok and any other
        /// verdict return an empty string.
        /// </summary>
        public static string RefusalToken(LootTakeVerdict57 v)
        {
            switch (v)
            {
                case LootTakeVerdict57.Off: return "$vg_l57_refused_off";
                case LootTakeVerdict57.TooFar: return "$vg_l57_refused_far";
                case LootTakeVerdict57.NotVampire: return "$vg_l57_refused_mortal";
                case LootTakeVerdict57.WrongClan: return "$vg_l57_refused_clan";
                case LootTakeVerdict57.Empty: return "$vg_l57_refused_empty";
                default: return "";
            }
        }

        // --- step pacing -------------------------------------------------------
        public const float StepSeconds = 2f;
        public const float CampSeconds = 30f;
        public const float MaxStepSeconds = 30f;
        public const float ArriveRange = 8f;
        // Aim distance ahead of the carrier.
        public const float WalkAhead = 30f;
        public const float WalkRewrite = 5f;
        public const float TakeDistance = 6f;
        public const float TakeCooldownSeconds = 1f;
        public const float TotemToCamp = 40f;
        public const int MaxGiveKinds = 16;

        /// <summary>
        /// Gives each of the n parts count / n, and the first count % n parts one extra; for
        /// example, Split(7, 3) returns 3, 2, 2. A negative count is treated as 0, and n &lt;= 0
        /// returns an empty list.
        /// </summary>
        public static List<int> Split(int count, int n)
        {
            List<int> v = new List<int>();
            if (n <= 0) return v;
            int c = Math.Max(0, count);
            int each = c / n, extra = c % n;
            for (int i = 0; i < n; i++) v.Add(each + (i < extra ? 1 : 0));
            return v;
        }

        // --- ledger wire format -----------------------------------------------
        static string Clean(string s)
        {
            // Removes every character that separates fields in the ledger or the store text, so a
            // name cannot break either format.
            return (s ?? "").Replace(":", "").Replace(",", "").Replace("@", "").Replace("\t", "").Replace("\n", "");
        }
        public static string Share(string item, int count)
        {
            // A negative count is written as 0.
            return Clean(item) + ":" + Math.Max(0, count).ToString(CultureInfo.InvariantCulture);
        }
        // Split at the LAST colon.
        public static bool ParseShare(string s, out string item, out int count)
        {
            item = ""; count = 0;
            if (string.IsNullOrEmpty(s)) return false;
            // The colon must exist and must not be first, so the item is never empty. For
            // "iron:3", colon is 4, giving item "iron" and count 3. A failed TryParse can leave a
            // value in count, so count is reset to 0 on every failure.
            int colon = s.LastIndexOf(':');
            if (colon <= 0
                || !int.TryParse(s.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                || count < 0)
            { count = 0; return false; }
            item = s.Substring(0, colon);
            return true;
        }
        // Sums duplicate items, in first-seen order.
        public static string Pack(IEnumerable<Goods57> goods)
        {
            // The list keeps first-seen order and the dictionary adds up the counts; for example,
            // iron 2, wood 1, iron 3 packs as "iron:5,wood:1". Null entries, empty items and
            // non-positive counts are skipped.
            List<string> order = new List<string>();
            Dictionary<string, int> sum = new Dictionary<string, int>(StringComparer.Ordinal);
            if (goods != null) foreach (Goods57 g in goods)
            {
                if (g == null || string.IsNullOrEmpty(g.Item) || g.Count <= 0) continue;
                if (!sum.ContainsKey(g.Item)) { sum[g.Item] = 0; order.Add(g.Item); }
                sum[g.Item] += g.Count;
            }
            return string.Join(",", order.Select(i => Share(i, sum[i])).ToArray());
        }
        /// <summary>
        /// Returns fresh Goods57 copies and leaves the input unchanged. A merged entry keeps the At
        /// of its first occurrence; later duplicates only add their Count.
        /// </summary>
        public static List<Goods57> Merge(IEnumerable<Goods57> goods)
        {
            List<Goods57> v = new List<Goods57>();
            if (goods != null) foreach (Goods57 g in goods)
            {
                if (g == null || string.IsNullOrEmpty(g.Item) || g.Count <= 0) continue;
                Goods57 have = v.Find(x => x.Item == g.Item);
                if (have != null) have.Count += g.Count;
                else v.Add(new Goods57(g.Item, g.Count, g.At));
            }
            return v;
        }
        // Malformed pieces are skipped, never a throw.
        public static List<Goods57> Unpack(string s)
        {
            // Stops after MaxGiveKinds accepted entries, so at most 16 are returned. Duplicates
            // are not merged here, and every entry gets At = 0.
            List<Goods57> v = new List<Goods57>();
            if (string.IsNullOrEmpty(s)) return v;
            foreach (string piece in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (v.Count >= MaxGiveKinds) break;
                string item;
                int count;
                if (ParseShare(piece, out item, out count) && count > 0 && item.Length > 0)
                    v.Add(new Goods57(item, count, 0));
            }
            return v;
        }

        /// <summary>
        /// Adds only what fits under chestSize minus the camp's current Total, and returns the
        /// amount added; the caller keeps the rest. For example, size 100, Total 95 and count 10
        /// adds 5. Each call adds a separate dated batch, so Decay ages each batch on its own.
        /// </summary>
        public static int AddToChest(CampLoot57 c, string item, int count, double now, int chestSize)
        {
            if (c == null || string.IsNullOrEmpty(item) || count <= 0) return 0;
            int room = Math.Max(0, chestSize) - c.Total;
            int push = Math.Min(count, Math.Max(0, room));
            if (push <= 0) return 0;
            c.Goods.Add(new Goods57(item, push, now));
            return push;
        }

        /// <summary>
        /// A non-positive or NaN lastSeconds turns decay off. The loop runs backwards so RemoveAt
        /// does not skip the next entry. For example, with At 100, now 1900 and lastSeconds 1800,
        /// the batch is removed because the age equals the limit.
        /// </summary>
        public static int Decay(CampLoot57 c, double now, double lastSeconds)
        {
            if (c == null || !(lastSeconds > 0)) return 0;
            int lost = 0;
            for (int i = c.Goods.Count - 1; i >= 0; i--)
                if (now - c.Goods[i].At >= lastSeconds) { lost += Math.Max(0, c.Goods[i].Count); c.Goods.RemoveAt(i); }
            return lost;
        }

        // --- sites and choice --------------------------------------------------
        public static string CampKey(float x, float z)
        {
            // Math.Round uses banker's rounding, so 2.5 rounds to 2; for example, (10.4, -3.6)
            // gives "10_-4".
            return ((int)Math.Round(x)).ToString(CultureInfo.InvariantCulture) + "_"
                + ((int)Math.Round(z)).ToString(CultureInfo.InvariantCulture);
        }
        public static float Flat(float ax, float az, float bx, float bz) { return Caravans54_2.Flat(ax, az, bx, bz); }
        /// <summary>
        /// Skips null and freed camps, and camps of other clans when a clan is given. On equal
        /// distance the earlier camp wins, and the result is null if no camp qualifies.
        /// </summary>
        public static Camp57 Nearest(IEnumerable<Camp57> camps, float x, float z, string clan = null)
        {
            Camp57 best = null;
            float bestD = float.MaxValue;
            if (camps != null) foreach (Camp57 c in camps)
            {
                if (c == null || c.Freed) continue;
                if (clan != null && c.Clan != clan) continue;
                float d = Flat(c.X, c.Z, x, z);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }
        /// <summary>
        /// Tries three options in order: the non-freed origin camp (Own), then the nearest camp of
        /// the same vampire clan (Clan), then the nearest non-freed camp of any clan (Any). If none
        /// of these exists, kind stays None and the result is null.
        /// </summary>
        public static Camp57 ChooseHome(string originKey, string clan, IList<Camp57> camps, float x, float z, out HomeKind57 kind)
        {
            kind = HomeKind57.None;
            if (camps == null) return null;
            if (!string.IsNullOrEmpty(originKey)) foreach (Camp57 c in camps)
                if (c != null && c.Key == originKey && !c.Freed) { kind = HomeKind57.Own; return c; }
            if (VampireClans24.IsVampireClan(clan))
            {
                Camp57 c = Nearest(camps, x, z, clan);
                if (c != null) { kind = HomeKind57.Clan; return c; }
            }
            Camp57 any = Nearest(camps, x, z);
            if (any != null) kind = HomeKind57.Any;
            return any;
        }

        // --- movement -----------------------------------------------------------
        public static Pt54 Ahead(float x, float z, float tx, float tz, float ahead = WalkAhead)
        {
            // Returns the target when it lies within the ahead distance. Otherwise it returns the
            // point that distance along the line; for example, from (0,0) toward (100,0) the
            // result is (30,0). The 0.01 guard prevents division by zero.
            float d = Flat(x, z, tx, tz);
            return d <= ahead || d < 0.01f ? new Pt54(tx, tz)
                : new Pt54(x + (tx - x) / d * ahead, z + (tz - z) / d * ahead);
        }
        // One step along the aim. This clamps — a target is never stepped past.
        public static Pt54 StepToward(float x, float z, float tx, float tz, float speed, float dt)
        {
            // Negative speed or dt counts as 0. For example, a speed of 2.5 over 2 seconds moves 5
            // units, and the carrier lands exactly on the target once the step reaches it.
            float d = Flat(x, z, tx, tz), step = Math.Max(0, speed) * Math.Max(0, dt);
            return d < 0.01f || step >= d ? new Pt54(tx, tz)
                : new Pt54(x + (tx - x) / d * step, z + (tz - z) / d * step);
        }

        // The offset is in the totem's local frame and is rotated by the totem yaw.
        public static ChestSpot57 ChestSpot(float totemX, float totemY, float totemZ, float totemYaw,
                                            float dx, float dy, float dz, float dyaw)
        {
            // A yaw of 90 turns the local offset (0,0,1) into roughly (1,0) in the world.
            double r = totemYaw * Math.PI / 180.0;
            float wx = (float)(dx * Math.Cos(r) + dz * Math.Sin(r));
            float wz = (float)(-dx * Math.Sin(r) + dz * Math.Cos(r));
            // C# % keeps the sign of the dividend, so a negative result is moved into 0..360; for
            // example, -30 becomes 330.
            float ry = (totemYaw + dyaw) % 360f;
            if (ry < 0) ry += 360f;
            return new ChestSpot57 { X = totemX + wx, Y = totemY + dy, Z = totemZ + wz, Yaw = ry };
        }
        /// <summary>
        /// The chest of a freed camp is open to everyone.
        /// </summary>
        public static bool OpenToAll(bool freed) { return freed; }

        /// <summary>
        /// The checks run in a fixed order, and the first one that fails is the verdict. A NaN
        /// distance counts as too far. An empty chest is reported only after all permission checks
        /// pass. Unless the camp is freed, the camp clan must be a vampire clan and must equal the
        /// player's clan.
        /// </summary>
        public static LootTakeVerdict57 CheckTake(bool enabled, bool chestOk, float distance, bool cooled,
                                                  bool freed, bool isVampire, string playerClan, string campClan,
                                                  int goods)
        {
            if (!enabled) return LootTakeVerdict57.Off;
            if (!chestOk) return LootTakeVerdict57.NoChest;
            if (float.IsNaN(distance) || distance > TakeDistance) return LootTakeVerdict57.TooFar;
            if (!cooled) return LootTakeVerdict57.Busy;
            if (!OpenToAll(freed))
            {
                if (!isVampire) return LootTakeVerdict57.NotVampire;
                if (!VampireClans24.IsVampireClan(campClan) || playerClan != campClan) return LootTakeVerdict57.WrongClan;
            }
            if (goods <= 0) return LootTakeVerdict57.Empty;
            return LootTakeVerdict57.Ok;
        }
        public static bool AcceptFromServer(long sender, long serverPeer)
        {
            // Sender 0 is always rejected, even when serverPeer is also 0.
            return sender == serverPeer && sender != 0;
        }

        // Null = nothing carried.
        public static PackCargo55 CargoOf(ICaravanWorld54 w, CaravanSettings54 s, CaravanTrip54 t)
        {
            // Only outbound trips read the home place's stock and take a random draw. Otherwise
            // the cargo is computed with no stock and 0.0, and the stock count falls back to 6
            // when settings are missing. Cargo with an empty item or a non-positive count is
            // returned as null.
            if (w == null || t == null || !Caravans55_6.Carrying(t)) return null;
            bool outbound = t.Phase == TripPhase54.Outbound;
            CaravanPlace54 from = null;
            if (outbound) foreach (CaravanPlace54 q in w.Places()) if (q != null && q.Id == t.HomeId) { from = q; break; }
            PackCargo55 cargo = Caravans55_6.Cargo(t,
                outbound && from != null ? w.StockOf(from) : null,
                outbound ? w.Random() : 0.0,
                s != null ? s.StockCount : 6);
            return cargo != null && !string.IsNullOrEmpty(cargo.Item) && cargo.Count > 0 ? cargo : null;
        }
        public static bool ToCamp(ICaravanWorld54 w, CaravanTrip54 t, PackCargo55 cargo)
        {
            // The world must implement ILootWorld57 and have a Carry director. If RaidersTake
            // refuses, the trip is left unchanged. A missing cargo is passed on as "" and 0.
            ILootWorld57 h = w as ILootWorld57;
            if (h == null || t == null || h.Carry == null) return false;
            Pt54 p = Caravans54_2.TripPoint(t, t.Progress);
            CarryDirector57 c = h.Carry;
            if (!c.RaidersTake(h, t.Raiders, p.X, p.Z,
                (cargo != null ? cargo.Item : null) ?? "", cargo != null ? cargo.Count : 0, t.Id, t.HomeId)) return false;
            // Raiders are cleared and the flag is set only after the carry director accepts,
            // followed by a notice within 100 units of the raid point.
            t.Raiders.Clear();
            t.ToCamp57 = true;
            w.MessageNear(p.X, p.Z, 100f, TokCarryNear);
            return true;
        }
        public static bool Straight(ICaravanWorld54 w, CaravanTrip54 t, PackCargo55 cargo, float x, float z)
        {
            // Unlike ToCamp, this needs real cargo, keeps the raiders and sends no notice.
            ILootWorld57 h = w as ILootWorld57;
            if (h == null || t == null || cargo == null || h.Carry == null) return false;
            if (!h.Carry.Straight(h, x, z, cargo.Item, cargo.Count, t.Id)) return false;
            t.ToCamp57 = true;
            return true;
        }
    }
}
