/*
 * Pure game rules for raider camps, captured vampires, talking totems, clan betrayals and
 * seer-delayed raids, with a text save format for their state. A camp or totem position is hashed
 * with the world seed to pick a clan, so every process derives the same clan for the same spot.
 * Cleared camps are tracked through rounded-coordinate stamp keys and a fixed run of numbered
 * counter keys. Verdict methods turn plain inputs into enum outcomes whose check order decides
 * which outcome wins. Captives are encoded as pipe-separated records, betrayals live in a
 * per-player, per-clan book, and Store writes and reads all of it as a "v1" header followed by
 * tab-separated B, C and W lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// S43b — raider bases, vampire prisoners, and totems that talk back.
    ///
    /// Cleared camps are counted, up to a cap.
    ///
    /// Nothing in this file touches a Unity type, so it is unit tested directly.
    /// </summary>
    public static class Camps43b
    {
        /// <summary>
        /// Inclusive horizontal radius that StampMatches uses to decide a camp and a totem are the
        /// same place.
        /// </summary>
        public const float CampMatchRadius = 32f;
        /// <summary>
        /// StampPrefix begins with CountPrefix, so a lookup by CountPrefix alone would also match
        /// stamp keys; NextCountKey only builds exact numbered keys.
        /// </summary>
        public const string StampPrefix = "vs_camp_cleared_at_";
        public const string CountPrefix = "vs_camp_cleared_";
        /// <summary>
        /// Upper bound of NextCountKey's loop; counter keys run from 1 to this value.
        /// </summary>
        public const int MaxCountedCamps = 10;

        public const float TotemToCampMax = 40f;

        /// <summary>
        /// Limit for CheckTotemReport; MaxBreakerDistance below is the limit for BreakerCounts.
        /// </summary>
        public const float MaxReportDistance = 80f;
        public const float MaxBreakerDistance = 60f;
        /// <summary>
        /// Grace days WaitExpired allows after the raid night before a wait is given up.
        /// </summary>
        public const int WaitGiveUpDays = 3;

        /// <summary>
        /// The totem's clan. A stored clan wins; otherwise the camp's position decides,
        /// or the totem's own position when no camp was found.
        /// </summary>
        public static string TotemClan(string stored, bool campFound,
            int worldSeed, float campX, float campZ, float totemX, float totemZ)
        {
            // A stored value only wins when VampireClans24 recognises it as a clan; anything else
            // falls through to the position hash.
            if (VampireClans24.IsVampireClan(stored)) return stored;
            return campFound ? ClanFor(worldSeed, campX, campZ)
                             : ClanFor(worldSeed, totemX, totemZ);
        }

        // --- the rule, one place ------------------------------------------
        public static string ClanFor(int worldSeed, float x, float z)
        {
            // FNV-1a over the world seed and the rounded coordinates, then an index
            // into the shared clan table. Never string.GetHashCode() for this: it
            // differs between processes.
            uint h = 2166136261u;
            // Each of the three ints is fed in as four bytes, lowest byte first. Coordinates are
            // rounded first, so 9.6 and 10.4 both hash as 10; Math.Round rounds halves to even, so
            // 10.5 gives 10 and 11.5 gives 12.
            foreach (int v in new int[] {
                worldSeed, (int)Math.Round(x), (int)Math.Round(z) })
            {
                for (int i = 0; i < 4; ++i)
                {
                    h ^= (byte)(v >> (8 * i));
                    h *= 16777619u;
                }
            }
            // Extra mixing spreads the high bits into the low ones before the modulo, which mostly
            // depends on low bits.
            h ^= h >> 15;
            h *= 0x2c1b3c6du;
            h ^= h >> 12;
            // The modulo keeps the index in 0 to Length-1, so any seed and position yields a clan
            // from the table.
            return VampireClans24.AllIds[h % (uint)VampireClans24.AllIds.Length];
        }

        /// <summary>
        /// Horizontal distance that ignores height: (0,0) to (3,4) gives 5.
        /// </summary>
        public static float Flat(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // --- stamps and counts --------------------------------------------
        public static string StampKey(float x, float z)
        {
            // Rounded whole coordinates with invariant culture keep keys stable across locales,
            // for example (12.6, -3.4) becomes "vs_camp_cleared_at_13_-3".
            return StampPrefix +
                ((int)Math.Round(x)).ToString(CultureInfo.InvariantCulture) + "_" +
                ((int)Math.Round(z)).ToString(CultureInfo.InvariantCulture);
        }

        public static bool StampMatches(float campX, float campZ, float totemX, float totemZ)
        {
            // Inclusive, so a totem exactly 32 away still matches.
            return Flat(campX, campZ, totemX, totemZ) <= CampMatchRadius;
        }

        /// <summary>The next unused "cleared camp" counter, or null when all 10 are
        /// there.</summary>
        public static string NextCountKey(Func<string, bool> isSet)
        {
            // Returns the lowest unset key, so gaps are refilled: with keys 1 and 2 set the result
            // is "vs_camp_cleared_3". A null isSet makes key 1 come back every time.
            for (int i = 1; i <= MaxCountedCamps; ++i)
            {
                string key = CountPrefix + i.ToString(CultureInfo.InvariantCulture);
                if (isSet == null || !isSet(key)) return key;
            }
            return null;
        }

        // --- the totem's voice --------------------------------------------
        public static string TotemHover(string clan)
        {
            // Built from localisation tokens; a clan VampireClans24 does not recognise gets the
            // unknown-clan token instead of its display token.
            return "$vg_s43b4_totem_name (" +
                (VampireClans24.IsVampireClan(clan)
                    ? VampireClans24.DisplayToken(clan) : "$vg_s43b4_clan_unknown") +
                ")\n<color=orange>$vg_s43b4_totem_hint</color>";
        }

        public enum TotemVerdict { Ok, NotOnline, NotATotem, TooFar }

        public static TotemVerdict CheckTotemReport(
            bool senderOnline, bool knownTotem, float senderDistance)
        {
            // Checks run online, then totem, then distance, so an offline sender is reported as
            // NotOnline even when also too far.
            if (!senderOnline) return TotemVerdict.NotOnline;
            if (!knownTotem) return TotemVerdict.NotATotem;
            // Written as a negated <= so a NaN distance fails and returns TooFar.
            if (!(senderDistance <= MaxReportDistance)) return TotemVerdict.TooFar;
            return TotemVerdict.Ok;
        }

        // --- the prisoners --------------------------------------------------
        public static bool BreakerCounts(bool online, float distance)
        {
            // A NaN distance compares false, so such a breaker never counts.
            return online && distance <= MaxBreakerDistance;
        }

        public enum AbductVerdict { Ok, Off, HasCaptive, NoLuck, NoCamp, NoCandidate }

        /// <summary>The chance first, the one-prisoner limit next, and only then the
        /// search for a camp and a candidate.</summary>
        public static AbductVerdict CanAbduct(
            float chance, double roll, bool hasCaptive, bool hasCamp, int candidates)
        {
            // The negated test also catches NaN, zero and negative chances; it runs before the
            // roll so a disabled feature never reports NoLuck.
            if (!(chance > 0f)) return AbductVerdict.Off;
            // An existing captive is reported before the roll, so the one-prisoner limit shows
            // regardless of luck.
            if (hasCaptive) return AbductVerdict.HasCaptive;
            // Succeeds only when roll is below chance: chance 0.25 with roll 0.3 gives NoLuck,
            // roll 0.2 goes on.
            if (roll >= chance) return AbductVerdict.NoLuck;
            if (!hasCamp) return AbductVerdict.NoCamp;
            if (candidates <= 0) return AbductVerdict.NoCandidate;
            return AbductVerdict.Ok;
        }

        /// <summary>Idle and standing at home; party members and captives decline.</summary>
        public static bool IsCandidate(
            int state, bool party, bool captive, float homeDistanceToBanner, float settlementRadius)
            => state == 2 && !party && !captive && homeDistanceToBanner <= settlementRadius;

        /// <summary>Which candidate, from one float in [0,1). Pure so it tests.</summary>
        public static int Pick(double roll, int count)
            => count > 0 ? Math.Min(count - 1, Math.Max(0, (int)(roll * count))) : -1;

        // ---- the held vampire ---------------------------------------------
        // A single pipe-separated record: prefab, name, hp, level, xp and five gear slots.
        public static string Record(string prefab, string name, float hp, int level, int xp,
            IList<string> slots)
        {
            // The leading "S" is the marker ParseRecord requires; hp keeps one decimal and level
            // is raised to at least 1.
            List<string> f = new List<string> {
                "S", Clean(prefab), Clean(name), hp.ToString("F1", CultureInfo.InvariantCulture),
                Math.Max(1, level).ToString(CultureInfo.InvariantCulture),
                xp.ToString(CultureInfo.InvariantCulture) };
            // Always exactly five slot fields, padded with empty strings and ignoring extra slots,
            // so a record has 11 fields.
            for (int i = 0; i < 5; ++i)
                f.Add(slots != null && i < slots.Count ? Clean(slots[i]) : "");
            return string.Join("|", f);
        }

        /// <summary>
        /// Replacing '|' keeps a field from splitting into extra fields, and replacing '\n' keeps
        /// the record on one line.
        /// </summary>
        static string Clean(string s) => (s ?? "").Replace('|', '/').Replace('\n', ' ');

        public sealed class CaptiveRecord
        {
            public string Prefab = "";
            public string Name = "";
            public float Hp;
            public int Level = 1;
            public int Xp;
            public string[] Slots = { "", "", "", "", "" };
        }

        public static CaptiveRecord ParseRecord(string record)
        {
            // Null or empty input gives null, as does anything without the "S" marker and at least
            // six fields.
            if (string.IsNullOrEmpty(record)) return null;
            string[] f = record.Split('|');
            if (f.Length < 6 || f[0] != "S") return null;
            CaptiveRecord c = new CaptiveRecord { Prefab = f[1], Name = f[2] };
            // TryParse writes 0 to its out value on failure, so an unreadable hp, level or xp
            // becomes 0, level included.
            float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out c.Hp);
            int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.Level);
            int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out c.Xp);
            // Missing slot fields leave the default empty strings; fields past the eleventh are
            // ignored.
            for (int i = 0; i < 5 && 6 + i < f.Length; ++i) c.Slots[i] = f[6 + i];
            return c;
        }

        public enum CaptiveFate { Held, Rescued, Lost }

        /// <summary>In this order: freed → rescued; died → lost; inside the deadline →
        /// still held; past it → lost. Pure.</summary>
        public static CaptiveFate Fate(bool campBroken, bool heldDied, int day, int takenDay, int deadlineDays)
        {
            // A broken camp wins even if the captive died. With takenDay 10 and deadline 3, day 13
            // is Held and day 14 Lost; a negative deadline counts as 0.
            if (campBroken) return CaptiveFate.Rescued;
            if (heldDied) return CaptiveFate.Lost;
            return day <= takenDay + Math.Max(0, deadlineDays) ? CaptiveFate.Held : CaptiveFate.Lost;
        }

        /// <summary>
        /// Same deadline as Fate: taken on day 10 with 3 days, day 12 leaves 1, and anything past
        /// the deadline floors at 0.
        /// </summary>
        public static int DaysLeft(int day, int takenDay, int deadlineDays)
            => Math.Max(0, takenDay + Math.Max(0, deadlineDays) - day);

        /// <summary>A taken day whose deadline has already run out today.</summary>
        public static int LostTakenDay(int day, int deadlineDays) => day - Math.Max(0, deadlineDays) - 1;

        // ---- betrayal -------------------------------------------------------
        /// <summary>A vampire of the totem's own clan who freed its captive or took its place.</summary>
        public static bool IsBetrayal(bool breakerIsVampire, string breakerClan, string totemClan,
            bool freedCaptive, bool takenPlace)
            => breakerIsVampire && VampireClans24.IsVampireClan(breakerClan)
               && breakerClan == totemClan && (freedCaptive || takenPlace);

        /// <summary>
        /// Only clans VampireClans24 recognises hunt, and only a vampire player already marked as
        /// betraying that clan.
        /// </summary>
        public static bool HuntsBetrayer(string npcClan, bool playerIsVampire, bool betrayedThatClan)
            => playerIsVampire && betrayedThatClan && VampireClans24.IsVampireClan(npcClan);

        /// <summary>One record per (player, clan), with the game day it began
        /// (-1 when unknown).</summary>
        public sealed class BetrayalBook
        {
            /// <summary>
            /// Player id to (clan to game day); a day of -1 means unknown.
            /// </summary>
            private readonly Dictionary<long, Dictionary<string, int>> _by =
                new Dictionary<long, Dictionary<string, int>>();

            /// <summary>
            /// Total (player, clan) pairs, kept in step by Add and both Remove overloads.
            /// </summary>
            public int Count { get; private set; }

            public bool Add(long playerId, string clan) => Add(playerId, clan, -1);

            public bool Add(long playerId, string clan, int day)
            {
                // Player id 0 and unrecognised clans are refused; a repeated pair returns false
                // and keeps its first day.
                if (playerId == 0 || !VampireClans24.IsVampireClan(clan)) return false;
                if (!_by.TryGetValue(playerId, out var map))
                    _by[playerId] = map = new Dictionary<string, int>(StringComparer.Ordinal);
                if (map.ContainsKey(clan)) return false;
                // Every negative day is stored as -1, the one unknown marker FillUnknownDays looks
                // for.
                map[clan] = day < 0 ? -1 : day;
                Count++;
                return true;
            }

            public bool Has(long playerId, string clan)
                => playerId != 0 && clan != null && _by.TryGetValue(playerId, out var m) && m.ContainsKey(clan);

            /// <summary>When that counted betrayal <em>became</em> counted (game day), or -1 for none.</summary>
            public int BeganDay(long playerId, string clan)
            {
                // Gives -1 both when the pair is missing and when its day is unknown.
                if (playerId == 0 || clan == null || !_by.TryGetValue(playerId, out var m)) return -1;
                return m.TryGetValue(clan, out int d) ? d : -1;
            }

            public List<string> ClansOf(long playerId)
            {
                // The clans that have counted a betrayal against this player (empty if none).
                if (!_by.TryGetValue(playerId, out var m)) return new List<string>();
                // Ordinal sort makes the order stable, independent of dictionary order and
                // culture.
                return m.Keys.OrderBy(c => c, StringComparer.Ordinal).ToList();
            }

            public bool Remove(long playerId)
            {
                if (!_by.TryGetValue(playerId, out var m)) return false;
                // Subtracts all of that player's clans from Count before the entry goes.
                Count -= m.Count;
                return _by.Remove(playerId);
            }

            /// <summary>Removes one (player, clan) pair — returns false when that
            /// pair was not actually on the book (nothing to count).</summary>
            public bool Remove(long playerId, string clan)
            {
                if (clan == null || !_by.TryGetValue(playerId, out var m)) return false;
                if (!m.Remove(clan)) return false;
                Count--;
                // An emptied player map is dropped so later lookups and ToText skip it.
                if (m.Count == 0) _by.Remove(playerId);
                return true;
            }

            /// <summary>Stamps legacy (-1) entries so they age from the first save that
            /// loads with them, rather than fading at once. Returns true if it changed.</summary>
            public bool FillUnknownDays(int today)
            {
                bool c = false;
                // Keys are copied with ToList because assigning to the dictionary while
                // enumerating its keys would throw.
                foreach (var m in _by.Values)
                    foreach (string k in m.Keys.ToList())
                        if (m[k] < 0) { m[k] = Math.Max(0, today); c = true; }
                return c;
            }

            /// <summary>(playerId, clan) pairs whose forgiveness window has run out.</summary>
            public List<KeyValuePair<long, string>> Faded(int today, int forgiveDays)
            {
                // Only lists the pairs, ordered by player id and then clan; nothing is removed, so
                // callers remove them with Remove(playerId, clan).
                var r = new List<KeyValuePair<long, string>>();
                foreach (var kv in _by.OrderBy(k => k.Key))
                    foreach (var c in kv.Value.OrderBy(e => e.Key, StringComparer.Ordinal))
                        if (Answers44.BetrayalFades(c.Value, today, forgiveDays))
                            r.Add(new KeyValuePair<long, string>(kv.Key, c.Key));
                return r;
            }

            /// <summary>Entries "pid:clan" or "pid:clan:day", joined by ';'.</summary>
            public string ToText()
            {
                // Player 7 with clan c on day 12 writes "7:c:12"; an unknown day writes just
                // "7:c", which Parse reads back as -1.
                var lines = new List<string>();
                foreach (var kv in _by.OrderBy(k => k.Key))
                    foreach (var c in kv.Value.OrderBy(e => e.Key, StringComparer.Ordinal))
                        lines.Add(kv.Key.ToString(CultureInfo.InvariantCulture) + ":" + c.Key
                            + (c.Value >= 0 ? ":" + c.Value.ToString(CultureInfo.InvariantCulture) : ""));
                return string.Join(";", lines);
            }

            public static BetrayalBook Parse(string text)
            {
                BetrayalBook b = new BetrayalBook();
                if (string.IsNullOrEmpty(text)) return b;
                // Parts without two or three colon fields, or with an unreadable id, are skipped;
                // an unreadable day becomes -1.
                foreach (string part in text.Split(';'))
                {
                    string[] f = part.Split(':');
                    if (f.Length != 2 && f.Length != 3) continue;
                    if (!long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) continue;
                    int day = -1;
                    if (f.Length == 3)
                        if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out day)) day = -1;
                    // Goes through Add, so id 0, unknown clans and repeated pairs are dropped on
                    // load just as at run time.
                    b.Add(id, f[1].Trim(), day);
                }
                return b;
            }
        }

        // --- the whole S43 save -------------------------------------------
        public sealed class Held
        {
            public string Banner = "";
            public string Captive = "";
            public string Clan = "";
            public float CampX, CampZ;
            public int TakenDay;
        }

        public sealed class Waiting
        {
            public string Banner = "";
            public string BaseKey = "";
            public string TargetName = "";
            public long TargetPlayerId;
            public float AnchorX, AnchorY, AnchorZ;
            public int RaidNight;
        }

        /// <summary>
        /// State 2 is the same state IsCandidate requires, and the home must lie within the
        /// settlement radius.
        /// </summary>
        public static bool IsSeerOf(string prefab, int state, float homeDistanceToBanner,
            float settlementRadius)
            => prefab != null && RaceLooks73.IsSeerPrefab(prefab)
               && state == 2 && homeDistanceToBanner <= settlementRadius;

        public enum SeerVerdict { StartNow, Defer, AlreadyWaiting }

        /// <summary>Give the player the night to think — but only when it can work.
        /// A camp with no seer never strands its player. Pure.</summary>
        public static SeerVerdict SeerCheck(bool raiders, bool inSettlement, bool hasSeer, bool alreadyWaiting)
        {
            // No raiders or not in the settlement starts at once, before a waiting check; a
            // pending wait is reported before the seer is considered.
            if (!raiders || !inSettlement) return SeerVerdict.StartNow;
            if (alreadyWaiting) return SeerVerdict.AlreadyWaiting;
            return hasSeer ? SeerVerdict.Defer : SeerVerdict.StartNow;
        }

        /// <summary>
        /// Ends on the first night after the raid night: with raidNight 5, night on day 5 gives
        /// false and night on day 6 gives true.
        /// </summary>
        public static bool WaitOver(int today, bool night, int raidNight)
            => night && today > raidNight;

        /// <summary>
        /// With raidNight 5 and three grace days, the wait expires on day 9.
        /// </summary>
        public static bool WaitExpired(int today, int raidNight)
            => today > raidNight + WaitGiveUpDays;

        /// <summary>
        /// A maxDistance of zero or less turns camp use off whatever the distance.
        /// </summary>
        public static bool UseCamp(bool found, float distance, float maxDistance)
            => found && maxDistance > 0f && distance <= maxDistance;

        /// <summary>A point on the circle of the given radius around the base, facing the
        /// origin, turned by up to the spread either way by the roll.</summary>
        public static void EdgeTowards(float baseX, float baseZ, float originX, float originZ,
            float radius, float spreadDegrees, double roll, out float dx, out float dz)
        {
            double ox = originX - baseX, oz = originZ - baseZ;
            // When the origin lies within 0.01 of the base the angle falls back to 0, the +X
            // direction, instead of an undefined direction.
            double angle = Math.Sqrt(ox * ox + oz * oz) < 0.01 ? 0.0 : Math.Atan2(oz, ox);
            // A roll of 0 turns by -spread, 0.5 not at all, 1 by +spread.
            angle += (roll * 2.0 - 1.0) * spreadDegrees * Math.PI / 180.0;
            // Outputs are offsets from the base, not world positions: origin straight along +Z,
            // radius 10, roll 0.5 gives roughly (0, 10).
            dx = (float)(Math.Cos(angle) * radius);
            dz = (float)(Math.Sin(angle) * radius);
        }

        public sealed class Store
        {
            public BetrayalBook Betrayals = new BetrayalBook();
            public List<Held> Captives = new List<Held>();
            public List<Waiting> Waits = new List<Waiting>();

            public string ToText()
            {
                StringBuilder b = new StringBuilder();
                // Version header line; Parse ignores it, because a single-field line matches no
                // record type.
                b.Append("v1\n");
                // The B line is written even when the book is empty, as "B" and an empty field.
                b.Append("B\t").Append(Betrayals.ToText()).Append('\n');
                foreach (Held c in Captives)
                {
                    // Seven tab fields, the exact count Parse needs for a C line.
                    b.Append("C\t").Append(c.Banner).Append('\t').Append(c.Captive).Append('\t')
                     .Append(c.Clan).Append('\t').Append(F(c.CampX)).Append('\t').Append(F(c.CampZ))
                     .Append('\t').Append(c.TakenDay.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
                foreach (Waiting w in Waits)
                {
                    // Tabs in the target name become spaces so the W line keeps its nine fields.
                    b.Append("W\t").Append(w.Banner).Append('\t').Append(w.BaseKey).Append('\t')
                     .Append((w.TargetName ?? "").Replace('\t', ' ')).Append('\t')
                     .Append(w.TargetPlayerId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                     .Append(F(w.AnchorX)).Append('\t').Append(F(w.AnchorY)).Append('\t')
                     .Append(F(w.AnchorZ)).Append('\t')
                     .Append(w.RaidNight.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }
                return b.ToString();
            }

            /// <summary>
            /// "R" keeps enough digits for PF to read back the same float.
            /// </summary>
            static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
            /// <summary>
            /// The PF, PI and PL readers fall back to 0 on unreadable text instead of failing the
            /// whole load.
            /// </summary>
            static float PF(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
            static int PI(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
            static long PL(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0L;

            public static Store Parse(string text)
            {
                Store s = new Store();
                if (string.IsNullOrEmpty(text)) return s;
                foreach (string raw in text.Split('\n'))
                {
                    // A trailing '\r' is trimmed so CRLF text still splits into the expected field
                    // counts; lines with other tags or counts are skipped, and a later B line
                    // replaces an earlier one.
                    string[] f = raw.TrimEnd('\r').Split('\t');
                    if (f.Length == 2 && f[0] == "B") s.Betrayals = BetrayalBook.Parse(f[1]);
                    else if (f.Length == 7 && f[0] == "C")
                        s.Captives.Add(new Held { Banner = f[1], Captive = f[2], Clan = f[3],
                            CampX = PF(f[4]), CampZ = PF(f[5]), TakenDay = PI(f[6]) });
                    else if (f.Length == 9 && f[0] == "W")
                        s.Waits.Add(new Waiting { Banner = f[1], BaseKey = f[2], TargetName = f[3],
                            TargetPlayerId = PL(f[4]), AnchorX = PF(f[5]), AnchorY = PF(f[6]),
                            AnchorZ = PF(f[7]), RaidNight = PI(f[8]) });
                }
                return s;
            }
        }
    }
}
