namespace ZaltaVel.Logic
{
    /// <summary>
    /// What a heal does to a vampire instead. Healing stops being a way to treat a vampire.
    /// </summary>
    public static class HealRules24
    {
        /// <summary>
        /// Decides what one heal does, going on who cast it and on whom.
        /// </summary>
        public static HealOutcome Decide(HealFacts f)
        {
            // Checked first: an unknown caster or a self-heal always heals, whatever the classes.
            if (!f.CasterKnown || f.Self) return HealOutcome.Heal;

            if (f.CasterVampire)
            {
                // A vampire's heal on another vampire, or on anything that is neither a
                // player nor a human NPC, heals as usual.
                if (f.TargetVampire || (!f.TargetIsPlayer && !f.TargetHumanNpc)) return HealOutcome.Heal;
                return HealOutcome.DarkMendingDamage;
            }

            // From here on the caster is a mortal, and a mortal's heal hurts only a vampire.
            if (!f.TargetVampire) return HealOutcome.Heal;

            // Holy only matters for a mortal caster; a vampire caster never yields HolyDamage.
            return f.Holy ? HealOutcome.HolyDamage : HealOutcome.MortalHealDamage;
        }

        /// <summary>
        /// True when the heal must not reach the target at all.
        /// </summary>
        public static bool SkipsHeal(HealOutcome o) => o != HealOutcome.Heal;

        /// <summary>
        /// Health a heal lands instead. NaN, infinity, zero and negatives deal nothing; a huge
        /// heal cannot turn into an unbounded hit.
        /// </summary>
        public static float Damage(float healAmount, float factor)
        {
            // An infinite factor is let through here and capped by the Min below. For example, 40
            // healed at factor 1.5 deals 60, and 10000 at factor 1 deals 5000.
            if (float.IsNaN(healAmount) || float.IsNaN(factor) || float.IsInfinity(healAmount)
                || healAmount <= 0f || factor <= 0f) return 0f;
            return System.Math.Min(healAmount * factor, 5000f);
        }

        /// <summary>
        /// Whether the effect just remembered wants to be told who cast it. An effect between
        /// two vampires or two mortals is not an attack, so it is not recorded.
        /// </summary>
        public static bool RecordSeCaster(bool self, bool casterVampire, bool targetVampire) =>
            !self && casterVampire != targetVampire;

        /// <summary>
        /// Whether a remembered effect should be told to the server as a heal: known, healing,
        /// from the class mod, and not a consumable.
        /// </summary>
        public static bool SeNoteAllowed(bool known, bool heals, bool fromClassMod, bool consumable) =>
            known && heals && fromClassMod && !consumable;

        /// <summary>
        /// Whether the server may deliver a reported heal damage: the victim is online, the
        /// sender is near enough, and the two classes fit the outcome.
        /// </summary>
        public static bool ServerOk(HealOutcome kind, bool senderVampire, bool victimOnline,
                                    bool victimVampire, bool victimInMist, float senderDistance, float maxDistance)
        {
            // Written as !(a <= b) so that a NaN distance rejects the report instead of passing
            // it.
            if (!victimOnline || !(senderDistance <= maxDistance)) return false;
            switch (kind)
            {
                // A vampire in mist cannot be hurt by a mortal's heal.
                case HealOutcome.MortalHealDamage: return !senderVampire && victimVampire && !victimInMist;
                case HealOutcome.DarkMendingDamage: return senderVampire && !victimVampire;
                // The server never delivers HolyDamage or Heal.
                default: return false;
            }
        }

        /// <summary>Whether a damage the server delivered by name still applies here and now.</summary>
        public static bool VictimApplies(HealOutcome kind, bool localVampire, bool dead, bool inMist)
        {
            // Rechecked on the victim's side because its state may have changed since the server
            // agreed.
            if (dead) return false;
            switch (kind)
            {
                case HealOutcome.MortalHealDamage: return localVampire && !inMist;
                case HealOutcome.DarkMendingDamage: return !localVampire;
                default: return false;
            }
        }
    }

    /// <summary>
    /// Identifies the status effect behind one heal: the user, the effect's id and its name hash.
    /// </summary>
    public struct HealSeKey : System.IEquatable<HealSeKey>
    {
        public long User;
        public uint Id;
        public int Hash;

        public HealSeKey(long user, uint id, int hash)
        {
            User = user;
            Id = id;
            Hash = hash;
        }

        /// <summary>User 0 and id 0: the book does not know which effect this is.</summary>
        public bool IsEmpty => User == 0L && Id == 0u;

        public bool Equals(HealSeKey o) => User == o.User && Id == o.Id && Hash == o.Hash;

        public override bool Equals(object obj) => obj is HealSeKey o && Equals(o);

        /// <summary>
        /// Overflow in the multiplies wraps, which is fine for a hash; equal keys still give equal
        /// hashes.
        /// </summary>
        public override int GetHashCode() =>
            ((User.GetHashCode() * 397) ^ (int)Id) * 397 ^ Hash;
    }

    /// <summary>
    /// The notes that may be stamped onto a heal, keyed by the effect behind it.
    /// </summary>
    public sealed class HealSeBook
    {
        /// <summary>
        /// How long a note stays usable after it is put.
        /// </summary>
        public const double PendingSeconds = 5.0;

        /// <summary>Past this many notes stale ones are pruned, and if that is not enough all are dropped.</summary>
        public const int MaxEntries = 256;

        public int Count => _entries.Count;

        public void Clear() => _entries.Clear();

        public void Put(HealSeKey key, Entry e, double now)
        {
            if (e == null) return;
            // Until is stamped here, so a caller cannot store a note with its own expiry.
            e.Until = now + PendingSeconds;

            // Expired notes are pruned first so live ones survive. Everything is cleared only when
            // all notes are still live, which keeps the book at 256 entries or fewer.
            if (_entries.Count >= MaxEntries) Prune(now);
            if (_entries.Count >= MaxEntries) _entries.Clear();

            // Putting the same key again replaces the note and restarts its five seconds.
            _entries[key] = e;
        }

        /// <summary>
        /// The effect is back. Taking the note removes it, so a later stop of the same effect
        /// cannot clear a note now held by one that is still running.
        /// </summary>
        public Entry Take(HealSeKey key, double now)
        {
            if (_entries.Count == 0) return null;
            if (!_entries.TryGetValue(key, out var e)) return null;
            // Removed even when expired, so an expired note never lingers for a later Take.
            _entries.Remove(key);
            // A note is still usable at exactly Until.
            return !(now > e.Until) ? e : null;
        }

        public void Prune(double now)
        {
            // Keys are gathered first because a Dictionary cannot change while it is enumerated;
            // the list is reused so no allocation happens per call.
            _old.Clear();
            foreach (var kv in _entries)
            {
                if (now > kv.Value.Until) _old.Add(kv.Key);
            }
            foreach (var k in _old) _entries.Remove(k);
            _old.Clear();

        }

        private readonly System.Collections.Generic.Dictionary<HealSeKey, Entry> _entries =
            new System.Collections.Generic.Dictionary<HealSeKey, Entry>();
        private readonly System.Collections.Generic.List<HealSeKey> _old =
            new System.Collections.Generic.List<HealSeKey>();

        /// <summary>One note: who cast the effect behind a heal, and until when it holds.</summary>
        public sealed class Entry
        {
            /// <summary>A foreign effect or an unreadable caster id: <see cref="HealOutcome.Heal"/> at once.</summary>
            public bool Plain;
            public bool CasterVampire;
            public bool Holy;
            public bool CasterLocal;
            public long CasterUser;
            public uint CasterId;
            public double Until;
        }

        /// <summary>
        /// Whether a heal that is not the originating call still takes the note: on a fresh
        /// instance, or on a reset clock while a note exists. A plain note binds as no source,
        /// because a plain note is not a source.
        /// </summary>
        public static bool Rebind(bool newInstance, bool resetTime, Entry note, out Entry bound)
        {
            // bound is set even when false is returned, and a plain note never binds.
            bound = note != null && !note.Plain ? note : null;
            return newInstance || (resetTime && note != null);
        }
    }
}
