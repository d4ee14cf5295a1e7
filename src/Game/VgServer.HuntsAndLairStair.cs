/*
 * Handles hunter tools, Blood Hunt scoring, jar limits, and the Blood Moon lair doors and sinking
 * stair on the server. The garlic bomb, holy trap and sun lantern handlers check the sender and
 * send VG_Expose to vampires resolved from ZDO ids the client listed. A tracks query answers with
 * the recent vampire positions that TickTracks37 records each second. TickHunts73 polls
 * Vampirizm's rounds and essence counts every 3 s, and Tick45_5 drives the door global key, the
 * stair's ZDO steps and the rescue book. The Reset methods clear the per-session state these ticks
 * share, so they must run between worlds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Networking;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Hunts73;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Game.Hunts73;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>Other vampires online near 'at', from the ZDO ids the sender put in 'pkg'.</summary>
        private static IEnumerable<OnlinePlayer> VampiresIn37(ZPackage pkg, Vector3 at, float radius, int max = 32)
        {
            // The count comes from the client, so it is capped at max, and a negative count runs
            // no iterations. The method is an iterator, so nothing is read from pkg until the
            // caller enumerates the result.
            var n = Math.Min(pkg.ReadInt(), max);
            // Holds player ids already yielded, so a vampire listed twice by the client is exposed
            // only once.
            var taken = new HashSet<long>();
            for (var i = 0; i < n; i++)
            {
                var z = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                // A missing ZDO, or one with no player id, gives 0, which makes the online lookup
                // below be skipped.
                var pid = z?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
                var op = pid != 0L ? FindOnlineByPlayerId(pid) : null;
                // The Add runs last, so only an id that passed the online and vampire checks is
                // marked as taken.
                if (op == null || !VgState.IsVampire(z) || !taken.Add(pid)) continue;
                var dif = z.GetPosition() - at;
                // The full 3D offset goes to HunterTools37.InReach, which makes the range
                // decision.
                if (HunterTools37.InReach(dif.x, dif.y, dif.z, radius, 2f)) yield return op;
            }
        }

        private static void OnGarlicBomb37(long sender, ZPackage pkg)
        {
            // Ready resolves the sender's online player and record, and the ZDO is needed for the
            // position check.
            if (!Ready(sender, out var op, out var rec) || op.Zdo == null) return;
            // Only a mortal sender may use the bomb.
            if (!Mortal37(op, rec)) return;
            // The report is rate-limited per sender under the "garlic-bomb" key.
            if (!AllowReport(sender, "garlic-bomb")) return;
            // The bomb position comes before the ZDO id list in the package, so it must be read
            // first.
            var at = pkg.ReadVector3();
            // A bomb claimed farther than TorporAttackerMaxDistance from the sender is dropped
            // without any exposure.
            if (Vector3.Distance(at, op.Zdo.GetPosition()) > TorporAttackerMaxDistance) return;  // holder is near the figure
            // Each vampire in BombRadius gets a "garlic" exposure with BombStacks and 0 damage.
            foreach (var t in VampiresIn37(pkg, at, VgConfig37T.BombRadius.Value))
                VgNet.ToPeer(t.Uid, "VG_Expose", VgNet.Pkg("garlic", VgConfig37T.BombStacks.Value, 0f));
        }

        private static void OnHolyTrap37(long sender, ZPackage pkg)
        {
            // Unlike the bomb and the lantern, the trap has no mortal or rate-limit check, but it
            // is gated by its own cooldown below.
            if (!Ready(sender, out var op, out var rec) || op.Zdo == null) return;
            var trap = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
            // The trap must be the holy bell prefab and stand within 60 m of the sender.
            if (trap == null || trap.GetPrefab() != ("VG_HolyBellTrap".GetStableHashCode()) || Vector3.Distance(trap.GetPosition(), op.Zdo.GetPosition()) > 60f) return;
            var now = Time.realtimeSinceStartupAsDouble;
            // An unknown trap leaves readyAt at 0.
            TrapReady37.TryGetValue(trap.m_uid, out var readyAt);
            // ToList reads the id list once, so the count and the send loop use the same vampires.
            var tHere = VampiresIn37(pkg, trap.GetPosition(), VgConfig37T.TrapRadius.Value).ToList();
            // TrapRings decides from the clock, the ready time and the number of vampires; when it
            // refuses, no cooldown is started.
            if (!HunterTools37.TrapRings(now, readyAt, tHere.Count)) return;
            // The cooldown is stored per trap uid, so two bells run independent cooldowns.
            TrapReady37[trap.m_uid] = HunterTools37.TrapNextReady(now, VgConfig37T.TrapCooldown.Value);
            foreach (var t in tHere)
                VgNet.ToPeer(t.Uid, "VG_Expose", VgNet.Pkg("holy", S5.HolyExposureSeconds, VgConfig37T.TrapDamage.Value));
            Plugin.Log.LogInfo("Holy bell trap rang at " + trap.GetPosition() + " (" + tHere.Count + " vampire(s)).");
        }

        private static void OnSunLantern37(long sender, ZPackage pkg)
        {
            // The lantern is centred on the sender's own ZDO position, so the package holds only
            // the ZDO id list.
            if (!Ready(sender, out var op, out var rec) || op.Zdo == null) return;
            if (!Mortal37(op, rec)) return;
            if (!AllowReport(sender, "sun-lantern")) return;
            // Sun exposure carries 0 seconds and LanternDamage.
            foreach (var t in VampiresIn37(pkg, op.Zdo.GetPosition(), VgConfig37T.LanternRadius.Value))
                VgNet.ToPeer(t.Uid, "VG_Expose", VgNet.Pkg("sun", 0f, VgConfig37T.LanternDamage.Value));
        }

        private static void OnTracksAsk37(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var op, out var rec) || op.Zdo == null) return;
            // Tracks are served only to mortals, only at night, and within the per-sender "tracks"
            // rate limit.
            if (!Mortal37(op, rec)) return;                      // vampires do not hunt vampires
            if (!EnvMan.IsNight()) return;
            if (!AllowReport(sender, "tracks")) return;
            var at = op.Zdo.GetPosition();
            // TrackHours is converted to game seconds using the current day length, so the age cut
            // follows the world's day.
            var maxAge = HunterTools37.HoursToGameSeconds(VgConfig37T.TrackHours.Value, (float)DayLengthSec);
            // The query uses the sender's x/z position, the TrackRadius, GameNow and the age
            // limit, with PiecesPerTick56_2 passed as the last argument.
            var found = Tracks37.Near(at.x, at.z, VgConfig37T.TrackRadius.Value, GameNow, maxAge, PiecesPerTick56_2);
            // The reply holds the count followed by that many Vector3 positions, which the client
            // reads back in the same order.
            var sig = new ZPackage();
            sig.Write(found.Count);
            foreach (var t in found) sig.Write(new Vector3(t.X, t.Y, t.Z));
            VgNet.ToPeer(op.Uid, "VG_Tracks", sig);
        }

        // Notes where each vampire has just been.
        internal static void TickTracks37()
        {
            // Throttled to one pass per second of Time.time.
            if (Time.time < _nextTrack37) return;
            _nextTrack37 = Time.time + 1f;
            foreach (var v in _online)
            {
                // _register can be null, and then no tracks are noted.
                var r = _register?.Get(v.PlayerId);
                if (v.Zdo == null || r == null || !r.IsVampire) continue;
                var p = v.Zdo.GetPosition();
                // Only registered vampires with a ZDO are noted, stamped with GameNow.
                Tracks37.Note(v.PlayerId, p.x, p.y, p.z, GameNow, 5f);
            }
            // Pruning uses the same TrackHours age as OnTracksAsk37, so stored tracks and served
            // tracks agree.
            Tracks37.Prune(GameNow, HunterTools37.HoursToGameSeconds(VgConfig37T.TrackHours.Value, (float)DayLengthSec));
        }

        // The take-back signal the server sends to a client that drank over its jar limit.
        internal static void RegisterRpcs73Hunts(ZRoutedRpc rpc)
        {
            // Binds the VG_Hunts73_TakeBack name that CheckEssences73 sends to
            // Hunts73Client.OnTakeBack on the client.
            VgNet.Client(rpc, "VG_Hunts73_TakeBack", (Action<long, ZPackage>)Hunts73Client.OnTakeBack);
        }

        /// <summary>P-VAMP-73: forgets the session's watermarks.</summary>
        internal static void Reset73Hunts()
        {
            // After these clears, the next pass treats every round id and essence count as unseen.
            Hunts73Seen.Clear();
            Hunts73Rounds.Clear();
            Hunts73TakeBackLogged.Clear();
            // Setting 0 lets the next TickHunts73 run at once.
            _hunts73Next = 0d;
        }

        /// <summary>
        /// P-VAMP-73: the poll over Vampirizm's public server-side state, every 3 s:
        /// (1) Vampirizm's active hunt rounds (priority points only): a brand-new round id raises one
        ///     'hunt started' feat;
        /// (2) the drunk-essence counts on online vampires (jar limits only): anything above a
        ///     player's limit that appeared since the last pass is taken back.
        /// A failure disables the affected pass for the session with one logged warning.
        /// </summary>
        private static void TickHunts73()
        {
            var now = Time.realtimeSinceStartupAsDouble;
            // The whole poll waits while no register is loaded, and the 3 s clock does not advance
            // meanwhile.
            if (now < _hunts73Next || _register == null) return;
            _hunts73Next = now + 3d;
            // Refreshes _online, which HunterPlayerId73 and CheckEssences73 both read.
            _online = CollectOnline();
            // Each pass has its own off flag, so a failure in one leaves the other running.
            if (!_hunts73RoundsOff && Config73Hunts.PointsOn)
            {
                try { ScanRounds73(); }
                catch (Exception e) { _hunts73RoundsOff = true; Plugin.Log.LogWarning("Blood Hunts (P-VAMP-73): Vampirizm's hunt rounds could not be read by name (" + e.GetBaseException().Message + "); hunt starts open no codex page this session."); }
            }
            if (!_hunts73CountsOff && Config73Hunts.LimitOn)
            {
                try { CheckEssences73(); }
                catch (Exception e) { _hunts73CountsOff = true; Plugin.Log.LogWarning("Blood Hunts (P-VAMP-73): Vampirizm's essence counts could not be read by name (" + e.GetBaseException().Message + "); the server does not check the jar limit this session (the client still refuses the drink)."); }
            }
        }

        // The player id of a hunter: the online player found by player id or by peer uid,
        // otherwise the id itself when it is registered, otherwise 0.
        private static long HunterPlayerId73(long hunter, out OnlinePlayer online)
        {
            // Matching by player id is tried first, then by peer uid, so a caller may pass either
            // one.
            online = _online.FirstOrDefault(p => p.PlayerId == hunter) ?? _online.FirstOrDefault(p => p.Uid == hunter);
            if (online != null) return online.PlayerId;
            // An offline but registered id is still returned; this path leaves online null.
            return _register?.Get(hunter) != null ? hunter : 0L;
        }

        // One linear pass over the live round book for P-VAMP-73's starts.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ScanRounds73()
        {
            // The NoInlining attribute keeps this method out of line, so a failure to bind the
            // Vampirizm type surfaces at this call, inside TickHunts73's try.
            var book = Vampirizm.Hunts.BloodHuntServer.Rounds;
            if (book == null) return;
            // The pass iterates a copy, so changes to the live book during the pass do not break
            // the enumeration.
            foreach (var kv in book.ToList())
            {
                var round = kv.Value;
                var snap = round?.State;
                if (snap == null) continue;
                // A null round id is stored as "", so it compares equal to itself on the next
                // pass.
                var id = snap.Id ?? "";
                // One id is stored per hunter, and a feat is raised only when that id changes; for
                // example, stored "a" then seen "a" is skipped, and "b" raises a feat and replaces
                // it.
                if (Hunts73Rounds.TryGetValue(round.Hunter, out var seen) && seen == id) continue;
                Hunts73Rounds[round.Hunter] = id;                 // every round id is seen exactly once
                // The id is recorded before this check, so a round whose hunter cannot be resolved
                // is not retried on later passes.
                var pid = HunterPlayerId73(round.Hunter, out var online);
                if (pid != 0L)
                    RaiseFeat67(pid, ZaltaVel.Logic.Feats67.FeatKind67.BloodHuntStarted, 1, HuntKill73.StartDetail(snap.Type), 0L);
            }
        }

        /// <summary>
        /// P-VAMP-73: a Vampirizm hunt target has fallen to the named hunter: a season feat when the
        /// hunter is one of this server's players, online, alive and within the credit range of the kill.
        /// </summary>
        internal static void OnHuntKill73(long hunter, int type, Vector3 where)
        {
            // Runs only on the server with points enabled; a client call returns at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Config73Hunts.PointsOn) return;
            try
            {
                _online = CollectOnline();      // in case the session changed since the last tick
                var hid = HunterPlayerId73(hunter, out var online);
                // A player counts as alive only with a ZDO whose dead flag is false.
                var alive = online?.Zdo != null && !online.Zdo.GetBool(ZDOVars.s_dead, false);
                // NaN marks an unknown distance when the hunter has no ZDO, and the log then
                // prints "?".
                var hunterPos = online?.Zdo != null ? Vector3.Distance(online.Zdo.GetPosition(), where) : float.NaN;
                // Falls back to 60 m when the config entry is missing.
                var range = Config73Hunts.KillCreditRange?.Value ?? 60f;
                // HuntKill73.Credit makes the decision from registration, online, alive, distance
                // and range.
                var credit = HuntKill73.Credit(true, hid != 0L, online != null, alive, hunterPos, range);
                // The log is written whether or not a feat is given, showing the resolved id or,
                // failing that, the raw hunter value.
                Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "Blood Hunts: a hunt {0} target of hunter {1} fell {2} m from the hunter: {3}.", type, hid != 0L ? hid : hunter, float.IsNaN(hunterPos) ? "?" : hunterPos.ToString("0", CultureInfo.InvariantCulture), credit ? "a season feat" : "no feat (not the hunting vampire's kill)"));
                if (credit)
                    RaiseFeat67(hid, ZaltaVel.Logic.Feats67.FeatKind67.BloodHunt, 1, HuntKill73.KillDetail(type), 0L);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blood Hunts: the kill was not scored: " + e.Message); }
        }

        /// <summary>
        /// P-VAMP-73: every online vampire's drunk-essence counts against their limit; an over-limit
        /// count that appeared since the last pass is taken back, and each such count is logged once.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CheckEssences73()
        {
            // Reads the limit table once per pass and shares it across all players.
            var table = Config73Hunts.Table();
            var kinds = (BloodEssenceKind[])Enum.GetValues(typeof(BloodEssenceKind));
            foreach (var v in _online)
            {
                // Skips players with no ZDO or no player id, and mortals.
                if (v?.Zdo == null || v.PlayerId == 0L || !VgState.IsVampire(v.Zdo)) continue;
                var gen = VgState.Generation(v.Zdo);
                // A non-empty vg_seat string makes the player a seat holder, which LimitFor takes
                // into account with the generation.
                var seat = !string.IsNullOrEmpty(v.Zdo.GetString("vg_seat", ""));
                var limit = EssenceLimits73.LimitFor(gen, seat, table);
                // Each player gets 8 slots indexed by essence kind, with -1 meaning no reading
                // yet; the array lives until Reset73Hunts.
                if (!Hunts73Seen.TryGetValue(v.PlayerId, out var seen))
                {
                    Hunts73Seen[v.PlayerId] = seen = new int[8];             // the BloodEssenceKind count
                    for (var i = 0; i < seen.Length; i++) seen[i] = -1;      // nothing observed yet
                }
                foreach (var k in kinds)
                {
                    var i = (int)k;
                    // Guards against kinds whose value falls outside the 8 slots.
                    if (i < 0 || i >= seen.Length) continue;                 // a kind this pass allocated no slot for
                    var now = VampireNetwork.EssenceCount(v.Zdo, k);
                    // TakeBackTo returns a negative value to keep the current count, or else the
                    // count to take back to.
                    var keep = EssenceLimits73.TakeBackTo(seen[i], now, limit);
                    // The stored reading moves only on keep; after a take-back it stays put, so
                    // the take-back is sent again each pass until the count falls within the rule.
                    if (keep < 0) { seen[i] = now; continue; }                // still within the limit, or first reading
                    VgNet.ToPeer(v.Uid, "VG_Hunts73_TakeBack", VgNet.Pkg(i, keep, limit));
                    // The log key joins player, kind and count, so each distinct over-limit count
                    // is logged once per session, while the take-back itself is sent every pass.
                    if (Hunts73TakeBackLogged.Add(v.PlayerId.ToString(CultureInfo.InvariantCulture) + ":" + i + ":" + now))
                        Plugin.Log.LogInfo("Blood Hunts: " + v.Name + " (" + v.PlayerId + "), generation " + gen + (seat ? ", seat holder" : "") + ", has " + now + " " + k + " jar(s) drunk, limit " + limit + ": the new jar is taken back to " + keep + ".");
                }
            }
        }

        /// <summary>
        /// Rounds to a whole number with invariant digits; for example, 12.6 gives "13".
        /// </summary>
        private static string N_451(float f)
        {
            return f.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>The admin 'vg sky' family: 'list' prints the sky islands on their ring, 'tp N' sends the caller to island N (1-indexed) over VG_AdminTeleport.</summary>
        private static string Sky_451(OnlinePlayer self, string mode, string[] a)
        {
            // Any mode other than list or tp returns the usage key.
            if (mode != "list" && mode != "tp") return "$vg_cmd_p45_sky_usage";
            var built = ZaltaVel.Game.Lairs45.Part45_1.SkyIslands45.Built();
            // With nothing built, the reply tells apart three cases: no key with the module on, no
            // key with the module off, and a key present.
            if (built == null)
            {
                string key;
                if (!ZaltaVel.Game.Lairs45.Part45_1.SkyIslands45.HasKey(out key))
                    return ZaltaVel.Game.Lairs45.Part45_1.Module45_1.Enabled.Value ? "$vg_cmd_p45_sky_not_built" : "$vg_cmd_p45_sky_off";
                return "$vg_cmd_p45_sky_bad_key";
            }
            // Without a caller ZDO, distances are measured from the world origin.
            var here = self != null && self.Zdo != null ? self.Zdo.GetPosition() : Vector3.zero;
            if (mode == "list")
            {
                var lines = new List<string>();
                lines.Add(ZaltaVel.Logic.VgLang.T("$vg_cmd_p45_sky_head", built.Count, N_451(built.Radius), N_451(built.Height), N_451(SkyRing45.Spacing(built))));
                for (var i = 0; i < built.Count; i++)
                {
                    var c = ZaltaVel.Game.Lairs45.Part45_1.SkyIslands45.Centre(built, i);
                    // The island's Alive values are summed into one count.
                    var alive = 0; foreach (var n in ZaltaVel.Game.Lairs45.Part45_1.SkyIslands45.Alive(built, i)) alive += n;
                    // The distance is horizontal only; for example, a centre at x=30, z=40 seen
                    // from the origin gives 50.
                    var dist = Mathf.Sqrt((c.x - here.x) * (c.x - here.x) + (c.z - here.z) * (c.z - here.z));
                    lines.Add(ZaltaVel.Logic.VgLang.T("$vg_cmd_p45_sky_line", i + 1, N_451(c.x), N_451(c.z), N_451(dist), alive, ZaltaVel.Game.Lairs45.Part45_1.SkyIslands45.MissingCount(built, i)));
                }
                return ZaltaVel.Logic.LangParts.Concat(lines.ToArray());
            }
            int one;
            // a[2] is the island number after "sky tp", which must be a whole number from 1 to
            // Count; a missing caller also gets the usage key.
            if (a.Length < 3 || !int.TryParse(a[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out one) || one < 1 || one > built.Count || self == null)
                return "$vg_cmd_p45_sky_usage";
            var dest = ZaltaVel.Game.Lairs45.Part45_1.SkyIslands45.Centre(built, one - 1);
            // The server only sends the destination, and the caller's client performs the move.
            VgNet.ToPeer(self.Uid, "VG_AdminTeleport", VgNet.Pkg(dest));
            // This log uses the current culture for the coordinates, unlike N_451.
            Plugin.Log.LogInfo("Admin vg sky tp: " + self.Name + " to island " + one + " at (" + dest.x.ToString("0") + "," + dest.y.ToString("0") + "," + dest.z.ToString("0") + ").");
            return ZaltaVel.Logic.VgLang.T("$vg_cmd_p45_sky_tp", one, N_451(dest.x), N_451(dest.z));
        }

        // Now on the loop's own monotonic clock.
        private static double Now455 { get { return Time.realtimeSinceStartupAsDouble; } }

        /// <summary>Drops the overnight door holds between worlds.</summary>
        internal static void Reset45_5()
        {
            // Restores every door and stair setting to its start-of-world value.
            _doorOverride45 = DoorOverride45.None;
            _wasNight455 = false;
            _nightSeen455 = false;
            Stair455.Phase = StairPhase45.Down;
            Stair455.Since = 0d;
            Stair455.From = 0;
            _stairOverride45 = StairOverride45.None;
            StairSteps455.Clear();
            // -1 matches no plan count, so the first stair tick records the count without
            // clearing.
            _stairN455 = -1;
            _frameKnown455 = false;
            // -1000 puts the last lookup far in the past, so EnochFrame_455 looks immediately.
            _frameLookAt455 = -1000d;
            Lowered455.Clear();
            _lastTotemFreed45 = 0;
            // A fresh book with no world tied to it; EnsureRescues_455 fills it on the next tick.
            _rescues455 = new Buyback45.RescueBook();
            _rescuesWorld455 = null;
            _rescuesDirty455 = false;
            _pruneAt455 = 0d;
        }

        /// <summary>One tick: re-open the doors when the dawn comes, and drive the sinking stair.</summary>
        internal static void Tick45_5()
        {
            var zone = ZoneSystem.instance;
            if (zone == null || EnvMan.instance == null) return;
            var night = EnvMan.IsNight();
            // Dawn is a tick at day after a tick at night, and it lets Door45.AtDawn drop the
            // overnight door hold.
            if (_nightSeen455 && _wasNight455 && !night) _doorOverride45 = Door45.AtDawn(_doorOverride45);
            // The stair call ends with the dawn too.
            if (_nightSeen455 && _wasNight455 && !night && _stairOverride45 != StairOverride45.None) _stairOverride45 = StairOverride45.None;
            _wasNight455 = night;
            _nightSeen455 = true;
            var moon = BloodMoonActive37;
            // The global key is changed only when it differs from the wanted state, so each open
            // or shut is logged once.
            var want = Door45.ShouldBeOpen(moon, _doorOverride45);
            var open = zone.GetGlobalKey("vg_l45_doors_open");
            if (want && !open) { zone.SetGlobalKey("vg_l45_doors_open"); Plugin.Log.LogInfo("P-VAMP-45: the sealed lair doors open" + (moon ? " (Blood Moon)." : " (admin).")); }
            else if (!want && open) { zone.RemoveGlobalKey("vg_l45_doors_open"); Plugin.Log.LogInfo("P-VAMP-45: the sealed lair doors shut."); }
            // Stair errors are caught here, so the rescue upkeep below still runs.
            try { StairTick_455(moon); } catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-45 blood stair: " + e.Message); }
            // The rescue book is pruned every 30 s to the betrayals still on record, and saved when it changed.
            if (_register != null && ZaltaVel.Settlements.SettlementsModule43.Active)
            {
                EnsureRescues_455();
                var t = Now455;
                if (t >= _pruneAt455)
                {
                    _pruneAt455 = t + 30d;
                    EnsureStore4();
                    // Keeps only rescues whose betrayal is still recorded in _store4; any removal
                    // marks the book for saving.
                    if (_rescues455.Prune((p, c) => _store4.Betrayals.Has(p, c)) > 0) _rescuesDirty455 = true;
                }
                if (_rescuesDirty455) SaveRescues_455();
            }
        }

        /// <summary>
        /// Where Enoch's lair stands and which way it faces (deg): read from the lair's proxy ZDO,
        /// looked up at most every 10 s and cached once found.
        /// </summary>
        private static bool EnochFrame_455(out Vector3 origin, out float yaw)
        {
            // The outputs always get the cached values, even when the method returns false.
            origin = _frameOrigin455; yaw = _frameYaw455;
            if (_frameKnown455) return true;
            // After a failed lookup, the next one waits 10 s; once found, the frame is cached
            // until Reset45_5.
            var now = Now455; if (now - _frameLookAt455 < 10d) return false;
            _frameLookAt455 = now;
            var zone = ZoneSystem.instance;
            if (zone == null || zone.m_locationInstances == null || ZDOMan.instance == null) return false;
            foreach (var kv in zone.m_locationInstances.Values)
            {
                // A broken location entry yields a null name and is skipped.
                string name = null; try { name = kv.m_location?.m_prefab.name; } catch { }
                if (name != "VG_Lair_Enoch" || !kv.m_placed) continue;
                var found = new List<ZDO>();
                var set = new HashSet<ZoneSystem.SectorIndex>();
                // Searches only the zone that holds the placed location.
                ZDOMan.instance.FindObjects(ZoneSystem.GetZone(kv.m_position), found, set);
                foreach (var z in found)
                {
                    // The lair is matched by a proxy prefab whose s_location value equals
                    // EnochHash455.
                    if (z == null || z.GetPrefab() != ProxyHash455 || z.GetInt(ZDOVars.s_location, 0) != EnochHash455) continue;
                    _frameOrigin455 = z.GetPosition();
                    // Only the Y euler angle is kept as yaw in degrees.
                    _frameYaw455 = z.GetRotation().eulerAngles.y; _frameKnown455 = true;
                    origin = _frameOrigin455; yaw = _frameYaw455;
                    Plugin.Log.LogInfo("P-VAMP-45: Enoch's lair stands at " + "(" + origin.x.ToString("0") + "," + origin.y.ToString("0") + "," + origin.z.ToString("0") + "), turned " + yaw.ToString("0") + " degrees: the blood stair can rise there.");
                    return true;
                }
            }
            return false;
        }

        // The stair: the parametric spiral from the module's own config, rebuilt whenever its
        // inputs change between ticks.
        private static StairPlan48 StairPlan_455()
        {
            // Each missing config entry falls back to its default.
            var rise = ZaltaVel.Game.Lairs45.Part45_5.Module45_5.StairStepRise?.Value ?? 1f;
            var run = ZaltaVel.Game.Lairs45.Part45_5.Module45_5.StairStepRun?.Value ?? 2f;
            var n = ZaltaVel.Game.Lairs45.Part45_5.Module45_5.StairMaxSteps?.Value ?? 600;
            // The "R" format gives every input a round-trip string, so any change to a coordinate,
            // rise, run or step count gives a new key.
            var key = string.Join("|", new[] { ZaltaVel.Logic.Lairs45.Lairs45.EnochStairBaseX, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairBaseY, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairBaseZ, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopX, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopY, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopZ, rise, run, n }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            // The plan is rebuilt and logged only when the key changes, so a steady config costs
            // one string build per tick.
            if (_plan48 == null || key != _planKey48)
            {
                _plan48 = SpiralStair48.Plan(ZaltaVel.Logic.Lairs45.Lairs45.EnochStairBaseX, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairBaseY, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairBaseZ, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopX, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopY, ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopZ, rise, run, n);
                _planKey48 = key;
                Plugin.Log.LogInfo("P-VAMP-48: Enoch's blood stair: " + _plan48.Steps + " steps of " + _plan48.Rise.ToString("0.00") + " m, " + _plan48.Landings + " landings, " + _plan48.Turns.ToString("0.00") + " turns from " + _plan48.FootRadius.ToString("0.0") + " m to " + _plan48.TopRadius.ToString("0.0") + " m from the lair's centre.");
            }
            return _plan48;
        }

        private static void StairTick_455(bool moon)
        {
            // The stair is wanted only during a Blood Moon and when enabled (on by default),
            // unless the admin override says otherwise through WantUp.
            var enabled = moon && (ZaltaVel.Game.Lairs45.Part45_5.Module45_5.StairEnabled?.Value ?? true);
            var want = Stair45.WantUp(enabled, _stairOverride45);
            // The common quiet case: down, not wanted and no steps, so nothing needs the frame or
            // the plan.
            if (!want && Stair455.Phase == StairPhase45.Down && StairSteps455.Count == 0) return;
            Vector3 origin; float yaw;
            // Without the lair frame there is nowhere to place steps, so any existing ones are
            // removed and the stair is reset to Down.
            if (!EnochFrame_455(out origin, out yaw))
            {
                if (StairSteps455.Count > 0) ClearSteps_455();
                Stair455.Phase = StairPhase45.Down;
                return;
            }
            var plan = StairPlan_455();
            var total = plan.Count;
            // A new piece count means existing steps carry indices from the old plan, so they are
            // cleared and rebuilt from scratch.
            if (total != _stairN455 && StairSteps455.Count > 0) ClearSteps_455();
            _stairN455 = total;
            var riseSec = ZaltaVel.Game.Lairs45.Part45_5.Module45_5.StairRiseSeconds?.Value ?? 30f;
            var fallSec = ZaltaVel.Game.Lairs45.Part45_5.Module45_5.StairFallSeconds?.Value ?? 30f;
            var now = Now455;
            var ph0 = Stair455.Phase;
            // Stair45.Step advances the phase state machine from the clock, the wish and the rise
            // and fall times.
            Stair45.Step(Stair455, now, want, total, riseSec, fallSec);
            if (ph0 != Stair455.Phase) Plugin.Log.LogInfo("P-VAMP-45: Enoch's blood stair " + ph0 + " -> " + Stair455.Phase + " (" + total + " pieces).");
            // Players are lowered before steps are removed, using the same plan and frame.
            LowerPlayers_455(plan, origin, yaw, now);
            var appear = Stair45.Visible(Stair455, now, total, riseSec, fallSec);
            var yawOff = ZaltaVel.Game.Lairs45.Part45_5.Module45_5.StairYawOffset?.Value ?? 0f;
            // Steps whose ZDOs became invalid are dropped, so the list count matches the live
            // steps and the refill below recreates them.
            StairSteps455.RemoveAll(z => z == null || !z.IsValid());
            // Steps are created by index in plan order until the visible count is reached.
            while (StairSteps455.Count < appear)
            {
                var i = StairSteps455.Count;
                var pc = plan.Pieces[i];
                float wx, wy, wz;
                Stair45.ToWorld(pc.X, pc.Y, pc.Z, origin.x, origin.y, origin.z, yaw, out wx, out wy, out wz);
                var z = CreateStep_455(new Vector3(wx, wy, wz), Quaternion.Euler(0f, pc.Yaw + yaw + yawOff, 0f), i, pc.Landing);
                // A failed create stops the fill for this tick, and the next tick tries again.
                if (z == null) break;
                StairSteps455.Add(z);
            }
            // Removal takes from the end, so the highest-index step goes first.
            while (StairSteps455.Count > appear)
            {
                var z = StairSteps455[StairSteps455.Count - 1]; StairSteps455.RemoveAt(StairSteps455.Count - 1);
                DestroyStep_455(z);
            }
        }

        // Each online player still on the stair while it sinks, or just after it went down, is set
        // down at its foot, at most once every 3 s.
        private static void LowerPlayers_455(StairPlan48 plan, Vector3 o, float yaw, double now)
        {
            var width = ZaltaVel.Game.Lairs45.Part45_5.Module45_5.StairWidth?.Value ?? 4f;
            var since = now - Stair455.Since;
            // Lowering applies only while the stair sinks or within 5 s after it reached Down.
            if (Stair455.Phase != StairPhase45.Sinking && !(Stair455.Phase == StairPhase45.Down && since < 5d)) return;
            float tl, ty, tn;
            // The landing point comes from the plan in local stair space and is turned into world
            // space with the lair frame.
            SpiralStair48.LowerTarget(plan, out tl, out ty, out tn);
            float hx, hy, hz;
            Stair45.ToWorld(tl, ty, tn, o.x, o.y, o.z, yaw, out hx, out hy, out hz);
            foreach (var op in _online)
            {
                if (op.Zdo == null) continue;
                var pos = op.Zdo.GetPosition();
                float rl, ry, rz;
                SpiralStair48.ToLocal(pos.x, pos.y, pos.z, o.x, o.y, o.z, yaw, out rl, out ry, out rz);
                // Each player's position is brought into stair space, and OnStair tests it against
                // the plan using StairWidth.
                var on = SpiralStair48.OnStair(plan, rl, ry, rz, width);
                // MustLower makes the final decision from the phase, the time since the change and
                // the on-stair result.
                if (!Stair45.MustLower(Stair455.Phase, since, on)) continue;
                double last;
                // Lowered455 holds the last send time per player, enforcing the 3 s gap.
                if (Lowered455.TryGetValue(op.PlayerId, out last) && now - last < 3d) continue;
                Lowered455[op.PlayerId] = now;
                VgNet.ToPeer(op.Uid, "VG_L45_StairLower", VgNet.Pkg(new Vector3(hx, hy, hz)));
                Plugin.Log.LogInfo("P-VAMP-45: " + op.Name + " is set down at the foot of the sinking blood stair.");
            }
        }

        private static ZDO CreateStep_455(Vector3 pos, Quaternion rot, int index, bool landing)
        {
            // Landings use their own prefab, and other steps use the stair prefab.
            var h = landing ? LandingHash48 : StairHash455;
            // Returns null when the prefab is not registered in ZNetScene, which makes
            // StairTick_455 stop its fill for the tick.
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(h) == null) return null;
            var z = ZDOMan.instance.CreateNewZDO(pos, h);
            // The step is not persistent, so it is not saved with the world.
            z.Persistent = false;
            z.Type = ZDO.ObjectType.Default;
            z.SetPrefab(h);
            z.SetRotation(rot);
            // StepKey455 stores the step's plan index on its ZDO.
            z.Set(StepKey455, index, false);
            return z;
        }

        private static void DestroyStep_455(ZDO z)
        {
            if (z == null || ZDOMan.instance == null || !z.IsValid()) return;
            // Ownership is taken with this session's id before the destroy call, and a failure is
            // logged while the loop goes on.
            try { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-45: a stair step was not removed: " + e.Message); }
        }

        private static void ClearSteps_455()
        {
            // Every tracked step is destroyed, and then the list is emptied.
            foreach (var z in StairSteps455) DestroyStep_455(z);
            StairSteps455.Clear();
        }
    }
}
