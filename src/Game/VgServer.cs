/*
 * Runs the server side of the admin `vg` subcommands. It registers the admin RPCs, writes each
 * command (refused ones too) to the audit log, and dispatches each subcommand to a handler. Most
 * handlers resolve a target player through Target, change the shared GenerationRegister, then call
 * Save, push the change to affected online clients and write a tab-separated log line. The boss
 * and tp commands do not act on the server: they send an RPC to the admin's own client, which does
 * the work. Every handler returns a reply string, usually a language key or a LangParts
 * concatenation of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Admin78;
using ZaltaVel.Game.Admin26;
using ZaltaVel.Game.Villages;
using ZaltaVel.Game.Raids;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Static state shared across the partial class, grouped by a common numeric suffix per
        /// feature. Of these fields, only _register is read by the admin handlers below.
        /// </summary>
        private const double BloodPendingSeconds26 = 30d;
        private static ZaltaVel.Logic.BloodMoon37.Override _moonOverride37;
        private static bool _wasNight37;
        private static ZaltaVel.Logic.Codex67.Codex67Server _codex67;
        private static string _codex67World;
        private static bool _codex67Listening;
        private static double _codex67NextTick;
        private static double _codex67NextAltars;
        private static List<ZDO> _codex67Totems;
        private static float _nextTrack37;
        private static double _hunts73Next;
        private static bool _hunts73RoundsOff;
        private static bool _hunts73CountsOff;
        private static ZaltaVel.Logic.Lairs45.DoorOverride45 _doorOverride45;
        private static bool _wasNight455;
        private static bool _nightSeen455;
        private static ZaltaVel.Logic.Lairs45.StairOverride45 _stairOverride45;
        private static bool _frameKnown455;
        private static Vector3 _frameOrigin455;
        private static float _frameYaw455;
        internal static int _lastTotemFreed45;
        private static string _rescuesWorld455;
        private static bool _rescuesDirty455;
        private static double _pruneAt455;
        private static ZaltaVel.Logic.Lairs45.StairPlan48 _plan48;
        private static string _planKey48;
        private static double _lore68Next;
        private static float _city100Next;
        private static int _city100Standing;
        private static double _forge100Pass;
        private static double _forge100Saved;
        private static ZaltaVel.Logic.Nidavellir100.ForgeState100 _forge100State;
        private const float Forge100PaceBase = 60f;
        private static float _lake100BoatMissing;
        private static int _lake100FishNext;
        private static bool _lake100Logged;
        private static double _people100Next;
        private static ZDO _people100Heart;
        private static int _people100Watchmen;
        private static List<Vector3> _people100Garlic;
        private static bool _people100Waiting;
        private static ZaltaVel.Logic.Quests67.Quests67Server _quests67;
        private static string _quests67World;
        private static double _quests67ScanAt;
        private static HashSet<int> _bedHashes67;
        internal const string HunterStakerName = "a hunter";
        private static bool _installed67Ranks;
        private static ZaltaVel.Logic.Seasons67.Season67Server _season67;
        private static string _season67World;
        private static List<ZDO> _hearts43;
        private static string _store4World;
        private static bool _store4Dirty;
        private const string SagaKey4 = "vs_saga";
        private const int SagaMax4 = 12;
        private const float SiteRadius4 = 150f;
        private static ZDOMan _hookedMan4;
        private static int _scanIdx4;
        private static int _scanStage4;
        private static double _scanAgainAt4;
        private static List<Vector3> _camps4;
        private static double _slowAt4;
        private static string _betrayalsSent4;
        private static double _betrayalsAt4;
        private static List<ZaltaVel.Logic.Settlements43.PlaceRef43> _places_b5;
        private static double _nextRepop_b5;
        private static double _nextGuards_b5;
        private static bool _newcomerLogged_b5;
        private static string _storeWorld_c1;
        private static bool _storeDirty_c1;
        private static ZDOMan _hookedMan_c1;
        private static double _pollAt_c1;
        private const double AimSeconds_c1 = 30d;
        private static double _sweepAt43c2;
        private const int MaxPending43c2 = 64;
        private static bool _refugeesScanned53_4;
        private static double _nextRefugeeTick53_4;
        private static int[] _peopleHashes72;
        private static float _nextSire37;
        private static ZaltaVel.Logic.Spawn60.Spawn60Server _spawn60;
        private static string _spawn60World;
        private static bool _templeKnown;
        private static float _templeX;
        private static float _templeZ;
        private static float _nextSpawnerTick;
        private static ZaltaVel.Logic.Unlocks61.Unlocks61Server _unlocks61;
        private static bool _placesUnlocks61;
        private const float TickInterval = 1f;
        private const float BiteSireMaxDistance = 15f;
        private const float TorporAttackerMaxDistance = 80f;
        /// <summary>
        /// The player and seat register that every handler below queries and changes.
        /// OldSeatFindsPlayer26 checks it for null; the other handlers use it directly.
        /// </summary>
        private static GenerationRegister _register;
        private static string _path;
        private static string _logPath;
        private static string _world;
        private static float _tickTimer;
        private static bool _disabledForWorld;
        internal const string NameUsage = "$vg_cmd_server_name_usage";
        private static int _spoofDropped;
        private static bool _guardInstalled;
        internal const string NotAdminText = "$vg_cmd_server_not_admin";
        private static bool _lairCheckPending;
        private static float _nextBondPos;
        private const float BossReportMaxDistance = 250f;
        private static bool _retiredKeysCleaned;
        private static double _next51R;
        private static int[] _settlerHashes51R;
        private static bool _loggedFallback51R;
        private static int[] _settlerHashes52_2;
        private static double _next53_2;
        private static long _seenIds53_2;
        private static bool _historyHooked53_5;
        private static bool _loggedGroundMissing98;
        private static double _next54_1;
        private static bool _hooked54_1;
        private static int[] _settlerHashes54_1;
        private static double _nextCaravanTick54_2;
        private static double _next54_3;
        private static double _nextScan54_3;
        private static int[] _settlerHashes54_3;
        private static int[] _deckHashes54_3;
        private static double _nextTick54_4;
        internal const float RescanSeconds54_5 = 60f;
        private const double ScanBudgetMs54_5 = 1d;
        private static int _scanIndex54_5;
        private static bool _scanning54_5;
        private static double _nextScan54_5;
        internal static double LastChainTickMs54_5;
        private static int _holderHash55_1;
        internal static double LastDecideMs55_1;
        private static double _nextWorkTick55_3;
        internal static double LastWorkTickMs55_3;
        internal const int PiecesPerTick56_2 = 200;
        private static double _next56_2;
        internal static double LastPenMs56_2;
        private static ZDOMan _hookedMan57;
        private static double _nextStalls99;
        private static bool _worldCheckBusy44;
        private const double MapFrameBudgetMs44 = 8d;

        /// <summary>
        /// The four VgNet.Client RPCs route to AdminClient26 handlers, so the server sends them and
        /// the admin's client runs them. VG_AdminBloodResult is registered with VgNet.Server and
        /// carries the blood-set outcome back to OnBloodResult26.
        /// </summary>
        internal static void RegisterRpcs26S5(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_AdminBossSpawn", AdminClient26.OnBossSpawn);
            VgNet.Client(rpc, "VG_AdminTeleport", AdminClient26.OnTeleport);
            VgNet.Client(rpc, "VG_AdminGiveItems", AdminClient26.OnGiveItems);
            VgNet.Client(rpc, "VG_AdminBloodSet", AdminClient26.OnBloodSet);
            VgNet.Server(rpc, "VG_AdminBloodResult", OnBloodResult26);
        }

        /// <summary>
        /// Drops every pending blood-set request so none outlives a reset.
        /// </summary>
        internal static void Reset26S5()
        {
            PendingBlood26ByTarget.Clear();
        }

        // Records a `vg ...` admin command in the log, refused ones included.
        private static void Audit26(long sender, OnlinePlayer o, string line, bool allowed)
        {
            // The whole body is guarded, so a failure to audit is only logged and never stops the
            // command itself.
            try
            {
                // A caller may pass no online player; the sender is then looked up, and a lookup
                // that throws counts as not found.
                if (o == null) try { o = FindOnlineBySender(sender); } catch { o = null; }
                // With no online player the name falls back to the peer id, e.g. "peer 12345",
                // formatted with the invariant culture.
                string who = o?.Name ?? "peer " + sender.ToString(CultureInfo.InvariantCulture);
                // A refused line is rewritten with two flags: whether the sender is a real admin,
                // and whether that admin is testing as a player. The second flag is only checked
                // when the first is true.
                if (!allowed) line = Logic.Admin78.AdminView78.AuditLine(line, IsRealAdminSender(sender), IsRealAdminSender(sender) && TestingAsPlayer78(sender));
                // An unknown sender is logged with player id 0.
                string entry = AdminTools26.AuditLine(DateTime.UtcNow, who, o != null ? o.PlayerId : 0L, line, allowed);
                WriteLog(entry);
                // Tabs are kept in the log file entry but turned into spaces for the console log.
                if (allowed) Plugin.Log.LogInfo("Admin command: " + entry.Replace('\t', ' '));
                else Plugin.Log.LogWarning("Admin command refused (not an admin): " + entry.Replace('\t', ' '));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Admin audit line not written: " + e.Message); }
        }

        // Dispatches the admin subcommands handled here. Null: not one of ours.
        private static string RunCommand26S5(OnlinePlayer self, PlayerRecord me, string sub, string[] a)
        {
            // Returns the reply text, or null when the subcommand is not one this switch handles,
            // so the caller can try other handlers.
            switch (sub)
            {
                case "help": return AdminTools26.HelpText();

                case "gen": return Gen26(a);

                case "seat":
                {
                    // ClassifySeat gets two tests: whether a word names a seat, and whether the
                    // arguments fit the old seat form. Anything but Give or Take returns null and
                    // leaves the command to another handler.
                    switch (AdminTools26.ClassifySeat(a,
                        (string w) => _register.FindSeat(w) != null,
                        OldSeatFindsPlayer26))
                    {
                        case SeatForm.Give: return SeatGive26(a);
                        case SeatForm.Take: return SeatTake26(a);
                        default: return null;
                    }
                }

                case "cure":
                {
                    // CutTrailing strips a trailing "now" only when the words before it name a
                    // known player. When it returns false, `cure` is not handled here.
                    string[] w = a;
                    if (!AdminTools26.CutTrailing(ref w, "now",
                        (string n) => { IReadOnlyList<PlayerRecord> _; return _register.FindByNameOrPrefix(n, out _) != null; }))
                        return null;
                    return CureNow26(w);
                }

                case "boss": return Boss26(self, a);

                case "tp": return Tp26(self, a);

                case "raid": return Raid26(self, me, a);

                case "reveal": return Reveal26(self, a);

                case "unreveal": return Unreveal26(a);

                case "cd": return Cd26(me, a);

                // `blood` and `bloodmoon` are separate commands with separate handlers.
                case "blood": return Blood26(self, a);
                case "bloodmoon": return BloodMoon37Command(a);

                case "testkit": return Testkit26(self, a);
            }
            return null;
        }

        // The old seat command's rule: the arguments parse as a seat command and name a known player.
        private static bool OldSeatFindsPlayer26(string[] a)
        {
            // The register is copied to a local so the null check and the lambda both use the same
            // instance.
            GenerationRegister reg = _register;
            string target; string[] _;
            // False when there is no register or the arguments do not parse as the seat command.
            if (reg == null || CommandNames.Parse(a, CommandNames.Seat,
                    (string w) => reg.FindSeat(w) != null, out target, out _) != NameParseResult.Ok)
                return false;
            IReadOnlyList<PlayerRecord> players;
            // True only when a player matches the parsed name, by full name or by prefix; the list
            // of matches is discarded.
            return reg.FindByNameOrPrefix(target, out players) != null;
        }

        // The path poll after a seat or generation change, guarded and failure-proof.
        private static string PathAfter26(PlayerRecord r)
        {
            // Step returns true when the player's path changed, and only then is the register
            // saved. An exception is logged and not rethrown, so the reply is still built.
            try { if (Game.ClanPaths.PathsServer24.Step(r)) Save(); }
            catch (Exception e) { Plugin.Log.LogWarning("Path poll after an admin command failed: " + e.Message); }

            // The path part is built from the record as it stands, even after a failed step.
            return AdminTools26.PathPart(r.DemigodPath, Game.ClanPaths.PathsServer24.PercentOf(r));
        }

        private static string Gen26(string[] a)
        {
            string usage = VgLang.T("$vg_cmd_s5_gen_usage", NameUsage);
            PlayerRecord target; string[] rest;
            // Target returns a refusal text or null; on null, target is the player named and rest
            // holds the words after the name.
            string refusal = Target(a, AdminTools26.Gen, usage, out target, out rest);
            if (refusal != null) return refusal;

            int genInt;
            // The generation is parsed with the invariant culture; any non-integer word returns
            // the usage text.
            if (!int.TryParse(rest[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out genInt)) return usage;
            // The check considers the requested generation, whether the target is a vampire and
            // whether the target holds a seat.
            GenCheck check = AdminTools26.CheckGen(genInt, target.IsVampire, target.SeatId != null);
            if (check != GenCheck.Ok) return AdminTools26.GenRefusal(check, target.Name, genInt, target.SeatId);

            // The old generation is kept only for the log line, e.g. "generation 8 -> 6".
            int before = target.Generation;
            SetGenerationResult r = _register.SetGeneration(target.PlayerId, genInt);
            if (r != SetGenerationResult.Ok) return VgLang.T("$vg_cmd_server_refused", r);
            // The change is saved before the target's client is updated.
            Save(); PushById(target.PlayerId);

            Plugin.Log.LogInfo(string.Format("Admin vg gen: {0} generation {1} -> {2}.", target.Name, before, genInt));
            // The reply names the new generation and the bloodline, then adds the path state.
            return LangParts.Concat(VgLang.T("$vg_cmd_s5_gen_done", target.Name, genInt, VampireClans24.Show(target.Bloodline)), PathAfter26(target));
        }

        private static string SeatGive26(string[] a)
        {
            string usage = VgLang.T("$vg_cmd_s5_seat_usage", NameUsage);
            PlayerRecord target; string[] rest;
            // ShiftSeatForm reshapes the arguments before Target parses them as a seat-give
            // command.
            string refusal = Target(AdminTools26.ShiftSeatForm(a), AdminTools26.SeatGive, usage, out target, out rest);
            if (refusal != null) return refusal;

            string seatName = rest[0];
            // Vacancy is read before GiveSeat changes the seat; an unknown seat name counts as not
            // vacant.
            bool wasVacant = _register.FindSeat(seatName)?.Vacant ?? false;
            long displacedId;
            // displacedId stays 0 when no player was moved off the seat.
            GiveSeatResult r = _register.GiveSeat(target.PlayerId, seatName, out displacedId);
            if (r == GiveSeatResult.NotVampire) return VgLang.T("$vg_cmd_p27_seat_not_vampire", target.Name);
            if (r == GiveSeatResult.WrongClan)
                return VgLang.T("$vg_cmd_server_seat_wrong_clan",
                                        target.Name, VampireClans24.Show(target.Bloodline), seatName,
                                        VampireClans24.Show(GenerationRegister.SeatClan(_register.FindSeat(seatName))));
            if (r != GiveSeatResult.Ok)
                return VgLang.T("$vg_cmd_server_refused", r);

            Save(); PushById(target.PlayerId);
            // Both the new holder and any displaced player get their updated records, then every
            // client gets the seat list.
            if (displacedId != 0L) { PushById(displacedId); }
            BroadcastSeats(true);
            PlayerRecord displaced = displacedId != 0L ? _register.Get(displacedId) : null;
            // A displaced player also gets a path poll, since their seat changed too.
            if (displaced != null) PathAfter26(displaced);
            // The displaced field names the player as name(id) when there is one; otherwise it is
            // "vacant" if the seat was empty and "elder" if an elder held it.
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tadmin_seat_give\t{1}({2})\tseat={3}\tdisplaced={4}", DateTime.UtcNow,
                target.Name, target.PlayerId, seatName,
                displaced != null ? (displaced.Name + "(" + displaced.PlayerId + ")")
                                  : (wasVacant ? "vacant" : "elder")));
            // The reply mirrors the log: displaced player, vacant seat or displaced elder, then
            // the target's path part.
            return LangParts.Concat(
                VgLang.T("$vg_cmd_server_seat_done", target.Name, target.SeatId, target.Generation),
                displaced != null
                    ? VgLang.T("$vg_cmd_server_seat_displaced", displaced.Name, displaced.Generation)
                    : (wasVacant ? "$vg_cmd_server_seat_was_vacant" : "$vg_cmd_server_seat_elder_displaced"),
                PathAfter26(target));
        }

        private static string SeatTake26(string[] a)
        {
            string usage = VgLang.T("$vg_cmd_s5_seat_usage", NameUsage);
            PlayerRecord target; string[] _;
            string refusal = Target(AdminTools26.ShiftSeatForm(a), AdminTools26.SeatTake, usage, out target, out _);
            if (refusal != null) return refusal;

            // SeatTakeRefusal returns a text when the target cannot lose a seat, for example when
            // none is held.
            string refused = AdminTools26.SeatTakeRefusal(target);
            if (refused != null) return refused;
            // The seat id is read before SetGeneration so the log and reply name the seat as it
            // was before the change.
            string seat = target.SeatId;

            // A seat is taken by setting the holder's generation to 4, not by a seat call on the
            // register.
            SetGenerationResult r = _register.SetGeneration(target.PlayerId, 4);
            if (r != SetGenerationResult.Ok) return VgLang.T("$vg_cmd_server_refused", r);
            Save(); PushById(target.PlayerId); BroadcastSeats(true);
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tadmin_seat_take\t{1}({2})\tseat={3}\tgeneration={4}", DateTime.UtcNow,
                target.Name, target.PlayerId, seat, target.Generation));
            return LangParts.Concat(VgLang.T("$vg_cmd_s5_seat_taken", target.Name, seat, target.Generation), PathAfter26(target));
        }

        private static string CureNow26(string[] b)
        {
            string refusal = Target(b, AdminTools26.CureNow, VgLang.T("$vg_cmd_s5_cure_usage", NameUsage),
                out PlayerRecord target, out _);
            if (refusal != null) return refusal;
            // Curing needs the target online, because DoCure works on the online player.
            OnlinePlayer op = FindOnlineByPlayerId(target.PlayerId);
            if (op == null) return VgLang.T("$vg_cmd_hunt_no_player", target.Name);
            // Either source is enough: the register's vampire flag or the vampire state on the
            // player's ZDO.
            if (!target.IsVampire && !VgState.VampirizmVampire(op.Zdo)) return VgLang.T("$vg_cmd_hunt_not_vampire", target.Name);

            DoCure(op, target, "Admin cure", false);
            return VgLang.T("$vg_cmd_s5_cure_done", target.Name);
        }

        private static string Boss26(OnlinePlayer self, string[] a)
        {
            string usage = VgLang.T("$vg_cmd_s5_boss_usage");
            // At least three words are needed: the subcommand, the action and the seat.
            if (a.Length < 3) return usage;
            string action = a[1].ToLowerInvariant();
            if (action != "spawn" && action != "torpor") return usage;
            bool torpor = action == "torpor";

            // PlanBoss maps a seat word to a boss prefab and seat id; null means the seat word is
            // unknown.
            BossPlan plan = AdminTools26.PlanBoss(a[2], torpor);
            if (plan == null) return VgLang.T("$vg_cmd_s5_boss_unknown_seat", a[2], AdminTools26.SeatList());
            // The prefab must exist in the server's scene, otherwise the client would be told to
            // spawn something missing.
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(plan.Prefab) == null)
                return VgLang.T("$vg_cmd_s5_boss_no_prefab", plan.Prefab);

            // Who holds the seat, for the reply.
            Seat seat = _register.FindSeat(plan.SeatId);
            // A holder name is found only for a known seat held by a player; elder-held or unknown
            // seats leave it null.
            string holder = seat != null && !seat.HeldByElder ? _register.Get(seat.HolderPlayerId)?.Name : null;

            float timeout = VgConfig9.BossTorporSeconds.Value;
            // Sent to the admin's own client; that is where prefab instantiation works.
            VgNet.ToPeer(self.Uid, "VG_AdminBossSpawn", VgNet.Pkg(plan.Prefab, torpor, timeout));
            Plugin.Log.LogInfo("Admin vg boss: " + plan.Prefab + " (" + plan.SeatId + ") "
                               + (torpor ? "in torpor " : "") + "sent to " + self.Name + "'s client to spawn.");
            return LangParts.Concat(
                torpor
                    ? VgLang.T("$vg_cmd_s5_boss_spawned_torpor", plan.Prefab, plan.SeatId, timeout.ToString("0", CultureInfo.InvariantCulture))
                    : VgLang.T("$vg_cmd_s5_boss_spawned", plan.Prefab, plan.SeatId),
                AdminTools26.BossSeatNote(seat, holder));
        }

        // The nearest world location of a given prefab, by name. False: none exists.
        private static bool NearestLocation26(string location, Vector3 from, out Vector3 pos)
        {
            pos = Vector3.zero;
            ZoneSystem zs = ZoneSystem.instance;
            // No zone system or no location table means no location can be found.
            if (zs == null || zs.m_locationInstances == null) return false;

            // Three parallel lists: the same index gives a location's x, z and full position.
            List<float> xs = new List<float>(), zs2 = new List<float>();
            List<Vector3> positions = new List<Vector3>();
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                ZoneSystem.LocationInstance inst = li;
                string name = null;
                // A location whose prefab name cannot be read keeps a null name and is skipped.
                try { name = inst.m_location?.m_prefab.name; } catch { }
                if (name != location) continue;
                positions.Add(inst.m_position);
                xs.Add(inst.m_position.x); zs2.Add(inst.m_position.z);
            }

            // Nearest compares planar x and z distances and gives an index into the lists; a
            // negative index means no match.
            int i = AdminTools26.Nearest(from.x, from.z, xs, zs2);
            if (i < 0) return false;
            pos = positions[i];
            return true;
        }

        private static string Tp26(OnlinePlayer self, string[] a)
        {
            string usage = VgLang.T("$vg_cmd_s5_tp_usage");
            if (self.Zdo == null) return usage;   // the position is in the ZDO, so we wait for it
            Vector3 here = self.Zdo.GetPosition();

            // `list` shows every place with its distance from where you stand.
            if (a.Length >= 2 && a[1].ToLowerInvariant() == "list")
            {
                List<string> lines = new List<string>() { "$vg_cmd_s5_tp_list_head" };
                // Each place gets its distance to the nearest matching location, or -1 when none
                // exists in this world.
                foreach (TpPlace p in AdminTools26.Places)
                {
                    Vector3 lp;
                    lines.Add(AdminTools26.TpListLine(p, p.Location,
                        NearestLocation26(p.Location, here, out lp)
                            ? AdminTools26.Distance2D(here.x, here.z, lp.x, lp.z) : -1));
                }
                return LangParts.Concat(lines.ToArray());
            }

            // The teleport form is `tp lair <place>`, so three words are needed.
            if (a.Length < 3 || a[1].ToLowerInvariant() != "lair") return usage;
            TpPlace place = AdminTools26.FindPlace(a[2]);
            if (place == null) return VgLang.T("$vg_cmd_s5_tp_unknown", a[2], AdminTools26.PlaceWords());

            Vector3 pos;
            if (!NearestLocation26(place.Location, here, out pos))
                return VgLang.T("$vg_cmd_s5_tp_not_found", AdminTools26.PlaceLabel(place), place.Location);

            // The teleport runs on the admin's client, which is sent the target position.
            VgNet.ToPeer(self.Uid, "VG_AdminTeleport", VgNet.Pkg(pos));
            // The reported distance is planar and ignores height.
            int d = AdminTools26.Distance2D(here.x, here.z, pos.x, pos.z);
            Plugin.Log.LogInfo(string.Format("Admin vg tp: {0} to {1} ({2}) at ({3:0},{4:0},{5:0}), {6} m.",
                self.Name, place.Key, place.Location, pos.x, pos.y, pos.z, d));
            return VgLang.T("$vg_cmd_s5_tp_done", AdminTools26.PlaceLabel(place), place.Location, d);
        }

        private static string Raid26(OnlinePlayer self, PlayerRecord me, string[] a)
        {
            // The usage text lists every clan id joined by "|".
            string usage = VgLang.T("$vg_cmd_s5_raid_usage", string.Join("|", VampireClans24.AllIds));
            if (a.Length < 2 || a[1].ToLowerInvariant() != "start" || self.Zdo == null) return usage;
            // RaidClan returns "" for an unknown clan word and null when no clan is chosen.
            string clan = AdminTools26.RaidClan(a.Length > 2 ? a[2] : null);
            if (clan == "") return VgLang.T("$vg_cmd_s5_raid_unknown_clan", a[2], VampireClans24.ValidList());

            // Admin raids always use the "raiders" raid kind.
            IRaidKind raider = RaidScheduler.KindOf("raiders");
            if (raider == null) return "$vg_cmd_s5_raid_no_kind";

            Vector3 here = self.Zdo.GetPosition();
            // A chosen clan turns a random number in [0, int.MaxValue) into a seed for that clan;
            // with no clan the seed stays null for the scheduler to pick.
            int? seed = clan != null ? (int?)AdminTools26.SeedForClan(clan, UnityEngine.Random.Range(0, int.MaxValue)) : null;
            // The admin's current position is both the player position and the raid anchor.
            RaidTarget at = new RaidTarget
            {
                Uid = self.Uid, PlayerId = self.PlayerId, Name = self.Name ?? "",
                PlayerPos = here, AnchorPos = here, IsVampire = me.IsVampire
            };
            // The base key is built from the raid kind and the admin's x and z position.
            RaidInstance ri = RaidScheduler.Start(_register, raider, at,
                AdminTools26.AdminRaidBaseKey(raider.Kind, here.x, here.z), NowUtc, seed);
            if (ri == null) return "$vg_cmd_s5_raid_refused";
            return VgLang.T("$vg_cmd_s5_raid_started",
                VampireClans24.Show(RaiderRules.PlanClan(ri.Seed)), ri.Size, ri.Id);
        }

        // `vg reveal <name> <village>` reveals a vampire to a village. Only a vampire can be revealed.
        private static string Reveal26(OnlinePlayer self, string[] a)
        {
            string usage = VgLang.T("$vg_cmd_s5_reveal_usage", NameUsage);
            // Revealing needs the village interop, since villages come from VillageSense.
            if (!VvInterop.Installed) return "$vg_cmd_s5_reveal_no_vv";

            // Shift drops the subcommand word, leaving the name and village words.
            string[] rest = AdminTools26.Shift(a);
            if (rest.Length == 0) return usage;
            GenerationRegister reg = _register;
            // The vampire's name may span several words.
            string nameWord, villageWord;
            // SplitNameAndTail uses the register lookup to find where the player name ends and the
            // village name begins.
            if (!AdminTools26.SplitNameAndTail(rest, (string n) => { IReadOnlyList<PlayerRecord> _; return reg.FindByNameOrPrefix(n, out _) != null; }, out nameWord, out villageWord))
            {
                // On a failed split the name is looked up again so the reply can say whether it
                // matched no player or several; otherwise the usage text is returned.
                IReadOnlyList<PlayerRecord> _;
                reg.FindByNameOrPrefix(nameWord, out _);
                return CommandNames.LookupReply(nameWord, _) ?? usage;
            }
            IReadOnlyList<PlayerRecord> matches;
            // After a successful split the name is one the lookup test accepted.
            PlayerRecord target = reg.FindByNameOrPrefix(nameWord, out matches);
            if (!target.IsVampire) return VgLang.T("$vg_cmd_s5_reveal_not_vampire", target.Name);

            OnlinePlayer op = FindOnlineByPlayerId(target.PlayerId);
            // Distance is measured from the target's position, else the admin's, else the world
            // origin.
            Vector3 near = op?.Zdo != null ? op.Zdo.GetPosition() : (self.Zdo != null ? self.Zdo.GetPosition() : Vector3.zero);

            // The village is picked by name, nearest to the vampire (or the admin) when names repeat.
            ZaltaVel.Logic.VillageGeometry pick; string unmatched;
            VillagePick kind = AdminTools26.PickVillage(villageWord, VillageSense.Villages(), near.x, near.z, out pick, out unmatched);
            // Any other pick kind means a single village was chosen and pick holds it.
            switch (kind)
            {
                case VillagePick.NoneKnown: return "$vg_cmd_s5_reveal_no_village";
                case VillagePick.NotFound: return VgLang.T("$vg_cmd_s5_reveal_unknown_village", villageWord, unmatched);
                case VillagePick.Ambiguous: return VgLang.T("$vg_cmd_s5_reveal_ambiguous", villageWord, unmatched);
            }

            // RevealVillage returns false when the player is already revealed to that village;
            // nothing is saved then.
            if (!reg.RevealVillage(target.PlayerId, pick.Key)) return VgLang.T("$vg_cmd_s5_reveal_already", target.Name, pick.Name, pick.Key);
            Save();
            if (op != null) PushRevealed(op, true);
            // An admin reveal is logged with reason=admin and zero witnesses.
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_reveal\t{1}({2})\tvillage={3}({4})\treason=admin\twitnesses=0",
                DateTime.UtcNow, target.Name, target.PlayerId, pick.Name, pick.Key));
            Plugin.Log.LogInfo(string.Format("REVEALED (admin): {0} to village '{1}' ({2}).", target.Name, pick.Name, pick.Key));
            return VgLang.T("$vg_cmd_s5_reveal_done", target.Name, pick.Name, pick.Key);
        }

        private static string Unreveal26(string[] a)
        {
            string refusal = Target(a, AdminTools26.Unreveal, VgLang.T("$vg_cmd_s5_unreveal_usage", NameUsage),
                out PlayerRecord target, out _);
            if (refusal != null) return refusal;

            // ClearReveals returns how many village reveals were removed from the record.
            int cleared = AdminTools26.ClearReveals(target);
            // Saved and pushed even when nothing was cleared, so the client still gets a fresh
            // reveal state.
            Save();
            OnlinePlayer op = FindOnlineByPlayerId(target.PlayerId);
            if (op != null) PushRevealed(op, true);
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_unreveal\t{1}({2})\tcleared={3}\treason=admin",
                DateTime.UtcNow, target.Name, target.PlayerId, cleared));
            return VgLang.T("$vg_cmd_s5_unreveal_done", target.Name, cleared);
        }
    }
}
