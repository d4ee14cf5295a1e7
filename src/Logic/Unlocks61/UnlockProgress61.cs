using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>
    /// One player's progress toward locked races. Keyed by platform-qualified
    /// account key (UnlockRules61.KeyOf), so the progress counts across the account's characters.
    /// </summary>
    public sealed class UnlockProgress61
    {
        /// <summary>At most this many character ids are remembered.</summary>
        public const int MaxCharacters = 32;

        /// <summary>The player's account key.</summary>
        public string Key = "";
        /// <summary>The last known character name, for the admin list. May go stale; <see cref="Characters"/> is what identifies them.</summary>
        public string Name = "";

        /// <summary>
        /// The character ids this person has used, oldest first.
        /// </summary>
        public List<long> Characters = new List<long>();

        /// <summary>Connected seconds, across characters.</summary>
        public double Seconds;
        /// <summary>Missions accepted.</summary>
        public int Missions;
        /// <summary>Best standing with the on-spot faction seen; only the best is kept.</summary>
        public bool HasStanding;
        public int BestStanding;
        /// <summary>Freed camps.</summary>
        public int Camps;
        /// <summary>Canonical boss ids credited.</summary>
        public List<string> Bosses = new List<string>();
        /// <summary>Canonical biome names the player's characters stood on.</summary>
        public List<string> Biomes = new List<string>();

        /// <summary>Races unlocked for good, by <see cref="UnlockRules61.LockableRaces"/> name.</summary>
        public List<string> Unlocked = new List<string>();

        /// <summary>Races marked taken: never given, even if a condition is met later.</summary>
        public List<string> Taken = new List<string>();

        /// <summary>
        /// Remember a character id (at most <see cref="MaxCharacters"/>, the oldest dropped first). 0 and the
        /// id already last in the list are ignored. <paramref name="name"/> refreshes the admin list.
        /// </summary>
        public void NoteCharacter(long playerId, string name)
        {
            // The name is refreshed even for id 0.
            if (!string.IsNullOrEmpty(name)) Name = name;
            if (playerId == 0) return;
            int last = Characters.IndexOf(playerId);
            // Already last: nothing changes. Otherwise the id moves to the end: noting 7 in
            // [5,7,9] gives [5,9,7]; a 33rd id drops the first.
            if (last == Characters.Count - 1 && last >= 0) return;
            if (last >= 0) Characters.RemoveAt(last);
            Characters.Add(playerId);
            while (Characters.Count > MaxCharacters) Characters.RemoveAt(0);
        }

        /// <summary>The JSON shape. Character ids are written as invariant text.</summary>
        public Dictionary<string, object> ToJson()
        {
            List<object> ids = new List<object>();
            // As text, an id keeps every digit; a long above 2^53 would not survive as a JSON
            // double. FromJson only accepts strings.
            foreach (long id in Characters) ids.Add(id.ToString(CultureInfo.InvariantCulture));
            return new Dictionary<string, object>
            {
                { "key", Key ?? "" }, { "name", Name ?? "" }, { "characters", ids },
                { "seconds", Math.Round(Seconds, 1) }, { "missions", (long)Missions },
                { "hasStanding", HasStanding }, { "bestStanding", (long)BestStanding },
                { "camps", (long)Camps }, { "bosses", Strings(Bosses) }, { "biomes", Strings(Biomes) },
                { "unlocked", Strings(Unlocked) }, { "taken", Strings(Taken) }
            };
        }

        /// <summary>Null when there is no player key. Bosses and biomes are
        /// recanonicalised; a name this version does not know is dropped rather than guessed.</summary>
        public static UnlockProgress61 FromJson(Dictionary<string, object> o)
        {
            if (o == null) return null;
            string key = MiniJson.Str(o, "key", "");
            // An entry without a key is dropped, not given an empty key.
            if (string.IsNullOrEmpty(key)) return null;
            UnlockProgress61 p = new UnlockProgress61
            {
                Key = key, Name = MiniJson.Str(o, "name", ""),
                Seconds = Math.Max(0, Finite(MiniJson.Num(o, "seconds", 0d))),
                Missions = ClampInt(MiniJson.Num(o, "missions", 0d)),
                HasStanding = MiniJson.Bool(o, "hasStanding", false),
                BestStanding = (int)Math.Max(-100, Math.Min(100, Finite(MiniJson.Num(o, "bestStanding", 0d)))),
                Camps = ClampInt(MiniJson.Num(o, "camps", 0d))
            };
            object v;
            if (o.TryGetValue("characters", out v))
            {
                List<object> items = v as List<object>;
                if (items != null)
                {
                    foreach (object item in items)
                    {
                        string s = item as string;
                        long id;
                        if (s != null && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                            && id != 0 && !p.Characters.Contains(id) && p.Characters.Count < MaxCharacters)
                            p.Characters.Add(id);
                    }
                }
            }
            // A name that does not canonicalise is dropped, and duplicates collapse to one.
            foreach (string b in Read(o, "bosses")) { string c = UnlockBosses61.Canonical(b); if (c != null && !p.Bosses.Contains(c)) p.Bosses.Add(c); }
            foreach (string b in Read(o, "biomes")) { string c = UnlockBiomes61.Canonical(b); if (c != null && !p.Biomes.Contains(c)) p.Biomes.Add(c); }
            // Canonical by name, so an alias written into the save still lands on the one spelling.
            foreach (string s in Read(o, "unlocked"))
            {
                string lockable = UnlockRules61.LockableRace(s);
                if (lockable != null && !p.Unlocked.Contains(lockable)) p.Unlocked.Add(lockable);
            }
            foreach (string s in Read(o, "taken"))
            {
                string lockable = UnlockRules61.LockableRace(s);
                // A race found in both lists is kept only as unlocked on load.
                if (lockable != null && !p.Taken.Contains(lockable) && !p.Unlocked.Contains(lockable)) p.Taken.Add(lockable);
            }
            return p;
        }

        /// <summary>The whole map as JSON, sorted by key so the file only changes when a player does.</summary>
        public static List<object> MapToJson(Dictionary<string, UnlockProgress61> map)
        {
            List<object> arr = new List<object>();
            if (map == null) return arr;
            List<string> keys = new List<string>(map.Keys);
            // Ordinal order does not depend on the machine's culture.
            keys.Sort(StringComparer.Ordinal);
            // A null register is left out of the file.
            foreach (string k in keys) if (map[k] != null) arr.Add(map[k].ToJson());
            return arr;
        }

        public static Dictionary<string, UnlockProgress61> MapFromJson(object v)
        {
            Dictionary<string, UnlockProgress61> map = new Dictionary<string, UnlockProgress61>(StringComparer.Ordinal);
            List<object> arr = v as List<object>;
            if (arr == null) return map;
            foreach (object item in arr)
            {
                UnlockProgress61 p = FromJson(item as Dictionary<string, object>);
                // The same key twice: the later entry replaces the earlier.
                if (p != null) map[p.Key] = p; // latest wins
            }
            return map;
        }

        private static List<object> Strings(List<string> l)
        {
            List<object> o = new List<object>();
            if (l != null) foreach (string s in l) o.Add(s);
            return o;
        }

        private static List<string> Read(Dictionary<string, object> o, string key)
        {
            List<string> list = new List<string>();
            object v;
            if (o.TryGetValue(key, out v))
            {
                List<object> arr = v as List<object>;
                if (arr != null)
                    foreach (object x in arr)
                    {
                        string s = x as string;
                        // Non-strings and empty strings are skipped.
                        if (s != null && s.Length > 0) list.Add(s);
                    }
            }
            return list;
        }

        private static double Finite(double d)
        {
            return double.IsNaN(d) || double.IsInfinity(d) ? 0 : d;
        }

        private static int ClampInt(double d)
        {
            // Held to 0..1,000,000 and truncated: -3 gives 0, 2.7 gives 2, 2e9 gives 1,000,000,
            // which fits an int.
            return (int)Math.Max(0, Math.Min(1000000, Finite(d)));
        }
    }
}
