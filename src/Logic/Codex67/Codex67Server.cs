/*
 * Keeps each character's unlocked and read codex pages and reports changes through the host. Tick
 * and OnFeat turn world conditions and feats into CodexTrigger67 values, and Trigger maps each
 * value to pages through Codex67Pages. Unlock then adds each page once, raises a CodexPageUnlocked
 * feat and sends the new state to the player if online. Client requests go through Reader, which
 * sends a VG_Codex67_Result refusal unless the host is enabled and the sender plays a ready
 * character. Changes set _dirty, and each public entry point that changes data ends with Flush, so
 * the store text is saved at most once per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Feats67;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Logic.Codex67
{
    /// <summary>
    /// Server state for the P-VAMP-67 codex. Pages are unlocked by world events and feats, or by an
    /// admin command; nobody can read a page before the server grants it.
    /// </summary>
    public sealed class Codex67Server
    {
        /// <summary>
        /// OnPageRead drops a read of the same page by the same character if it comes within this
        /// many seconds of the last accepted read.
        /// </summary>
        public const double ReadRepeatSeconds = 2.0;
        /// <summary>
        /// Default search radius for TownAt; it is compared as a squared distance on the X/Z plane.
        /// </summary>
        public const float TownRadius = 150f;
        private Codex67Store _store;
        /// <summary>
        /// Set by any change to a record; Flush saves the store and clears it.
        /// </summary>
        private bool _dirty;
        private readonly ICodex67Host _host;
        /// <summary>
        /// Holds the time of the last accepted read for each "playerId|page" key; this is kept in
        /// memory only and is never saved.
        /// </summary>
        private readonly Dictionary<string, double> _lastRead = new Dictionary<string, double>(StringComparer.Ordinal);

        public Codex67Server(ICodex67Host host, Codex67Store store = null)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            // Without a given store, the server starts with no records.
            _store = store ?? new Codex67Store();
        }
        public Codex67Store Store => _store;

        /// <summary>
        /// Triggers fire on every call, but Unlock skips pages already held, so only new pages
        /// cause feats, messages and a save. Characters that are not ready, or are pending, are
        /// skipped entirely and get neither a record nor the book.
        /// </summary>
        public void Tick(double now)
        {
            if (!_host.Enabled) return;
            foreach (var o in _host.Online())
            {
                if (o == null || o.PlayerId == 0L || !o.Ready || o.Pending) continue;
                var record = _store.GetOrAdd(o.PlayerId, o.Name);
                // BookGiven is set before the host hands over the book, so each character gets the
                // book once unless the admin book command resets the flag.
                if (!record.BookGiven && _host.GiveBooks)
                {
                    record.BookGiven = true; _dirty = true; _host.GiveBook(o.Uid);
                    _host.Log(o.Name + " (" + o.PlayerId.ToString(CultureInfo.InvariantCulture) + ") was given the codex book.");
                }
                // Start fires for every character; the other triggers fire only while their
                // condition holds in this tick.
                Trigger(o.PlayerId, o.Name, CodexTrigger67.Start, o.IsVampire);
                if (o.IsVampire) Trigger(o.PlayerId, o.Name, CodexTrigger67.Vampire, true);
                if (o.NearRevealedVampire) Trigger(o.PlayerId, o.Name, CodexTrigger67.RevealedSeen, o.IsVampire);
                if (o.NearSettlement) Trigger(o.PlayerId, o.Name, CodexTrigger67.SettlementVisited, o.IsVampire);
                if (o.NearCamp) Trigger(o.PlayerId, o.Name, CodexTrigger67.Bloodreavers, o.IsVampire);
                if (o.InAncestors) Trigger(o.PlayerId, o.Name, CodexTrigger67.Ancestors, o.IsVampire);
                if (_host.BloodMoon) Trigger(o.PlayerId, o.Name, CodexTrigger67.BloodMoon, o.IsVampire);
            }
            Flush();
        }

        public void OnFeat(Feat67 f)
        {
            if (f == null || !_host.Enabled) return;
            // Feats with no codex trigger end here without a save.
            var trigger = Codex67Pages.TriggerOf(f.Kind);
            if (!trigger.HasValue) return;
            var isVampire = IsVampireNow(f.PlayerId);
            Trigger(f.PlayerId, f.PlayerName, trigger.Value, isVampire);
            // A landed stake also unlocks pages for the other player, judged by that player's own
            // vampire state. The empty name leaves any stored name unchanged, because GetOrAdd
            // overwrites only with non-empty names.
            if (f.Kind == FeatKind67.StakeLanded && f.OtherId != 0L) Trigger(f.OtherId, "", trigger.Value, IsVampireNow(f.OtherId));
            Flush();
        }
        /// <summary>
        /// Prefers the live flag of an online character and falls back to the host for players who
        /// are not online.
        /// </summary>
        private bool IsVampireNow(long playerId)
        {
            foreach (var o in _host.Online()) if (o != null && o.PlayerId == playerId) return o.IsVampire;
            return _host.IsVampire(playerId);
        }
        private void Trigger(long playerId, string name, CodexTrigger67 trigger, bool isVampire)
        {
            if (playerId == 0L) return;
            foreach (var page in Codex67Pages.PagesFor(trigger, isVampire)) Unlock(playerId, name, page, "found: " + trigger);
        }
        /// <summary>
        /// Returns true only when the page is new for this character. It does not save, so callers
        /// must call Flush afterwards. Id 0 gives no record, and unknown or already held pages are
        /// refused.
        /// </summary>
        private bool Unlock(long playerId, string name, string page, string why)
        {
            var record = _store.GetOrAdd(playerId, name);
            if (record == null || !Codex67Pages.IsPage(page) || record.Has(page)) return false;
            // The list is rebuilt by joining with commas and passing the result through
            // Codex67Pages.ParseCsv, the same parser the store uses on load.
            record.Unlocked = Codex67Pages.ParseCsv(string.Join(",", record.Unlocked.Concat(new[] { page })));
            _dirty = true;
            _host.Raise(new Feat67 { PlayerId = playerId, PlayerName = record.Name, Kind = FeatKind67.CodexPageUnlocked, Detail = page });
            _host.Log(record.Name + " (" + playerId.ToString(CultureInfo.InvariantCulture) + "): codex page " + page + " unlocked (" + why + ").");
            var online = OnlineOf(playerId);
            // An offline character gets the page without a message and sees it in the state sent
            // the next time the codex is opened.
            if (online != null)
            {
                _host.Message(online.Uid, VgLang.T("$vg_l67codex_new_page", Codex67Pages.Get(page).TitleToken));
                _host.Send(online.Uid, "VG_Codex67_State", StateText("update", record));
            }
            return true;
        }
        private Codex67Online OnlineOf(long playerId)
        {
            foreach (var o in _host.Online()) if (o != null && o.PlayerId == playerId) return o;
            return null;
        }
        private void Flush()
        {
            if (!_dirty) return;
            _dirty = false;
            _host.SaveStore(_store.ToText());
        }

        /// <summary>
        /// Builds three tab-separated fields: mode, unlocked list and read list, with the lists
        /// written by Codex67Pages.ToCsv. A null mode becomes "update", and a null record gives two
        /// empty list fields.
        /// </summary>
        public static string StateText(string mode, Codex67Record r)
        {
            return (mode ?? "update") + "\t" + (r == null ? "" : Codex67Pages.ToCsv(r.Unlocked)) + "\t" + (r == null ? "" : Codex67Pages.ToCsv(r.Read));
        }
        /// <summary>
        /// Reverses StateText. It accepts exactly three fields with the mode "open" or "update"; on
        /// failure it returns false with open false and empty lists.
        /// </summary>
        public static bool ParseState(string text, out bool open, out List<string> unlocked, out List<string> read)
        {
            open = false; unlocked = new List<string>(); read = new List<string>();
            var f = (text ?? "").Split('\t');
            if (f.Length != 3 || (f[0] != "open" && f[0] != "update")) return false;
            open = f[0] == "open"; unlocked = Codex67Pages.ParseCsv(f[1]); read = Codex67Pages.ParseCsv(f[2]); return true;
        }

        /// <summary>
        /// Finds the online entry by connection Uid. It returns null, after sending a refusal, when
        /// the codex is off or the sender has no ready, owned character.
        /// </summary>
        private Codex67Online Reader(long sender)
        {
            if (!_host.Enabled) { _host.Send(sender, "VG_Codex67_Result", "$vg_l67codex_refuse_off"); return null; }
            Codex67Online o = null;
            foreach (var x in _host.Online()) { if (x != null && x.Uid == sender && x.PlayerId != 0L) { o = x; break; } }
            if (o == null || !o.OwnsCharacter || !o.Ready || o.Pending) { _host.Send(sender, "VG_Codex67_Result", "$vg_l67codex_refuse_no_character"); return null; }
            return o;
        }

        public bool OnOpenBook(long sender)
        {
            var reader = Reader(sender);
            if (reader == null) return false;
            Open(reader, "book");
            return true;
        }

        public bool OnOpenLectern(long sender, LecternInfo67 lectern)
        {
            var reader = Reader(sender);
            if (reader == null) return false;
            if (lectern == null || !lectern.IsLectern) { _host.Send(sender, "VG_Codex67_Result", "$vg_l67codex_refuse_no_lectern"); return false; }
            var dx = reader.X - lectern.X; var dy = reader.Y - lectern.Y; var dz = reader.Z - lectern.Z;
            // The range is at least 0.5 m, and the distance is compared in 3D on squares. With
            // ReadRange 3, a reader 2, 1 and 2 m off on the three axes gives 4+1+4 = 9, which is
            // not above 9, so the reader may read.
            var r = Math.Max(0.5f, _host.ReadRange);
            if (dx * dx + dy * dy + dz * dz > r * r) { _host.Send(sender, "VG_Codex67_Result", "$vg_l67codex_refuse_far"); return false; }
            // A null detail, for a lectern neither at an altar nor in a listed town, still opens
            // the codex, only without a CodexOpened feat.
            Open(reader, LecternDetail(lectern));
            return true;
        }

        /// <summary>The feat detail for a lectern reading: altar, or the town's name; null when the
        /// lectern is neither at an altar nor in a known town.</summary>
        public static string LecternDetail(LecternInfo67 l)
        {
            if (l == null || !l.IsLectern) return null;
            if (l.Altar) return "lectern:altar";
            // An altar takes precedence over a town, and a town name must appear in
            // Spawn60Contract.Towns.
            if (string.IsNullOrEmpty(l.Town) || Array.IndexOf(Spawn60Contract.Towns, l.Town) < 0) return null;
            return "lectern:" + l.Town;
        }

        /// <summary>The named town a position stands in: centre within radius, nearest wins; on a tie
        /// the later name in town order wins.</summary>
        public static string TownAt(float x, float z, IHomeTownIndex60 towns, float radius = Codex67Server.TownRadius)
        {
            if (towns == null) return null;
            // Starting at the squared radius keeps out any town farther away than the radius. With
            // radius 150 the start is 22500, so a centre 100 m away (10000) can win.
            string best = null; float bestD = radius * radius;
            foreach (var name in Spawn60Contract.Towns)
            {
                if (!towns.TryGetSpawn(name, out float tx, out _, out float tz)) continue;
                var d = (tx - x) * (tx - x) + (tz - z) * (tz - z);
                // Using <= lets a later town at equal distance replace an earlier one.
                if (d <= bestD) { bestD = d; best = name; }
            }
            return best;
        }

        private void Open(Codex67Online o, string detail)
        {
            var record = _store.GetOrAdd(o.PlayerId, o.Name);
            // The Start and Vampire triggers run before the state is sent, so a first opening
            // already shows the starter pages even if Tick has not yet run for this character.
            Trigger(o.PlayerId, o.Name, CodexTrigger67.Start, o.IsVampire);
            if (o.IsVampire) Trigger(o.PlayerId, o.Name, CodexTrigger67.Vampire, true);
            if (detail != null) _host.Raise(new Feat67 { PlayerId = o.PlayerId, PlayerName = record.Name, Kind = FeatKind67.CodexOpened, Detail = detail });
            _host.Send(o.Uid, "VG_Codex67_State", StateText("open", record));
            Flush();
        }

        public bool OnPageRead(long sender, string page, double now)
        {
            var reader = Reader(sender);
            if (reader == null) return false;
            var record = _store.Get(reader.PlayerId);
            if (!Codex67Pages.IsPage(page) || record == null || !record.Has(page)) { _host.Send(sender, "VG_Codex67_Result", "$vg_l67codex_refuse_locked"); return false; }
            var key = reader.PlayerId.ToString(CultureInfo.InvariantCulture) + "|" + page;
            // A repeat inside the window is dropped without a refusal. With last at 10.0, a read
            // at 11.5 is dropped and one at 12.0 is accepted. A now earlier than last, as after a
            // clock reset, is always accepted.
            if (_lastRead.TryGetValue(key, out var last) && now - last < ReadRepeatSeconds && now >= last) return false;
            _lastRead[key] = now;
            // The read list grows only once per page, but the CodexPageRead feat below is raised
            // on every accepted read.
            if (!record.HasRead(page)) { record.Read = Codex67Pages.ParseCsv(string.Join(",", record.Read.Concat(new[] { page }))); _dirty = true; }
            _host.Raise(new Feat67 { PlayerId = reader.PlayerId, PlayerName = record.Name, Kind = FeatKind67.CodexPageRead, Detail = page });
            Flush();
            return true;
        }

        public enum Command67
        {
            Usage,
            List,
            Unlock,
            Lock,
            Book
        }

        /// <summary>Splits "/vg codex ACTION [target...] [page]" into parts; for unlock/lock the last
        /// token must be a page. Returns an error text for bad input, else null.</summary>
        public static string Split(string[] a, out Command67 action, out string[] targetArgs, out string page)
        {
            action = Command67.Usage; targetArgs = null; page = null;
            // The first token must be followed by at least an action and one target token.
            if (a == null || a.Length < 3) return "$vg_l67codex_cmd_usage";
            switch ((a[1] ?? "").ToLowerInvariant())
            {
                case "list": action = Command67.List; break;
                case "unlock": action = Command67.Unlock; break;
                case "lock": action = Command67.Lock; break;
                case "book": action = Command67.Book; break;
                default: return "$vg_l67codex_cmd_usage";
            }
            // For unlock and lock, the last token is the page and is left out of the targets. For
            // example, codex unlock x y p1 gives page p1 and targetArgs codex, x, y.
            var countEnd = a.Length;
            if (action == Command67.Unlock || action == Command67.Lock)
            {
                if (a.Length < 4) return "$vg_l67codex_cmd_usage";
                page = (a[a.Length - 1] ?? "").ToLowerInvariant();
                countEnd = a.Length - 1;
            }
            // The target array always starts with "codex", followed by the target tokens.
            var t = new List<string> { "codex" };
            for (var i = 2; i < countEnd; i++) t.Add(a[i]);
            targetArgs = t.ToArray();
            return null;
        }

        /// <summary>
        /// Carries out a split command for a resolved player and returns the text shown to the
        /// admin. Unlock and Lock report how many pages actually changed.
        /// </summary>
        public string Command(Command67 action, long playerId, string name, string page, bool isVampire, string admin)
        {
            switch (action)
            {
                case Command67.List:
                    var record = _store.Get(playerId);
                    if (record == null) return VgLang.T("$vg_l67codex_cmd_no_record", name);
                    var lines = new List<string> { VgLang.T("$vg_l67codex_cmd_list_head", name, record.Unlocked.Count, Codex67Pages.Defs.Length) };
                    foreach (var d in Codex67Pages.Defs)
                        lines.Add(VgLang.T("$vg_l67codex_cmd_list_line", d.Id,
                            !record.Has(d.Id) ? "$vg_l67codex_cmd_state_locked"
                            : record.HasRead(d.Id) ? "$vg_l67codex_cmd_state_read"
                            : "$vg_l67codex_cmd_state_open"));
                    return VgLang.Join("\n", lines.ToArray());
                case Command67.Book:
                    // Clearing BookGiven makes the next Tick give the book again, as long as books
                    // are given and the character is online and ready.
                    var b = _store.GetOrAdd(playerId, name); b.BookGiven = false; _dirty = true;
                    _host.Log("vg codex book " + name + " by " + admin + ".");
                    Flush();
                    return VgLang.T("$vg_l67codex_cmd_book", name);
                case Command67.Unlock:
                case Command67.Lock:
                    var pages = new List<string>();
                    // For "all", unlock takes only the pages the player may hold, so vampire-only
                    // pages go to vampires alone, while lock takes every page.
                    if (page == "all") pages.AddRange(Codex67Pages.Defs.Where(d => action == Command67.Lock || !d.VampireOnly || isVampire).Select(d => d.Id));
                    else
                    {
                        if (!Codex67Pages.IsPage(page)) return VgLang.T("$vg_l67codex_cmd_unknown_page", page ?? "", string.Join(", ", ZaltaVel.Logic.Feats67.CodexPages67.All));
                        if (action == Command67.Unlock && !Codex67Pages.MayHave(page, isVampire)) return VgLang.T("$vg_l67codex_cmd_vampire_only", name, page);
                        pages.Add(page);
                    }
                    var changed = 0;
                    // Unlock counts only pages that were new, and each of them raises its own feat
                    // and message.
                    if (action == Command67.Unlock) { foreach (var p in pages) if (Unlock(playerId, name, p, "vg codex unlock by " + admin)) changed++; }
                    else
                    {
                        var r = _store.Get(playerId);
                        if (r != null)
                        {
                            // Locking a page also removes it from the read list, so a later unlock
                            // shows it as unread.
                            foreach (var p in pages) if (r.Unlocked.Remove(p)) { r.Read.Remove(p); changed++; }
                            if (changed > 0) { _dirty = true; _host.Log(name + " (" + playerId.ToString(CultureInfo.InvariantCulture) + "): " + changed + " codex page(s) locked by vg codex lock (" + admin + ")."); }
                            var online = OnlineOf(playerId);
                            if (online != null && changed > 0) _host.Send(online.Uid, "VG_Codex67_State", StateText("update", r));
                        }
                    }
                    Flush();
                    // The page is passed as given, so "all" appears in the reply text.
                    return VgLang.T(action == Command67.Unlock ? "$vg_l67codex_cmd_unlocked" : "$vg_l67codex_cmd_locked", name, changed, page);
                default: return "$vg_l67codex_cmd_usage";
            }
        }
    }
}
