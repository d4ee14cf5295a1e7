using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>
    /// One connected player, as the feature needs to see it: where they are and how they can be reached.
    /// </summary>
    public sealed class Unlocks61Online
    {
        /// <summary>Peer id: the address <see cref="IUnlocks61Host.Message"/> sends to.</summary>
        public long Uid;
        /// <summary>The selected character's PlayerID. 0 when they stand on none.</summary>
        public long PlayerId;
        /// <summary>World position and the biome there; <see cref="Biome"/> may be unset.</summary>
        public float X, Z;
        public string Biome;
        /// <summary>Standing with the on-spot faction, or none.</summary>
        public bool HasStanding;
        public int Standing;
        public string Name = "";
        /// <summary>
        /// Their launcher platform. May be empty, so <see cref="Unlocks61Server.KeyOfPlayer"/> falls back to what the host
        /// knows about them.
        /// </summary>
        public string Platform = "";
    }

    /// <summary>
    /// Race unlocks, the gameplay step. The host walks the connected players and feeds <see cref="Tick"/>; the
    /// boss code calls <see cref="OnBossKilled"/>; the welcome and the pick ask
    /// <see cref="IsUnlocked"/>/<see cref="LockedText"/>. Nothing here grants by mistake: a parse that fails, an unknown
    /// player and a config typo all keep a race LOCKED.
    /// </summary>
    public sealed class Unlocks61Server : IRaceUnlockGate61
    {
        /// <summary>How often the register is saved while progress is dirty.</summary>
        public const double SaveEverySeconds = 300;

        private readonly IUnlocks61Host _host;
        private double _unsaved;
        private bool _dirty;

        /// <summary>The [RaceUnlocks] state last written to the log, to log each change once.</summary>
        private string _rulesLogged;

        public Unlocks61Server(IUnlocks61Host host)
        {
            // Failing here means no later use of _host needs a null check.
            _host = host ?? throw new ArgumentNullException("host");
        }

        /// <summary>The section is read and switched on.</summary>
        public bool Enabled
        {
            // Rules not read count as off, which makes IsUnlocked open every race until they are.
            get { return _host.Rules != null && _host.Rules.Enabled; }
        }

        /// <summary>The player's register, created when <paramref name="create"/> and they are new. Null while the state is unread.</summary>
        public UnlockProgress61 Get(string key, bool create)
        {
            Dictionary<string, UnlockProgress61> store = _host.Store;
            if (store == null || string.IsNullOrEmpty(key)) return null;
            UnlockProgress61 p;
            // A null stored entry is treated as absent and replaced when create is set.
            if (store.TryGetValue(key, out p) && p != null) return p;
            if (!create) return null;
            p = new UnlockProgress61 { Key = key };
            // The new register lives in the host's store and is written at the next SaveNow.
            store[key] = p;
            return p;
        }

        /// <summary>The account key for a character: <paramref name="playerId"/> on the platform its owner is on.</summary>
        public string KeyOfPlayer(long playerId)
        {
            // An online entry with a platform wins; one with an empty platform is passed over and
            // the host's PlatformOf decides.
            foreach (Unlocks61Online o in _host.Online() ?? new List<Unlocks61Online>())
            {
                if (o != null && o.PlayerId == playerId && !string.IsNullOrEmpty(o.Platform))
                    return UnlockRules61.KeyOf(o.Platform, playerId);
            }
            return UnlockRules61.KeyOf(_host.PlatformOf(playerId), playerId);
        }

        private Unlocks61Online OnlineOfKey(string key)
        {
            foreach (Unlocks61Online o in _host.Online() ?? new List<Unlocks61Online>())
            {
                if (o != null && UnlockRules61.KeyOf(o.Platform, o.PlayerId) == key) return o;
            }
            return null;
        }

        /// <summary>
        /// Not enabled: every race is open. Enabled: a race that is not lockable is open only when it is Human or
        /// the first race; a lockable race is open when unlocked or free in the rules. A taken race stays LOCKED.
        /// </summary>
        public bool IsUnlocked(string platform, long playerId, string race)
        {
            if (!Enabled) return true;
            string lockable = UnlockRules61.LockableRace(race);
            // A race that is not lockable opens only when it normalises to Human or is race index
            // 0.
            if (lockable == null) return RaceRules.Normalize(race) == "Human" || Spawn60.Spawn60Contract.IndexOfRace(race) == 0;
            UnlockProgress61 p = Get(UnlockRules61.KeyOf(platform, playerId), false);
            // Taken is tested before Unlocked, so a taken mark wins even if the race is also
            // listed as unlocked.
            if (p != null && p.Taken.Contains(lockable)) return false;
            if (p != null && p.Unlocked.Contains(lockable)) return true;
            UnlockCondition61 c = _host.Rules.Of(lockable);
            // A free race is open without any record, since Evaluate never writes free races.
            return c != null && c.Free; // a free race, not yet recorded
        }

        /// <summary>The locked message, as text lines.</summary>
        public string LockedText(string platform, long playerId, string race)
        {
            return Locked(platform, playerId, race, true);
        }

        /// <summary>The locked message, as one line.</summary>
        public string LockedLine(string platform, long playerId, string race)
        {
            return Locked(platform, playerId, race, false);
        }

        /// <summary>The message, both shapes.</summary>
        private string Locked(string platform, long playerId, string race, bool lines)
        {
            string lockable = UnlockRules61.LockableRace(race);
            UnlockProgress61 p = Get(UnlockRules61.KeyOf(platform, playerId), false);
            // A race that is not lockable, or a taken one, gets the "never" text: no condition can
            // open it.
            if (lockable == null || (p != null && p.Taken.Contains(lockable))) return VgLang.T("$vg_l61unlocks_when", "$vg_l61unlocks_never");
            UnlockCondition61 c = _host.Rules == null ? null : _host.Rules.Of(lockable);
            // An unknown player is judged against an empty register, so every condition shows as
            // unmet.
            return lines ? UnlockEval61.LockedText(c, p ?? new UnlockProgress61()) : UnlockEval61.LockedLine(c, p ?? new UnlockProgress61());
        }

        /// <summary>
        /// Called regularly with the seconds passed. Seconds played, the biomes, and the standing with the
        /// on-spot faction. The standing only ever rises in the register: the file asks for a minimum.
        /// </summary>
        public void Tick(double seconds)
        {
            // Runs before the store check, so config errors reach the log even before the register
            // is loaded.
            LogRulesOnce();
            if (_host.Store == null) return; // nothing to record into yet
            // NaN or a negative delta becomes 0, so a backward clock never removes time; +Infinity
            // is capped to 60 below.
            if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
            if (seconds > 60) seconds = 60; // a hang does not bank an hour
            HashSet<string> credited = new HashSet<string>(StringComparer.Ordinal);
            foreach (Unlocks61Online o in _host.Online() ?? new List<Unlocks61Online>())
            {
                if (o == null || o.PlayerId == 0) continue;
                string key = string.IsNullOrEmpty(o.Platform) ? KeyOfPlayer(o.PlayerId) : UnlockRules61.KeyOf(o.Platform, o.PlayerId);
                if (key == null || !credited.Add(key)) continue; // one account is credited once per tick
                UnlockProgress61 p = Get(key, true);
                p.NoteCharacter(o.PlayerId, o.Name);
                p.Seconds += seconds;
                // A tick of zero seconds dirties the register only through a new biome or
                // standing.
                _dirty |= seconds > 0;
                string biome = UnlockBiomes61.Canonical(o.Biome);
                if (biome != null && !p.Biomes.Contains(biome))
                {
                    p.Biomes.Add(biome);
                    _dirty = true;
                    _host.Log("race_unlock_progress" + "\t" + ("player=" + Clean(o.Name) + "(" + key + ")") + "\t" + ("biome=" + biome));
                }
                // Only a rise is recorded; a later drop leaves BestStanding as it was. The stored
                // value is held to -100..100.
                if (o.HasStanding && (!p.HasStanding || o.Standing > p.BestStanding))
                {
                    p.HasStanding = true;
                    p.BestStanding = Math.Max(-100, Math.Min(100, o.Standing));
                    _dirty = true;
                }
                // Runs for each online account every tick; Evaluate saves at once when it unlocks
                // something.
                Evaluate(p, o.Uid);
            }
            // The timer runs even with nothing dirty: after 300 s of quiet ticks, the next change
            // saves in that same tick.
            _unsaved += seconds;
            if (_dirty && _unsaved >= SaveEverySeconds) SaveNow();
        }

        /// <summary>
        /// Called after a boss kill. Credits the boss to every participant of the kill and returns their ids.
        /// </summary>
        public List<long> OnBossKilled(string prefab, float x, float z, IEnumerable<long> hitters)
        {
            List<long> credited = new List<long>();
            string boss = UnlockBosses61.FromPrefab(prefab);
            // An unknown prefab or an unread store credits no one.
            if (boss == null || _host.Store == null) return credited;
            // With rules unread, a fallback built here still supplies the kill radius and hit
            // range for participation.
            UnlockRules61 rules = _host.Rules ?? UnlockRules61.Build(false, "", "", "", 50f, 150f);
            IList<Unlocks61Online> online = _host.Online() ?? new List<Unlocks61Online>();
            foreach (long pid in BossParticipation61.Participants(x, z, hitters, online, rules.KillRadius, rules.HitRange))
            {
                Unlocks61Online o = null;
                foreach (Unlocks61Online c in online)
                {
                    if (c != null && c.PlayerId == pid) { o = c; break; }
                }
                // A participant missing from the online list is keyed with no platform.
                string key = o != null && string.IsNullOrEmpty(o.Platform) ? KeyOfPlayer(pid) : UnlockRules61.KeyOf(o == null ? null : o.Platform, pid);
                UnlockProgress61 p = Get(key, true);
                if (p == null) continue;
                p.NoteCharacter(pid, o == null ? null : o.Name);
                credited.Add(pid);
                // A boss killed again is not stored twice, but the kill is still logged and
                // evaluated.
                if (!p.Bosses.Contains(boss)) p.Bosses.Add(boss);
                _host.Log("race_unlock_progress" + "\t" + ("player=" + Clean(o == null ? null : o.Name) + "(" + key + ")") + "\t" + ("boss=" + boss) + "\t" + string.Format(CultureInfo.InvariantCulture, "at=({0:0},{1:0})", x, z));
                // Uid 0 for an offline participant, so Evaluate sends no message.
                Evaluate(p, o == null ? 0L : o.Uid);
            }
            // Saved at once rather than on the Tick timer; SaveNow also resets that timer.
            if (credited.Count > 0) SaveNow();
            return credited;
        }

        /// <summary>An accepted mission.</summary>
        public void OnMission(long playerId)
        {
            Count(playerId, "mission", delegate(UnlockProgress61 p) { p.Missions++; });
        }

        /// <summary>A freed camp.</summary>
        public void OnCampFreed(long playerId)
        {
            Count(playerId, "camp_freed", delegate(UnlockProgress61 p) { p.Camps++; });
        }

        private void Count(long playerId, string what, Action<UnlockProgress61> add)
        {
            if (playerId == 0 || _host.Store == null) return; // nothing to record into yet (the same guard as Tick and OnBossKilled)
            // An offline player is keyed through the host's PlatformOf.
            string key = KeyOfPlayer(playerId);
            UnlockProgress61 p = Get(key, true);
            if (p == null) return;
            Unlocks61Online o = OnlineOfKey(key);
            p.NoteCharacter(playerId, o == null ? null : o.Name);
            // Nothing caps the count here; FromJson holds it to 1,000,000 when the file is read
            // back.
            add(p);
            _host.Log("race_unlock_progress" + "\t" + ("player=" + Clean(p.Name) + "(" + key + ")") + "\t" + what + "\t" + ("missions=" + p.Missions) + "\t" + ("camps=" + p.Camps));
            Evaluate(p, o == null ? 0L : o.Uid);
            // Every mission or freed camp is written at once.
            SaveNow();
        }

        /// <summary>
        /// Any condition met unlocks its race; the player, when online, is told. Returns the races unlocked now.
        /// </summary>
        public List<string> Evaluate(UnlockProgress61 p, long uid)
        {
            List<string> changed = new List<string>();
            if (p == null || !Enabled) return changed;
            foreach (string race in UnlockRules61.LockableRaces)
            {
                // A taken race is skipped, so meeting its condition later never gives it back.
                if (p.Unlocked.Contains(race) || p.Taken.Contains(race)) continue;
                // Rules is not null here: Enabled above already required it.
                UnlockCondition61 c = _host.Rules.Of(race);
                // A free race is never written to Unlocked, so if the config later locks it, the
                // new condition decides.
                if (c == null || c.Free) continue; // a free race needs no record
                if (!UnlockEval61.Met(c, p)) continue;
                p.Unlocked.Add(race);
                changed.Add(race);
                _host.Log("race_unlock" + "\t" + ("player=" + Clean(p.Name) + "(" + p.Key + ")") + "\t" + ("race=" + race) + "\t" + "by=play" + "\t" + ("condition=" + Clean(c.Text)));
                // The message needs an online uid; the host's Unlocked callback runs either way.
                if (uid != 0) _host.Message(uid, VgLang.T("$vg_l61unlocks_msg_unlocked", RaceToken(race)));
                _host.Unlocked(p.Key, race);
            }
            // One save covers every race unlocked in this call.
            if (changed.Count > 0) SaveNow();
            return changed;
        }

        private void SaveNow()
        {
            // Both are reset before the host save runs, whatever that save does.
            _dirty = false;
            _unsaved = 0;
            _host.SaveRegister();
        }

        private void LogRulesOnce()
        {
            UnlockRules61 r = _host.Rules;
            if (r == null) return;
            // The signature is the enabled flag plus the error list: the same errors log once, and
            // a toggle of Enabled logs them again.
            string sig = (r.Enabled ? "1" : "0") + "|" + string.Join("|", r.Errors.ToArray());
            if (sig == _rulesLogged) return;
            _rulesLogged = sig;
            foreach (string e in r.Errors) _host.Log("race_unlock_config" + "\t" + "error" + "\t" + Clean(e));
        }

        /// <summary>
        /// The admin list: progress, and what is still locked and why, one race a line.
        /// </summary>
        public string AdminList(long playerId, string name, IList<string> allowed = null)
        {
            string key = KeyOfPlayer(playerId);
            // An unknown player is listed from an empty register that is not stored.
            UnlockProgress61 p = Get(key, false) ?? new UnlockProgress61 { Key = key ?? "" };
            // Only races the caller may see are listed.
            List<string> shown = allowed == null
                ? new List<string>(UnlockRules61.LockableRaces)
                : ZaltaVel.Logic.Race81.RaceHide82.Shown(UnlockRules61.LockableRaces, allowed);
            List<string> unlocked = new List<string>();
            foreach (string race in shown) if (p.Unlocked.Contains(race)) unlocked.Add(RaceToken(race));
            List<string> lines = new List<string>();
            lines.Add(VgLang.T("$vg_l61unlocks_list_head", name ?? "", key ?? "", unlocked.Count > 0 ? VgLang.Join(", ", unlocked) : "$vg_l61unlocks_list_none", Enabled ? "$vg_l61unlocks_list_on" : "$vg_l61unlocks_list_off"));
            lines.Add(VgLang.T("$vg_l61unlocks_list_progress", UnlockEval61.Hours(p.Seconds / 3600d), p.Missions.ToString(CultureInfo.InvariantCulture), p.HasStanding ? p.BestStanding.ToString(CultureInfo.InvariantCulture) : "-", p.Camps.ToString(CultureInfo.InvariantCulture), p.Bosses.Count > 0 ? string.Join(", ", p.Bosses.ToArray()) : "-", p.Biomes.Count > 0 ? string.Join(", ", p.Biomes.ToArray()) : "-"));
            foreach (string race in shown)
            {
                if (p.Unlocked.Contains(race)) continue; // the head line above already says it
                if (p.Taken.Contains(race)) { lines.Add(VgLang.T("$vg_l61unlocks_list_taken", RaceToken(race))); continue; }
                // Free races and races without a condition are left out of the locked lines.
                if (_host.Rules == null || _host.Rules.Of(race) == null || _host.Rules.Of(race).Free) continue;
                lines.Add(VgLang.T("$vg_l61unlocks_list_locked", RaceToken(race), UnlockEval61.LockedLine(_host.Rules.Of(race), p)));
            }
            return VgLang.Join("\n", lines);
        }

        /// <summary>Admin gives a race: permanent, and clears a taken mark. A race not held yet also tells the player when online.</summary>
        public string AdminGive(long playerId, string name, string race, string adminName)
        {
            // A race that is not lockable is refused before any register is created.
            string lockable = UnlockRules61.LockableRace(race);
            if (lockable == null) return VgLang.T("$vg_l61unlocks_bad_race", Short(race));
            string key = KeyOfPlayer(playerId);
            UnlockProgress61 p = Get(key, true);
            if (p == null) return VgLang.T("$vg_l61unlocks_unknown", name ?? "");
            p.NoteCharacter(playerId, null);
            // Taken is cleared before Unlocked is set, keeping the two lists apart.
            p.Taken.Remove(lockable);
            bool had = p.Unlocked.Contains(lockable);
            if (!had) p.Unlocked.Add(lockable);
            _host.Log("race_unlock_admin" + "\t" + ("player=" + Clean(name) + "(" + key + ")") + "\t" + ("race=" + lockable) + "\t" + "give" + "\t" + ("by=" + Clean(adminName)) + "\t" + ("had=" + (had ? "yes" : "no")));
            if (!had)
            {
                _host.Log("race_unlock" + "\t" + ("player=" + Clean(name) + "(" + key + ")") + "\t" + ("race=" + lockable) + "\t" + "by=admin" + "\t" + ("admin=" + Clean(adminName)));
                Unlocks61Online o = OnlineOfKey(key);
                // No message while the feature is off, though the race is still recorded.
                if (o != null && Enabled) _host.Message(o.Uid, VgLang.T("$vg_l61unlocks_msg_unlocked", RaceToken(lockable)));
                _host.Unlocked(key, lockable);
            }
            // Saved even when the player already had the race.
            SaveNow();
            return VgLang.T(had ? "$vg_l61unlocks_give_had" : "$vg_l61unlocks_give_ok", name ?? "", RaceToken(lockable), Enabled ? "$vg_l61unlocks_list_on" : "$vg_l61unlocks_list_off");
        }

        /// <summary>Admin takes a race back: removed and marked taken, so no condition gives it again.</summary>
        public string AdminTake(long playerId, string name, string race, string adminName)
        {
            string lockable = UnlockRules61.LockableRace(race);
            if (lockable == null) return VgLang.T("$vg_l61unlocks_bad_race", Short(race));
            string key = KeyOfPlayer(playerId);
            UnlockProgress61 p = Get(key, true);
            if (p == null) return VgLang.T("$vg_l61unlocks_unknown", name ?? "");
            p.NoteCharacter(playerId, null);
            // Remove returns whether the race was held, for the reply text.
            bool had = p.Unlocked.Remove(lockable);
            // Marked taken even if never held, so it also blocks a future unlock.
            if (!p.Taken.Contains(lockable)) p.Taken.Add(lockable);
            _host.Log("race_unlock_admin" + "\t" + ("player=" + Clean(name) + "(" + key + ")") + "\t" + ("race=" + lockable) + "\t" + "take" + "\t" + ("by=" + Clean(adminName)) + "\t" + ("had=" + (had ? "yes" : "no")));
            SaveNow();
            return VgLang.T(had ? "$vg_l61unlocks_take_ok" : "$vg_l61unlocks_take_none", name ?? "", RaceToken(lockable), Enabled ? "$vg_l61unlocks_list_on" : "$vg_l61unlocks_list_off");
        }

        /// <summary>The race as the game shows it.</summary>
        public static string RaceToken(string race)
        {
            int i = Spawn60.Spawn60Contract.IndexOfRace(race);
            // A race with no index falls back to its own name.
            return i >= 0 ? Spawn60.RaceCards60.NameTokens[i] : race ?? "";
        }

        private static string Clean(string s)
        {
            // Log records are tab-separated and one per line, so tabs and line breaks in names are
            // replaced with spaces.
            return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        private static string Short(string s)
        {
            // Cuts at 32 characters with no "..." mark.
            return s == null ? "" : s.Length <= 32 ? s : s.Substring(0, 32);
        }
    }
}
