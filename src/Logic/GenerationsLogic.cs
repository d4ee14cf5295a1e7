using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace ZaltaVel.Logic
{
    // The health-check decisions, free of the server and of the game.
    public static class Health33
    {
        // The vanilla hammer, always tried last as an icon source.
        public const string LastIconSource = "Hammer";

        // First frame, then wait for the prefabs; the cap keeps the block from waiting forever.
        public const float StartupBlockMaxWait = 60f;

        public static bool StartupBlockDue(bool firstFrameSeen, bool prefabsRegistered, float secondsSinceFirstFrame)
        {
            // Never due before the first frame. After it, the block is due at once when the
            // prefabs are registered, and otherwise at 60 s; at 59.9 s without prefabs it still
            // waits.
            return firstFrameSeen && (prefabsRegistered || secondsSinceFirstFrame >= StartupBlockMaxWait);
        }
        // The sources worth trying, in order: the hammer goes last.
        public static List<string> IconCandidates(IEnumerable<string> sources)
        {
            List<string> names = new List<string>();
            if (sources != null)
            {
                foreach (string s in sources)
                {
                    // Empty names and repeats are dropped, and each name keeps its first position.
                    if (!string.IsNullOrEmpty(s) && !names.Contains(s))
                        names.Add(s);
                }
            }
            // The hammer is appended only when absent; if the sources already list it, it keeps
            // its earlier place. With null or no sources the list is just the hammer.
            if (!names.Contains(LastIconSource))
                names.Add(LastIconSource);
            return names;
        }

        // Why a piece or an item cannot be used, or Refusal.None.
        public static Refusal Why(bool hasPrefab, bool hasPieceOrItem, bool hasIcon, bool jotunnAccepted)
        {
            // The first failing check wins, so a missing prefab hides every later reason.
            if (!hasPrefab)
                return Refusal.NoPrefab;
            if (!hasPieceOrItem)
                return Refusal.NoPieceOrItem;
            if (!hasIcon)
                return Refusal.NoIcon;
            if (!jotunnAccepted)
                return Refusal.Jotunn;
            return Refusal.None;
        }

        public enum Refusal
        {
            None = 0,

            NoPrefab = 1,

            // Piece wants a Piece component, an item an ItemDrop one.
            NoPieceOrItem = 2,

            NoIcon = 3,

            // Jötunn said no; its own line sits just above in the log.
            Jotunn = 4,
        }

        public static string RefusedLine(string kind, string name, Refusal why)
        {
            string what;
            switch (why)
            {
                case Refusal.NoPrefab:
                    what = "no prefab was made (its vanilla source was not found)";
                    break;
                case Refusal.NoPieceOrItem:
                    // Any kind other than "piece" gets the ItemDrop text.
                    what = kind == "piece" ? "the prefab has no Piece component" : "the prefab has no ItemDrop component";
                    break;
                case Refusal.NoIcon:
                    what = "no icon (none of its icon sources was found)";
                    break;
                case Refusal.Jotunn:
                    what = "Jötunn marked it invalid (see Jötunn's line just before it in the log)";
                    break;
                // Refusal.None and unknown values give null, not a line.
                default:
                    return null;
            }
            return "ERROR: " + kind + " " + name + " was refused: " + what + ". It cannot be built or made.";
        }

        public static string SummaryLine(int pieces, int items, int refused)
        {
            // Example: 12, 5 and 2 give "Pieces and items: 12 piece(s) and 5 item(s) registered, 2
            // refused (listed above)."
            return "Pieces and items: " + pieces + " piece(s) and " + items + " item(s) registered"
                + (refused > 0 ? ", " + refused + " refused (listed above)" : ", none refused") + ".";
        }

        // First line of the startup block: the version, nothing else.
        public static string LoadedLine(string version)
        {
            return "Blóðætt " + version + " loaded; the health check follows once every plugin is loaded.";
        }
    }

    // Rows for /vg_health and for the startup block, which never repeat and say where each one came from.
    public static class HealthLines
    {
        public const string WorldCategory = "world";
        public const string OtherCategory = "other";

        public static string CategoryOf(string category) { return string.IsNullOrEmpty(category) ? OtherCategory : category; }

        /// <summary>
        /// The \x01 separator keeps category "a" with line "bc" apart from category "ab" with line
        /// "c".
        /// </summary>
        public static string Key(string category, string line) { return category + "\x01" + line; }

        // Add once, in the named category; empty lines never go.
        public static bool Add(List<KeyValuePair<string, string>> items, HashSet<string> seen, string category, string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            // An empty or null category is stored as "other", in both the row and its key.
            string c = CategoryOf(category);
            // The seen set is what stops repeats, so items and seen must change together.
            if (!seen.Add(Key(c, line))) return false;
            items.Add(new KeyValuePair<string, string>(c, line));
            return true;
        }

        // Dropping one category before rebuilding it, so a refresh cannot leave its old rows or their keys.
        public static int RemoveCategory(List<KeyValuePair<string, string>> items, HashSet<string> seen, string category)
        {
            string c = CategoryOf(category);
            int removed = 0;
            // Walking backwards keeps RemoveAt from shifting rows still to be checked.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (!string.Equals(items[i].Key, c, StringComparison.Ordinal)) continue;
                // The key is dropped too, so the same row may be added again after the rebuild.
                seen.Remove(Key(c, items[i].Value));
                items.RemoveAt(i);
                removed++;
            }
            return removed;
        }
    }

    // One line of Hildir's price table.
    public sealed class HildirStockLine
    {
        public string Prefab = "";
        public int Stack = 1;
        public int Price = 1;

        public HildirStockLine() { }

        public HildirStockLine(string prefab, int stack, int price)
        {
            // A null prefab is stored as ""; stack and price are kept as given.
            Prefab = prefab ?? "";
            Stack = stack;
            Price = price;
        }

        // The config form, for the Description line.
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", Prefab, Stack, Price); }
    }

    // The rules Hildir's shop follows, free of the game: who sees and buys what.
    public static class HildirTradeRules
    {
        // The default stock, as Prefab:Stack:Price entries.
        public const string DefaultStock = "ElderBark:7:70, Iron:4:60, Chain:2:90, Wood:7:10, Bloodbag:5:50, "
            + "GiantBloodSack:3:150, Upgrader5Armor:1:600, Upgrader5Weapon:1:600, Upgrader6Armor:1:900, "
            + "Upgrader6Weapon:1:900, DvergrKey:1:1500";

        // "Prefab:Stack:Price", split on ',' and ';'; a bad entry is skipped and, if asked, reported.
        public static List<HildirStockLine> Parse(string text, List<string> errors = null)
        {
            List<HildirStockLine> lines = new List<HildirStockLine>();
            if (string.IsNullOrWhiteSpace(text)) return lines;
            // ',' and ';' both separate entries, and blank entries are skipped without an error.
            foreach (string raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                string[] parts = entry.Split(':');
                int stack;
                int price;
                // An entry needs exactly three parts, so "Iron:4" and "Iron:4:60:1" are rejected.
                if (parts.Length != 3
                    || parts[0].Trim().Length == 0
                    || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out stack)
                    || !int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out price))
                {
                    if (errors != null) errors.Add("'" + entry + "' is not Prefab:Stack:Price");
                    continue;
                }
                // A stack or price below 1, negatives included, is raised to 1, so "Wood:0:10"
                // becomes Wood:1:10. A message is added only when errors was given.
                if ((stack < 1 || price < 1) && errors != null) errors.Add("'" + entry + "': stack and price must be at least 1 (raised to 1)");
                lines.Add(new HildirStockLine(parts[0].Trim(), Math.Max(1, stack), Math.Max(1, price)));
            }
            return lines;
        }

        // All lines back as "Prefab:Stack:Price", joined with ", ": the form the Description line keeps.
        public static string Format(IEnumerable<HildirStockLine> lines)
        {
            List<string> parts = new List<string>();
            if (lines != null)
            {
                foreach (HildirStockLine l in lines)
                {
                    if (l != null) parts.Add(l.ToString());
                }
            }
            // No lines, or only nulls, give "".
            return string.Join(", ", parts.ToArray());
        }

        // Who sees her with the vampire-only switch on.
        public static bool VisibleTo(bool vampireOnly, bool isVampire) { return !vampireOnly || isVampire; }

        // Who may open her trade.
        public static bool MayTrade(bool vampireOnly, bool isVampire) { return VisibleTo(vampireOnly, isVampire); }

        // Her stall's items: the vanilla first when asked, then her own.
        public static List<T> Stock<T>(IEnumerable<T> vanilla, bool keepVanilla, IEnumerable<T> ours) where T : class
        {
            List<T> stock = new List<T>();
            if (keepVanilla && vanilla != null)
            {
                foreach (T item in vanilla)
                {
                    // Nulls are dropped but repeats are kept, with the vanilla items first.
                    if (item != null) stock.Add(item);
                }
            }
            if (ours != null)
            {
                foreach (T item in ours)
                {
                    if (item != null) stock.Add(item);
                }
            }
            return stock;
        }

        // Whether her stall must be re-built: never set up, or the desired state changed since.
        public static bool NeedsApply(bool? applied, bool visible) { return !applied.HasValue || applied.Value != visible; }
    }

    // The rules the ClassMod patch follows, free of the game: what a vampire never gets.
    public static class ClassModRules
    {
        // The class trees are off while any of the vampire modules says "vampire".
        public static bool ClassesOff(bool vampirizmVampire, bool vgVampire) { return vampirizmVampire || vgVampire; }

        // What a vampire's attempt to pick a class does: refuse it.
        public static ClassGate Action(bool vampire) { return vampire ? ClassGate.RefuseVampire : ClassGate.Allow; }

        // The class a caller reads: the local player reads as None while a vampire, else the stored class.
        public static int ReportedClass(int storedClass, bool isLocalPlayer, bool vampire, int noneValue = 0)
        {
            // Only the local player is masked; other players' stored class is reported as is.
            return isLocalPlayer && vampire ? noneValue : storedClass;
        }

        // Whether the stored class is wiped with this change: only on becoming a vampire.
        public static bool CleanupOn(VampireTransition t) { return t == VampireTransition.Embraced; }
    }

    // Which side the character is on, remembered between readings and reported once per change.
    public sealed class VampireStatusTracker
    {
        public bool Known { get; private set; }

        public bool Vampire { get; private set; }

        // The change, if there was one; the first reading reports Embraced for a vampire.
        public VampireTransition Observe(bool vampire)
        {
            if (!Known)
            {
                Known = true;
                Vampire = vampire;
                // A character that is already a vampire at its first reading reports Embraced, so
                // the class cleanup also runs for one loaded as a vampire.
                return vampire ? VampireTransition.Embraced : VampireTransition.None;
            }
            // Repeated readings of the same side report None, so each change is reported once.
            if (vampire == Vampire)
                return VampireTransition.None;
            Vampire = vampire;
            return vampire ? VampireTransition.Embraced : VampireTransition.Cured;
        }

        // Forget it, for a new character or a new session.
        public void Reset() { Known = false; Vampire = false; }
    }

    // The decisions of the holy weapons and consumables, free of the game.
    public static class HolyRules
    {
        // Most a reported hit may carry.
        public const float MaxReportedDamage = 5000f;

        // Human for the holy's purposes: a player with no class module saying vampire.
        public static bool CasterIsHuman(bool isLocalPlayer, bool vampirizmVampire, bool vgVampire)
        {
            // Only the local player can be a human caster here.
            return isLocalPlayer && !ClassModRules.ClassesOff(vampirizmVampire, vgVampire);
        }

        // A player a holy damage is sent to: a vampire that is not the sender, alive and outside its own mist.
        public static bool IsHolyTarget(bool victimIsPlayer, bool victimIsLocal, bool victimIsVampire, bool victimDead, bool victimInMist)
        {
            return victimIsPlayer && !victimIsLocal && victimIsVampire && !victimDead && !victimInMist;
        }

        // A hit is holy: Spirit present, no physical or other elemental damage, and a lightning value that is a number.
        public static bool IsHolyShape(float spirit, float lightning, float physical, float otherElemental)
        {
            // A NaN spirit, physical or other value fails its comparison and rejects the hit.
            // Lightning only has to be a number; it may be zero or negative.
            return spirit > 0f && physical <= 0f && otherElemental <= 0f && !float.IsNaN(lightning);
        }

        // The amount the hit carries before resistance: the holy elements, lightning included, negatives as none.
        public static float BaseDamage(float spirit, float lightning)
        {
            // Negative parts count as 0, so spirit 30 and lightning -5 give 30.
            return Math.Max(0f, spirit) + Math.Max(0f, lightning);
        }

        // The holy branch of the resistance division; the cap is the caller's number.
        public static float AfterResistance(float damage, float holyRating, float maxReduction)
        {
            // Zero or negative damage is returned as it is, without the resistance call.
            return !(damage <= 0f) ? ExposureRules.HolyDamage(damage, holyRating, maxReduction) : damage;
        }

        // A holy projectile whose game-side test failed is counted for a vampire victim outside the mist and not dodging.
        public static bool ForceProjectileValid(bool vanillaValid, bool isHolyProjectile, bool victimIsVampire, bool victimInMist, bool dodgeBlocked)
        {
            return !vanillaValid && isHolyProjectile && victimIsVampire && !victimInMist && !dodgeBlocked;
        }

        // The receiver's check of a victim: a human sender, an online vampire outside the mist, near the sender and inside the radius.
        public static bool ServerVictimOk(
            bool senderIsVampire, bool victimOnline, bool victimIsVampire, bool victimInMist,
            float senderDistance, float maxSenderDistance, float centerDistance, float radius, float margin)
        {
            if (senderIsVampire || !victimOnline || !victimIsVampire || victimInMist) return false;
            // The negated <= makes a NaN distance fail.
            if (!(senderDistance <= maxSenderDistance)) return false;
            // A negative radius or margin counts as 0. Radius 4 and margin 1 accept a victim up to
            // 5 from the centre.
            return centerDistance <= Math.Max(0f, radius) + Math.Max(0f, margin);
        }

        // The exposure a hit may buy against one victim: the configured time once per cooldown window, nothing inside it.
        public static float ExposureSeconds(float configSeconds, double now, double lastForVictim, float cooldownSeconds)
        {
            // Example: with a cooldown of 10 and the last hit at 100, a hit at 105 buys 0 and one
            // at 110 buys the configured time.
            return now - lastForVictim >= Math.Max(0f, cooldownSeconds) ? Math.Max(0f, configSeconds) : 0f;
        }

        // An amount a message wants reported: finite, positive, at most the ceiling.
        public static float ClampDamage(float d, float max)
        {
            // Example: 7000 against the 5000 ceiling gives 5000. NaN, infinities and values at or
            // below 0 give 0.
            return float.IsNaN(d) || float.IsInfinity(d) || d <= 0f ? 0f : Math.Min(d, max);
        }
    }

    // The per-pair holy budget: one window per sender and victim, damage and hits counted out.
    public sealed class HolyBudget
    {
        // The ceiling: 1500 holy damage and 6 hits per pair per second.
        public const float DamagePerSecond = 1500f;
        public const int HitsPerSecond = 6;

        // An attacker cycling victims grows the table without bound otherwise; cleared once past this.
        private const int MaxPairs = 512;

        private sealed class Window
        {
            public double Start;
            public float Damage;
            public int Hits;
            public bool Warned;
        }

        private readonly Dictionary<string, Window> _pairs = new Dictionary<string, Window>(StringComparer.Ordinal);

        public int PairCount { get { return _pairs.Count; } }

        public void Clear() { _pairs.Clear(); }

        // The design ceiling as the budget.
        public float Allow(long senderPid, long victimPid, float damage, double now, out bool firstRefusal)
        {
            return Allow(senderPid, victimPid, damage, now, DamagePerSecond, out firstRefusal);
        }

        // The damage the pair may still deal in this second, or 0 when the hit is refused; firstRefusal flags the pair's first refusal.
        public float Allow(long senderPid, long victimPid, float damage, double now, float maxDamagePerSecond, out bool firstRefusal)
        {
            firstRefusal = false;
            // Zero, negative and NaN damage are refused without touching the table or the warned
            // flag.
            if (!(damage > 0f)) return 0f;
            // A cap below 1 or above 1500 falls back to 1500. A NaN cap fails both tests and falls
            // back as well.
            float budget = maxDamagePerSecond >= 1f && maxDamagePerSecond <= DamagePerSecond ? maxDamagePerSecond : DamagePerSecond;
            // The key is ordered, so A hitting B and B hitting A keep separate windows.
            string key = senderPid + ":" + victimPid;
            Window w;
            if (!_pairs.TryGetValue(key, out w))
                _pairs[key] = w = new Window { Start = now };
            // The window is fixed, not sliding. It restarts only once a full second has passed
            // since its start, so hits just before and just after a restart fall in separate
            // windows.
            if (now - w.Start >= 1.0)
            {
                w.Start = now;
                w.Damage = 0f;
                w.Hits = 0;
            }
            if (w.Hits >= HitsPerSecond || w.Damage >= budget)
            {
                // Warned is never cleared when the window restarts, so firstRefusal is true only
                // once per pair until the table is cleared.
                if (!w.Warned)
                {
                    w.Warned = true;
                    firstRefusal = true;
                }
                return 0f;
            }
            // A hit may pass in part. With a budget of 1500 and 1200 already dealt, a 400 hit
            // passes as 300, and it still counts as one of the six hits.
            float allowed = Math.Min(damage, budget - w.Damage);
            w.Damage += allowed;
            ++w.Hits;
            // The check runs after the pair was added, so the table can reach 513 entries before
            // it empties. Clearing also drops the window just updated, so every pair's count
            // starts over.
            if (_pairs.Count > MaxPairs) _pairs.Clear();
            return allowed;
        }
    }

    // The vampire's receipt of a holy ClassMod emission, free of the game.
    public static class HolyHealRules
    {
        // Whether an incoming heal is the holy's and becomes damage: only for a vampire.
        public static bool Converts(HealSource source, bool victimIsVampire)
        {
            return victimIsVampire && source == HealSource.ClassModHoly;
        }

        // The heal amount turned into damage by the factor; nothing for a missing or non-positive input.
        public static float HealToDamage(float healAmount, float factor)
        {
            // Example: a heal of 40 with factor 1.5 gives 60.
            return float.IsNaN(healAmount) || float.IsNaN(factor) || healAmount <= 0f || factor <= 0f ? 0f : healAmount * factor;
        }

        // Whether a holy broadcast qualifies: with the scope hooked the scope decides; unhooked, anything but a buff
        // qualifies, and a buff only when its name is holy.
        public static bool IsHolyBroadcast(bool scopeActive, bool scopeHooked, bool casterQualifies, HolyKind kind, bool buffNameIsHoly)
        {
            if (!casterQualifies) return false;
            // With the scope hooked, its answer decides alone, even for buffs with holy names.
            return scopeHooked ? scopeActive : (kind != HolyKind.Buff || buffNameIsHoly);
        }

        // Whether the receipt turns holy healing into damage: a living vampire inside the radius, with a matched mark.
        public static bool ConvertAtReceipt(bool localIsVampire, bool alive, float distance, float radius, bool markMatched)
        {
            // A distance equal to the radius still converts.
            return localIsVampire && alive && markMatched && distance <= radius;
        }
    }

    // One confirmed holy-healing mark (source, position, amount, duration) kept for correlation with its delivery.
    public sealed class HolyMark
    {
        public HolyKind Kind;
        public float X, Y, Z;
        public float Radius;
        public float Amount;
        public float Duration;
        public float ExposureSeconds;
        public double ReceivedAt;
        public bool Used;
        public string SeName = "";
    }

    // One holy-healing delivery (source, position, raw amount, healed amount) recorded when the heal is applied.
    public sealed class HolyDelivery
    {
        public HolyKind Kind;
        public float X, Y, Z;
        public float Amount;
        public float Healed;
        public double At;
        public bool Used;
        public string SeName = "";
    }

    // The mark/delivery correlation store: a mark pairs with the first unused delivery of the same signature within the window.
    public sealed class HolyMarkBook
    {
        public const double Window = 3.0;
        public const float PosTolerance = 0.05f, ZonePosTolerance = 0.5f, AmountTolerance = 0.001f;

        private readonly List<HolyMark> _marks = new List<HolyMark>();
        private readonly List<HolyDelivery> _deliveries = new List<HolyDelivery>();

        public int MarkCount { get { return _marks.Count; } }
        public int DeliveryCount { get { return _deliveries.Count; } }

        public void Clear()
        {
            _marks.Clear();
            _deliveries.Clear();
        }

        public void Prune(double now)
        {
            _marks.RemoveAll(m => now - m.ReceivedAt > Window);
            _deliveries.RemoveAll(d => now - d.At > Window);
        }

        static bool Near(float ax, float ay, float az, float bx, float by, float bz, float tol)
        {
            float dx = ax - bx, dy = ay - by, dz = az - bz;
            // Squared distances are compared, so no square root is taken; tol is a radius around
            // the point.
            return dx * dx + dy * dy + dz * dz <= tol * tol;
        }

        /// <summary>
        /// The tolerance is relative above magnitude 1 and absolute below it. For 200 it allows a
        /// difference of 0.2; for 0.5, a difference of 0.001.
        /// </summary>
        static bool Same(float a, float b) { return Math.Abs(a - b) <= AmountTolerance * Math.Max(1f, Math.Abs(a)); }

        // A fresh mark, paired at once with the first unused in-window delivery of its signature; otherwise kept waiting.
        public HolyDelivery AddMark(HolyMark m, double now)
        {
            // Pruning first keeps expired deliveries from pairing with the new mark. Entries older
            // than Window (3 s) are dropped; one exactly 3 s old survives.
            Prune(now);
            m.ReceivedAt = now;
            // Ground marks are never paired here; they wait in the list for TakeZone. A heal mark
            // pairs by amount, and any other kind pairs by SE name.
            if (m.Kind != HolyKind.Ground)
            {
                foreach (HolyDelivery d in _deliveries)
                {
                    if (d.Used || d.Kind != m.Kind || !Near(d.X, d.Y, d.Z, m.X, m.Y, m.Z, PosTolerance)) continue;
                    bool match = m.Kind == HolyKind.Heal ? Same(d.Amount, m.Amount) : string.Equals(d.SeName, m.SeName, StringComparison.Ordinal);
                    if (!match) continue;
                    d.Used = true;
                    m.Used = true;
                    // The paired mark is still stored, flagged Used, so no Take method hands it
                    // out again before Prune drops it.
                    _marks.Add(m);
                    return d;
                }
            }
            _marks.Add(m);
            return null;
        }

        // A heal mark, matched by position and amount.
        public HolyMark TakeHeal(float x, float y, float z, float amount, double now)
        {
            Prune(now);
            foreach (HolyMark m in _marks)
            {
                if (!m.Used && m.Kind == HolyKind.Heal && Near(m.X, m.Y, m.Z, x, y, z, PosTolerance) && Same(m.Amount, amount))
                {
                    m.Used = true;
                    return m;
                }
            }
            return null;
        }

        // A buff mark, matched by position and SE name.
        public HolyMark TakeBuff(float x, float y, float z, string seName, double now)
        {
            Prune(now);
            foreach (HolyMark m in _marks)
            {
                // A null SE name is compared as "".
                if (!m.Used && m.Kind == HolyKind.Buff && Near(m.X, m.Y, m.Z, x, y, z, PosTolerance)
                    && string.Equals(m.SeName, seName ?? "", StringComparison.Ordinal))
                {
                    m.Used = true;
                    return m;
                }
            }
            return null;
        }

        // A ground mark, matched by position with a wider tolerance, radius and per-tick amount.
        public HolyMark TakeZone(float x, float y, float z, float radius, float amountPerTick, double now)
        {
            Prune(now);
            foreach (HolyMark m in _marks)
            {
                // ZonePosTolerance (0.5) is ten times PosTolerance (0.05). Radius and per-tick
                // amount must both match within Same.
                if (!m.Used && m.Kind == HolyKind.Ground && Near(m.X, m.Y, m.Z, x, y, z, ZonePosTolerance)
                    && Same(m.Radius, radius) && Same(m.Amount, amountPerTick))
                {
                    m.Used = true;
                    return m;
                }
            }
            return null;
        }

        // A holy-healing delivery, stamped with the time and kept for its mark.
        public void RecordDelivery(HolyDelivery d, double now)
        {
            // A delivery is only stored here. Pairing happens when a later mark arrives through
            // AddMark.
            Prune(now);
            d.At = now;
            _deliveries.Add(d);
        }
    }

    // What the HUD's alpha shows: 1 for a window after the last activity, then a short linear fade to 0.
    public sealed class HudFade
    {
        // The length of the linear fade to alpha 0.
        public const float FadeOutSeconds = 1f;

        // A gain of half a blood point or more counts as activity, and so does a drop of one whole point or more.
        public const float BloodStep = 0.5f;
        public const float BloodDropStep = 1f;

        public float LastActivity = float.NegativeInfinity;

        // NaN until the first call, and after a reset: the first reading only primes the baseline.
        private float _bloodRef = float.NaN;
        private float _bloodLast = float.NaN;

        public void Trigger(float now)
        {
            LastActivity = now;
        }

        // One blood reading. A gain past the step over the base, or a drop of a whole point since the last reading,
        // counts as activity; the base follows the blood down. The first reading is a baseline.
        public bool FeedBlood(float now, float blood)
        {
            // The first reading after construction or Reset only sets both baselines and never
            // counts as activity.
            if (float.IsNaN(_bloodRef)) { _bloodRef = blood; _bloodLast = blood; return false; }
            float drop = _bloodLast - blood;
            _bloodLast = blood;
            // Example: with base and last reading both 10, a reading of 10.5 triggers as a gain,
            // 9.0 triggers as a drop of one point, and 9.4 does neither.
            if (blood - _bloodRef >= BloodStep || drop >= BloodDropStep)
            {
                _bloodRef = blood;
                Trigger(now);
                return true;
            }
            // A slow drain never triggers, but the base follows it down, so a later gain of 0.5
            // from the lower level does trigger. The base never rises without a trigger, so small
            // gains add up: from a base of 10, a reading of 10.2 does nothing and 10.5 triggers.
            if (blood < _bloodRef) _bloodRef = blood;
            return false;
        }

        public float Alpha(float now, float fadeAfterSeconds)
        {
            return Alpha(now, LastActivity, fadeAfterSeconds);
        }

        public static float Alpha(float now, float lastActivity, float fadeAfterSeconds)
        {
            // Never active reads as fully hidden.
            if (float.IsNegativeInfinity(lastActivity)) return 0f;
            float age = now - lastActivity;
            // Example: with fadeAfterSeconds 3 and last activity at 10, alpha is 1 at 13, 0.5 at
            // 13.5, and 0 from 14 on.
            if (age <= fadeAfterSeconds) return 1f;
            float t = (age - fadeAfterSeconds) / FadeOutSeconds;
            return t >= 1f ? 0f : 1f - t;
        }

        public void Reset()
        {
            LastActivity = float.NegativeInfinity;
            _bloodRef = float.NaN;
            _bloodLast = float.NaN;
        }
    }

    // What the decision reads about one rune.
    public sealed class RuneInput
    {
        public float Level;            // the current level
        public float RequiredLevel;    // the level that unlocks it; below it the rune shows Locked
        public bool Blocked;           // the rune is blocked
        public bool Active;            // its power is running

        public float CooldownRemaining, CooldownTotal;     // 0 remaining: not on cooldown
        public float ActiveRemaining, ActiveTotal;
        public bool Available = true;                      // false: nothing is known of the rune, it stays hidden
        public bool Readable = true;                       // false: the remaining time is unreadable, it shows "?"
    }

    // What the view shows for one row: the state, its ring fill and its timer.
    public sealed class RuneView
    {
        public RuneState State;
        public float Fill;             // the run fraction of the cooldown ring or the active ring
        public float TimerSeconds;     // the seconds the timer describes, 0 when there is none
        public string Timer = "";      // the timer text; null when text was not asked for
    }

    // The decision without the engine: what one row shows.
    public static class RuneRules
    {
        /// <summary>
        /// A negative required level counts as 0.
        /// </summary>
        public static bool IsUnlocked(float level, float required) { return level >= Math.Max(0f, required); }

        public static RuneView Evaluate(RuneInput i)
        {
            return Evaluate(i, new RuneView(), true);
        }

        // Active before Blocked: the active ring wins the tie. The view is reused; text only when asked.
        public static RuneView Evaluate(RuneInput i, RuneView v, bool withText)
        {
            // Every field is reset first because the view is reused between calls. A row that was
            // on cooldown must not keep its old fill or timer.
            v.State = RuneState.Hidden;
            v.Fill = 0f;
            v.Timer = withText ? "" : null;
            v.TimerSeconds = 0f;
            // Checks run in this order: hidden, unknown, locked, active, blocked, cooldown, ready.
            // An unreadable rune shows Unknown even below its level, and its "?" is set even when
            // no text was asked for.
            if (i == null || !i.Available) return v;
            // The remaining time came in unreadable: shown unknown with a "?", never as ready.
            if (!i.Readable) { v.State = RuneState.Unknown; v.Timer = "?"; return v; }
            if (!IsUnlocked(i.Level, i.RequiredLevel)) { v.State = RuneState.Locked; return v; }
            if (i.Active)
            {
                v.State = RuneState.Active;
                // Active with no remaining time shows the state with an empty ring and no timer.
                if (i.ActiveRemaining > 0f) { v.Fill = Fraction(i.ActiveRemaining, i.ActiveTotal); SetTimer(v, i.ActiveRemaining, withText); }
                return v;
            }
            if (i.Blocked)
            {
                v.State = RuneState.Blocked;
                // Blocked still shows the cooldown's ring and timer while one is running.
                if (i.CooldownRemaining > 0f) { v.Fill = Fraction(i.CooldownRemaining, i.CooldownTotal); SetTimer(v, i.CooldownRemaining, withText); }
                return v;
            }
            if (i.CooldownRemaining > 0f)
            {
                v.State = RuneState.Cooldown;
                v.Fill = Fraction(i.CooldownRemaining, i.CooldownTotal);
                SetTimer(v, i.CooldownRemaining, withText);
                return v;
            }
            v.State = RuneState.Ready;
            return v;
        }

        private static void SetTimer(RuneView v, float seconds, bool withText)
        {
            v.TimerSeconds = seconds;
            if (withText) v.Timer = TimeText(seconds);
        }

        // A number that changes exactly when TimeText's output changes, so the text is only rebuilt then.
        public static int TimeKey(float seconds)
        {
            if (seconds <= 0f) return 0;
            // Each band has its own offset, so keys from different bands never coincide: tenths
            // give 1 to 101, whole seconds 1010 to 1060, minutes 2001 to 2060, and hours start at
            // 10001. The +1 keeps a time under 0.05 s apart from 0, which means no timer.
            if (seconds < 10f) return 1 + (int)Math.Round((double)(seconds * 10f), MidpointRounding.AwayFromZero);
            if (seconds < 60f) return 1000 + (int)Math.Ceiling((double)seconds);
            if (seconds < 3600f) return 2000 + (int)Math.Ceiling((double)(seconds / 60f));
            // The cap keeps the hour count inside int for huge or infinite seconds.
            return 10000 + (int)Math.Min((double)(int.MaxValue - 10001), Math.Ceiling((double)(seconds / 3600f)));
        }

        // Whole metres under a kilometre, tenths of a kilometre above, offset so the two never meet.
        public static int DistanceKey(float metres)
        {
            // Metres stay below 1000000 even when 999.6 rounds to 1000. Above a kilometre the key
            // is 1000000 plus tenths of a kilometre, so 1234 m gives 1000012, which reads "1.2".
            if (metres < 1000f) return (int)Math.Round((double)metres, MidpointRounding.AwayFromZero);
            return 1000000 + (int)Math.Min((double)(int.MaxValue - 1000001), Math.Round((double)(metres / 100f), MidpointRounding.AwayFromZero));
        }

        // The text for a DistanceKey.
        public static string DistanceText(int key)
        {
            // The part over 1000000 is tenths of a kilometre.
            if (key >= 1000000)
                return VgLang.T("$vg_hud_dist_km", new object[] { ((key - 1000000) / 10.0).ToString("0.0", CultureInfo.InvariantCulture) });
            return VgLang.T("$vg_hud_dist_m", new object[] { key.ToString(CultureInfo.InvariantCulture) });
        }

        // 1 with no total, 0 in the clear; otherwise the run fraction, clamped to [0,1].
        public static float Fraction(float remaining, float total)
        {
            if (remaining <= 0f) return 0f;
            // A running time with no known total shows a full ring. Example: 3 of 12 seconds left
            // gives 0.25.
            if (total <= 0f) return 1f;
            float f = remaining / total;
            return f < 0f ? 0f : (f > 1f ? 1f : f);
        }

        // The HUD's own countdown text: tenths under ten s, whole seconds under a minute,
        // whole minutes under an hour, whole hours above; empty for nothing.
        public static string TimeText(float seconds)
        {
            // Examples: 9.94 gives "9.9", 42.1 gives "43", 61 gives 2 minutes, and 3601 gives 2
            // hours. Whole units are always rounded up.
            if (seconds <= 0f) return "";
            if (seconds < 10f) return seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            if (seconds < 60f) return ((int)Math.Ceiling(seconds)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (seconds < 3600f) return VgLang.T("$vg_hud_time_m", new object[] { ((int)Math.Ceiling(seconds / 60f)).ToString(System.Globalization.CultureInfo.InvariantCulture) });
            return VgLang.T("$vg_hud_time_h", new object[] { ((int)Math.Ceiling(seconds / 3600f)).ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        public static float SecondsLeftTicks(long untilTicks, long nowTicks)
        {
            // A zero or negative target means no timer. There are 10,000,000 ticks per second.
            return untilTicks > 0 && untilTicks > nowTicks ? (float)((untilTicks - nowTicks) / (double)TimeSpan.TicksPerSecond) : 0f;
        }

        public static float SecondsLeftUnix(long untilUnix, long nowUnix)
        {
            // Whole seconds only; a past or equal time gives 0.
            return untilUnix > nowUnix ? untilUnix - nowUnix : 0f;
        }

        // A transition that counts as a use: entering Active, or entering Cooldown from anything but Blocked.
        public static bool IsUse(RuneState before, RuneState after)
        {
            // Blocked to Cooldown is not a use. Active to Cooldown does count, as does Ready to
            // Active.
            return before != after && (after == RuneState.Active || (after == RuneState.Cooldown && before != RuneState.Blocked));
        }
    }

    // A lair waypoint, free of the game.
    public sealed class LairSpot
    {
        public string Name;     // the location name, with the lair prefix
        public float X, Y, Z;

        public LairSpot() { }

        public LairSpot(string name, float x, float y, float z) { Name = name; X = x; Y = y; Z = z; }

        // The stable identity: name, X and Z, leaving Y out.
        public string Key { get { return LairRules.Key(Name, X, Z); } }
    }

    // The lair naming and identity rules that need no game data, kept apart so they are tested alone.
    public static class LairRules
    {
        public const string Prefix = "VG_";

        // A vampire lair by its location prefix name.
        public static bool IsLairLocation(string name)
        {
            return !string.IsNullOrEmpty(name) && name.StartsWith(Prefix, StringComparison.Ordinal);
        }

        // Location name, @, then X and Z rounded to whole numbers, in the invariant culture.
        public static string Key(string name, float x, float z)
        {
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. X 12.4 and Z
            // -339.6 give name@12,-340. Y stays out, so height cannot change the identity.
            return name + "@" + ((int)Math.Round(x)).ToString(CultureInfo.InvariantCulture) + "," + ((int)Math.Round(z)).ToString(CultureInfo.InvariantCulture);
        }

        // Reads a key back into its name and rounded X and Z; false for anything malformed.
        public static bool TryParse(string key, out string name, out float x, out float z)
        {
            name = null;
            x = z = 0f;
            if (string.IsNullOrEmpty(key)) return false;
            // Splitting at the last '@' lets a name that holds '@' read back whole. A key starting
            // with '@' has no name and is refused.
            int at = key.LastIndexOf('@');
            if (at <= 0) return false;
            string[] parts = key.Substring(at + 1).Split(',');
            if (parts.Length != 2) return false;
            int ix, iz;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out ix)) return false;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out iz)) return false;
            name = key.Substring(0, at);
            x = ix;
            // The coordinates come back rounded, not as the spot's original values.
            z = iz;
            return true;
        }

        // Horizontal reach between a point and a waypoint; Y stays out.
        public static bool WithinRadius(float px, float pz, float lx, float lz, float radius)
        {
            float dx = px - lx;
            float dz = pz - lz;
            return dx * dx + dz * dz <= radius * radius;
        }

        // Lair waypoints the player is within reach of, whose keys are not already known.
        public static List<LairSpot> NewlyDiscovered(float px, float pz, IEnumerable<LairSpot> lairs, float radius, ICollection<string> known)
        {
            List<LairSpot> found = new List<LairSpot>();
            if (lairs == null) return found;
            foreach (LairSpot l in lairs)
            {
                if (l == null || !IsLairLocation(l.Name)) continue;
                if (!WithinRadius(px, pz, l.X, l.Z, radius)) continue;
                // A null known set counts as nothing known. Two spots in lairs with the same key
                // are both returned.
                if (known != null && known.Contains(l.Key)) continue;
                found.Add(l);
            }
            return found;
        }

        // The waypoint of a named lair closest to a point.
        public static LairSpot ClosestOfName(string name, float px, float pz, IEnumerable<LairSpot> lairs)
        {
            LairSpot best = null;
            float bestD = float.MaxValue;
            // The name must itself carry the lair prefix and match exactly. On equal distance the
            // first spot is kept.
            if (!IsLairLocation(name) || lairs == null) return null;
            foreach (LairSpot l in lairs)
            {
                if (l == null || !string.Equals(l.Name, name, StringComparison.Ordinal)) continue;
                float dx = px - l.X;
                float dz = pz - l.Z;
                float d = dx * dx + dz * dz;
                if (d < bestD)
                {
                    bestD = d;
                    best = l;
                }
            }
            return best;
        }

        // The map name for a lair.
        public static string DisplayName(string location)
        {
            // An empty location gives the bare token, not passed through VgLang.T.
            if (string.IsNullOrEmpty(location)) return "$vg_name_lair";
            string part = location.StartsWith(Prefix, StringComparison.Ordinal) ? location.Substring(Prefix.Length) : location;
            // Lair_Serpent is checked before the general Lair_ rule, which would otherwise take
            // it.
            if (part == "Lair_Serpent") return "$vg_name_p34_sea_pin";
            // 5 is the length of "Lair_"; the rest of the name fills the elder text.
            if (part.StartsWith("Lair_", StringComparison.Ordinal)) return VgLang.T("$vg_name_lair_elder", new object[] { part.Substring(5) });
            // This gets the full location, prefix included, not the stripped part.
            OwnNames84.SeatBoss seat = OwnNames84.OfLair(location);
            if (seat != null) return VgLang.T("$vg_name_lair_elder", new object[] { seat.Token });
            return VgLang.T("$vg_name_lair_boss", new object[] { part });
        }
    }

    // A bonded player: the player id and the character name.
    public sealed class BondedVampire
    {
        public long PlayerId;
        public string Name = "";

        public BondedVampire() { }

        public BondedVampire(long id, string name)
        {
            PlayerId = id;
            // A null name is kept as "".
            Name = name ?? "";
        }
    }
}
