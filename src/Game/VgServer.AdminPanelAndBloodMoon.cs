/*
 * Runs server-side admin commands and remote-call handlers. Cooldown reset and test kits act at
 * once. Blood changes are sent to the target's machine and matched to the answer through
 * PendingBlood26ByTarget, keyed by peer uid, with a 30 s deadline. Panel requests are decided by
 * AdminPanel29 and then applied by Effects29, and their blood is queued in PanelBloodQueue29 until
 * TickPanel29 sends it. TickBloodMoon37 relies on repeated calls to see dusk and dawn through
 * _wasNight37 and to keep the vg_bloodmoon global key in step. The rest answers lineage board
 * requests and adds bounty points for reported and fed kills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Game.Admin29;
using ZaltaVel.Game.ClanPaths;
using ZaltaVel.Game.Feed;
using ZaltaVel.Game.Powers24;
using ZaltaVel.Game.SectClans;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Lore68;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Resets the mist, blood gift and path-switch cooldowns of the caller, or of a named
        /// player when more words follow "reset". a[0] is the command word.
        /// </summary>
        private static string Cd26(PlayerRecord me, string[] a)
        {
            var usage = VgLang.T("$vg_cmd_s5_cd_usage", NameUsage);
            // With fewer than two words, or a second word other than "reset" (case ignored), only
            // the usage text comes back and nothing is reset.
            if (a.Length < 2 || a[1].ToLowerInvariant() != "reset") return usage;
            // With no name given, the admin resets their own record.
            PlayerRecord target = me;
            if (a.Length > 2)
            {
                // A non-null return from Target is the reply and ends the command. The target is
                // used only when it is null.
                var live = Target(AdminTools26.Shift(a), AdminTools26.CdReset, usage,
                    out target, out _);
                if (live != null) return live;
            }
            long leftMist;
            double leftBlessing, leftPath;
            // ResetRecordCooldowns reports how many seconds the mist and path cooldowns still had.
            // The blood gift cooldown is reset through a separate call to BloodGift24 by player
            // id, which returns its own remainder.
            AdminTools26.ResetRecordCooldowns(target, NowUtc, GameNow,
                out leftMist, out leftPath);
            leftBlessing = BloodGift24.ResetCooldown(target.PlayerId);
            // Saved before the push, so the stored register and the copy sent to the player agree.
            Save();
            // A player online would otherwise keep ticking on an old copy.
            PushById(target.PlayerId);
            Plugin.Log.LogInfo("Admin vg cd reset: " + target.Name + ": mist " + leftMist
                + " s, blood gift " + leftBlessing.ToString("0") + " s, path switch "
                + leftPath.ToString("0") + " s were left.");
            // The reply lists all three remainders, each formatted by CooldownPart.
            return VgLang.T("$vg_cmd_s5_cd_done", target.Name,
                AdminTools26.CooldownPart(leftMist),
                AdminTools26.CooldownPart(leftBlessing),
                AdminTools26.CooldownPart(leftPath));
        }
        // Sending the new blood to the player's own machine: the record there is the live copy, a Push would be
        // overwritten by it.
        private static string Blood26(OnlinePlayer self, string[] a)
        {
            // The usage text is the reply to every argument error below.
            var usage = VgLang.T("$vg_cmd_s5_blood_usage", NameUsage);
            PlayerRecord target;
            string[] rest;
            // Target resolves the player from the words and hands back the remaining words in
            // rest. The first of these is read as the percent.
            var live = Target(a, AdminTools26.Blood, usage, out target, out rest);
            if (live != null) return live;
            float percent;
            // Parsed with the invariant culture, so "50.5" reads the same on any server locale.
            // NaN and infinities are answered with the usage text.
            if (!float.TryParse(rest[0], NumberStyles.Float,
                CultureInfo.InvariantCulture, out percent)
                || float.IsNaN(percent) || float.IsInfinity(percent)) return usage;
            // The change is made on the player's machine, so an offline target gets a refusal and
            // nothing is stored.
            OnlinePlayer online = FindOnlineByPlayerId(target.PlayerId);
            if (online == null)
                return VgLang.T("$vg_cmd_s5_blood_offline", target.Name);
            // The target is accepted if either the register record or the online character's state
            // marks a vampire. It is refused only when both say mortal.
            if (!target.IsVampire && !VgState.VampirizmVampire(online.Zdo))
                return VgLang.T("$vg_cmd_s5_blood_not_vampire", target.Name);
            PendingBlood26 left;
            // Only one request per target at a time. While an earlier one is inside its window,
            // the admin is told the remaining seconds, rounded up. For example, Until 130.2 at now
            // 112.5 leaves 17.7, shown as 18.
            if (PendingBlood26ByTarget.TryGetValue(online.Uid, out left)
                && AdminTools26.BloodStillPending(Time.realtimeSinceStartupAsDouble, left.Until))
                return VgLang.T("$vg_cmd_s5_blood_busy", target.Name,
                    Math.Ceiling(left.Until
                        - Time.realtimeSinceStartupAsDouble).ToString("0", CultureInfo.InvariantCulture));
            // Keyed by the target's peer uid, which is what OnBloodResult26 receives as sender.
            // The entry remembers which admin gets the answer.
            PendingBlood26ByTarget[online.Uid] = new PendingBlood26
            {
                AdminUid = self.Uid,
                Until = Time.realtimeSinceStartupAsDouble + 30
            };
            // The admin's reply here only says the request was sent. The actual result comes back
            // later through OnBloodResult26.
            VgNet.ToPeer(online.Uid, "VG_AdminBloodSet", VgNet.Pkg(percent));
            return VgLang.T("$vg_cmd_s5_blood_sent", target.Name,
                percent.ToString("0.#", CultureInfo.InvariantCulture));
        }
        // The player's new own blood came back as a label; the result matches the request to the admin
        // by sender and can no longer arrive twice once it was taken.
        private static void OnBloodResult26(long sender, ZPackage pkg)
        {
            var raw = pkg.ReadString();
            PendingBlood26 known;
            // An answer from a peer with no pending entry is ignored. The entry is removed before
            // the deadline check, so even a late answer clears it and a second answer finds
            // nothing.
            if (!PendingBlood26ByTarget.TryGetValue(sender, out known)) return;
            PendingBlood26ByTarget.Remove(sender);
            // Answers arriving after Until are dropped, and the admin receives no reply for them.
            if (Time.realtimeSinceStartupAsDouble > known.Until) return;
            // The raw text is cut to 2000 characters before it is resolved. The resolved label
            // then goes through LiteralText with the same 2000 bound.
            if (raw != null && raw.Length > 2000) raw = raw.Substring(0, 2000);
            var label = AdminTools26.LiteralText(VgText.Resolve(raw), 2000);
            Plugin.Log.LogInfo("Admin vg blood: " + label);
            // A tab-separated world log line, with the UTC time in the same format as the bounty
            // lines.
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tadmin_blood\t{1}", DateTime.UtcNow, label));
            // The reply goes to the admin uid stored with the request, not to the sender.
            VgNet.ToPeer(known.AdminUid, "VG_CommandReply",
                VgNet.Pkg(VgLang.T("$vg_cmd_s5_blood_reply", label)));
        }
        // The two kits live in the ordinary config, so a server can change or empty them;
        // unknown items are left out and said so.
        private static string Testkit26(OnlinePlayer self, string[] a)
        {
            // a[1] chooses the side. A missing or unrecognised word gives KitSide.None and the
            // usage key.
            var side = AdminTools26.ParseSide(a.Length > 1 ? a[1] : null);
            if (side == KitSide.None) return "$vg_cmd_s5_testkit_usage";
            // The config entry name, shown to the admin when that kit yields nothing.
            var key = side == KitSide.Vampire ? "TestkitVampire" : "TestkitHunter";
            var badEntries = new List<string>();
            // ParseKit reads the configured text for the chosen side and adds every entry it can't
            // read to badEntries.
            var readable = AdminTools26.ParseKit(
                side == KitSide.Vampire ? VgConfig26S5.TestkitVampire.Value : VgConfig26S5.TestkitHunter.Value,
                badEntries);
            var items = new List<KitEntry>();
            var missing = new List<string>();
            foreach (var entry in readable)
            {
                // An entry is kept only if the object database knows its prefab. While
                // ObjectDB.instance is null, every entry counts as missing.
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(entry.Prefab) != null)
                    items.Add(entry);
                else missing.Add(entry.Prefab);
            }
            // With no valid item, the admin is told which config key is empty and which prefabs
            // weren't found. Unreadable entries are only reported in the success reply below.
            if (items.Count == 0)
                return LangParts.Concat(
                    VgLang.T("$vg_cmd_s5_testkit_empty", key),
                    missing.Count > 0
                        ? VgLang.T("$vg_cmd_s5_testkit_missing", string.Join(", ", missing.ToArray()))
                        : "");
            // One package for the whole kit.
            var pkg = new ZPackage();
            // Layout is the count, then a prefab name and an amount for each entry, in that order.
            // The reader of VG_AdminGiveItems must take them in the same order.
            pkg.Write(items.Count);
            foreach (var e in items)
            {
                pkg.Write(e.Prefab);
                pkg.Write(e.Amount);
            }
            // Sent to the caller's own peer, so the kit goes to whoever ran the command.
            VgNet.ToPeer(self.Uid, "VG_AdminGiveItems", pkg);
            Plugin.Log.LogInfo("Admin vg testkit " + side + ": " + items.Count + " stacks to " + self.Name
                + (missing.Count > 0 ? "; not found: " + string.Join(", ", missing.ToArray()) : "")
                + (badEntries.Count > 0 ? "; unreadable: " + string.Join(", ", badEntries.ToArray()) : ""));
            // The reply gives the number of stacks and the total from KitItemCount, followed by
            // optional missing and unreadable lists.
            return LangParts.Concat(
                VgLang.T("$vg_cmd_s5_testkit_sent",
                    side == KitSide.Vampire ? "$vg_cmd_s5_testkit_side_vampire" : "$vg_cmd_s5_testkit_side_hunter",
                    items.Count,
                    AdminTools26.KitItemCount(items)),
                missing.Count > 0
                    ? VgLang.T("$vg_cmd_s5_testkit_missing", string.Join(", ", missing.ToArray()))
                    : "",
                badEntries.Count > 0
                    ? VgLang.T("$vg_cmd_s5_testkit_bad", string.Join(", ", badEntries.ToArray()))
                    : "");
        }

        // The admin panel: remote administrator controls over the same register.

        internal static void RegisterRpcs29(ZRoutedRpc rpc)
        {
            // Three client handlers take the panel's opening snapshot, action results and blood
            // requests. The one server handler takes panel actions.
            VgNet.Client(rpc, "VG_AdminPanelOpen", AdminPanelClient29.OnOpen);
            VgNet.Client(rpc, "VG_AdminPanelResult", AdminPanelClient29.OnResult);
            VgNet.Client(rpc, "VG_AdminPanelBlood", AdminPanelClient29.OnBlood);
            VgNet.Server(rpc, "VG_AdminPanelAction", OnPanelAction29);
        }

        // A blood label from another world's guest must not arrive in this one.
        internal static void Reset29()
        {
            PanelBloodQueue29.Clear();
        }
        // The panel's snapshot: who is online and whether each is a vampire.
        private static PanelSnapshot Snapshot29(long adminId)
        {
            // Refreshes the shared _online list as a side effect, so later steps in the same call
            // see the current players.
            _online = CollectOnline();
            // Each entry pairs a player id with the name and a vampire flag read from the live
            // character state, not from the register.
            var names = new List<KeyValuePair<long, KeyValuePair<string, bool>>>();
            foreach (OnlinePlayer op in _online)
                names.Add(new KeyValuePair<long, KeyValuePair<string, bool>>(
                    op.PlayerId,
                    new KeyValuePair<string, bool>(op.Name, VgState.VampirizmVampire(op.Zdo))));
            return AdminPanel29.Snapshot(_register, names, adminId,
                VgConfig24B.StrengthTable, VgConfig24B.SeatPercent,
                Helpless,
                SpawnerCount, ThrallCount43c1);
        }
        private static string Panel29(OnlinePlayer self)
        {
            // The panel opens with a JSON snapshot built for the caller. The returned key is only
            // the chat reply.
            VgNet.ToPeer(self.Uid, "VG_AdminPanelOpen",
                VgNet.Pkg(AdminPanel29.ToJson(Snapshot29(self.PlayerId))));
            return "$vg_cmd_p29_panel_opened";
        }
        // The panels request, carried out with the same parts the commands above use; the renewed snapshot goes back with the message.
        private static void OnPanelAction29(long sender, ZPackage pkg)
        {
            var request = PanelRequest.FromJson(pkg.ReadString());
            // Seeing the panel is an administrator's right; every request is logged with who and what.
            var adminSaw = IsAdminSender(sender);
            // The audit runs before the readiness check, so refused and failing requests are
            // recorded too.
            Audit26(sender, null, AdminPanel29.AuditText(request), adminSaw);
            string outText;
            string snapshot = "";
            OnlinePlayer self;
            PlayerRecord me;
            // A sender without a ready record gets a refusal text and an empty snapshot.
            if (!Ready(sender, out self, out me))
                outText = DedicatedRules.CommandRefusal(_register != null, false);
            else
            {
                try
                {
                    // Execute gets a fresh snapshot and the admin flag. Its text is the reply
                    // unless effects replace it.
                    var outcome = AdminPanel29.Execute(_register, Snapshot29(self.PlayerId), request,
                        adminSaw, S.FullGenerationRule, NowUtc);
                    outText = outcome.Text;
                    // Effects run on success, and also when the outcome's check is Failed. Every
                    // other failure keeps Execute's text as it is.
                    if (outcome.Ok || outcome.Check == PanelCheck.Failed) outText = Effects29(self, request, outcome);
                    // Only a sender confirmed as admin receives the renewed snapshot. Anyone else
                    // gets an empty string.
                    if (adminSaw) snapshot = AdminPanel29.ToJson(Snapshot29(self.PlayerId));
                }
                catch (Exception ex)
                {
                    // Any exception from Execute or the effects becomes the reply text and is
                    // logged with its stack.
                    outText = VgLang.T("$vg_cmd_server_failed", ex.Message);
                    Plugin.Log.LogError(ex);
                }
                // Runs whether the request succeeded or threw.
                FlushSeatLog();
            }
            // The reply always carries two strings: the text, never null, and the snapshot, which
            // may be empty.
            VgNet.ToPeer(sender, "VG_AdminPanelResult", VgNet.Pkg(outText ?? "", snapshot));
        }
        // The consequences of a committed request: save, push, convert, seat sync, path poll, blood.
        private static string Effects29(OnlinePlayer self, PanelRequest q,
            PanelOutcome outcome)
        {
            // Effects need the target to be online and registered. Otherwise only the outcome text
            // returns, with nothing saved or pushed here.
            OnlinePlayer target = FindOnlineByPlayerId(q.TargetId);
            PlayerRecord trecord = _register.Get(q.TargetId);
            if (target == null || trecord == null) return outcome.Text;
            // A state action is handled alone and returns early, with no save, push, path or blood
            // step in this method.
            if (outcome.StateAction != PanelAction.None)
            {
                // Torpor and Wake are matched by name, and any other state action goes to
                // AdminFrenzy28. Only Wake is given the acting admin.
                string action = outcome.StateAction == PanelAction.Torpor
                    ? AdminTorpor28(trecord, null)
                    : outcome.StateAction == PanelAction.Wake
                        ? AdminWake28(trecord, self)
                        : AdminFrenzy28(trecord);
                WriteLog(outcome.LogLine);
                Plugin.Log.LogInfo("Admin panel: " + self.Name + " "
                    + outcome.StateAction.ToString().ToLowerInvariant() + " on " + trecord.Name + ".");
                return action;
            }
            // A cure also returns early, after DoCure and the log line.
            if (outcome.Cure)
            {
                DoCure(target, trecord, "Admin cure", false);
                WriteLog(outcome.LogLine);
                Plugin.Log.LogInfo("Admin panel: " + self.Name + " cured " + trecord.Name + ".");
                return outcome.Text;
            }
            // The target is saved and pushed first. A non-zero DisplacedId is pushed as well, so
            // that player's copy reflects the change too.
            Save();
            Push(target, trecord);
            if (outcome.DisplacedId != 0)
                PushById(outcome.DisplacedId);
            // A fresh vampire is told to convert on their machine. In every other case the clan
            // reconcile is requested.
            if (outcome.Embraced)
            {
                VgNet.ToPeer(target.Uid, "VG_ConvertNow", VgNet.Pkg());
                AfterEmbraced(target, trecord);
            }
            else SectClansModule.RequestReconcile();
            if (outcome.SeatsChanged) BroadcastSeats(true);
            if (!string.IsNullOrEmpty(outcome.LogLine)) WriteLog(outcome.LogLine);
            // A Failed-check outcome stops here, after the save, push and logs. The path, blood
            // and summary steps are skipped.
            if (!outcome.Ok) return outcome.Text;
            // A failing path poll is only logged as a warning, so the admin still gets a reply.
            try { PathsServer24.Step(trecord); }
            catch (Exception ex) { Plugin.Log.LogWarning("Path poll after the admin panel failed: " + ex.Message); }
            // A null PathToSet means no change, and a path equal to the current one (null read as
            // empty) is not set again.
            if (outcome.PathToSet != null && outcome.PathToSet != (trecord.DemigodPath ?? ""))
                PathsServer24.SetByAdmin(trecord, outcome.PathToSet, "admin panel");
            // Saved again so the path poll and any path set are stored.
            Save();
            // After an embrace the blood waits a little for the convert to land.
            string bloodPart = "";
            // A negative BloodPercent means the request carried no blood change.
            if (outcome.BloodPercent >= 0f)
            {
                // Due is now plus 5 s after an embrace, otherwise now. For example, now 1000 gives
                // 1005 or 1000.
                double due = Time.realtimeSinceStartupAsDouble
                    + (outcome.Embraced ? 5.0 : 0.0);
                PanelBloodQueue29.Add(new PanelBlood29
                {
                    AdminUid = self.Uid, TargetId = trecord.PlayerId,
                    Percent = outcome.BloodPercent, Due = due
                });
                bloodPart = VgLang.T("$vg_cmd_p29_blood_sent", trecord.Name,
                    outcome.BloodPercent.ToString("0", CultureInfo.InvariantCulture));
                // Without an embrace the queue is ticked at once, so the blood leaves in this same
                // call.
                if (!outcome.Embraced) TickPanel29();
            }
            Plugin.Log.LogInfo("Admin panel: " + self.Name + " "
                + (outcome.Embraced ? "made" : "changed") + " " + trecord.Name + ": generation "
                + trecord.Generation + ", clan " + trecord.Bloodline + ", seat "
                + (trecord.SeatId ?? "-") + ", path "
                + (string.IsNullOrEmpty(trecord.DemigodPath) ? "-" : trecord.DemigodPath) + ".");
            // The reply joins the outcome text, the target's path with its percent, and the blood
            // notice if any.
            return LangParts.Concat(
                outcome.Text,
                AdminTools26.PathPart(trecord.DemigodPath, PathsServer24.PercentOf(trecord)),
                bloodPart);
        }
        // Due panel bloods, sent to the target's machine.
        internal static void TickPanel29()
        {
            if (PanelBloodQueue29.Count == 0) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // Walks backward, so RemoveAt never shifts an entry not yet visited.
            for (int i = PanelBloodQueue29.Count - 1; i >= 0; i--)
            {
                PanelBlood29 due = PanelBloodQueue29[i];
                // Entries not yet due stay in the queue for a later tick.
                if (due.Due > now) continue;
                // A due entry is removed whether or not its target is still online, so an offline
                // target's blood is dropped.
                PanelBloodQueue29.RemoveAt(i);
                OnlinePlayer online = FindOnlineByPlayerId(due.TargetId);
                if (online == null) continue;
                // The same result mailbox the /vg blood command uses: the answer is awaited 30 s.
                PendingBlood26ByTarget[online.Uid] = new PendingBlood26
                {
                    AdminUid = due.AdminUid,
                    Until = now + 30
                };
                // Any pending /vg blood entry for this peer has just been replaced.
                // OnBloodResult26 matches the answer through the new entry and replies to the
                // panel's admin.
                VgNet.ToPeer(online.Uid, "VG_AdminPanelBlood", VgNet.Pkg(due.Percent));
            }
        }

        /// <summary>
        /// Read-only access to the stored register path and world name.
        /// </summary>
        internal static string RegisterPath22 { get { return _path; } }
        internal static string World22 { get { return _world; } }

        // Names of the other players online right now, each once; the caller is left out.
        internal static List<string> OthersOnline22(long callerPlayerId)
        {
            var names = new List<string>();
            foreach (OnlinePlayer op in CollectOnline())
            {
                // Duplicate names are caught with a linear Contains, so two players sharing a name
                // appear once.
                if (op.PlayerId == callerPlayerId || names.Contains(op.Name)) continue;
                names.Add(op.Name);
            }
            return names;
        }

        // The handoff to another register: the live copy becomes that register, every player online is
        // touched on it, marked online and pushed, and the seats are broadcast again.
        internal static void SwapRegister22(RegisterData data)
        {
            // Null data leaves the current register in place.
            if (data == null)
                return;
            // The new register's clock reads GameNow on every call, not a fixed time.
            _register = new GenerationRegister(data) { GameClock = () => GameNow };
            _online = CollectOnline();
            long now = NowUtc;
            foreach (OnlinePlayer op in _online)
            {
                // Each online player is touched and marked online with the same timestamp, then
                // pushed their record from the new register.
                PlayerRecord record = _register.Touch(op.PlayerId, op.Name, op.PlatformId, now);
                _register.MarkOnline(op.PlayerId, now);
                Push(op, record);
            }
            Save();
            // The seat signature is cleared right before the forced broadcast.
            _seatSignature = "";
            BroadcastSeats(true);
        }

        // A line on the world's log file.
        internal static void Log22(string line)
        {
            WriteLog(line);
        }
        // Blood moon: up while the global key vg_bloodmoon is set.
        internal static bool BloodMoonActive37 { get { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("vg_bloodmoon"); } }

        /// <summary>
        /// Relies on repeated calls. Dusk and dawn are detected by comparing the night flag with
        /// _wasNight37 from the previous call.
        /// </summary>
        internal static void TickBloodMoon37()
        {
            EnvMan env = EnvMan.instance;
            ZoneSystem zones = ZoneSystem.instance;
            // Does nothing until the environment and zone system both exist. _wasNight37 is not
            // updated in that case.
            if (env == null || zones == null)
                return;
            bool night = EnvMan.IsNight();

            // The interval in nights, 7 when the config entry is not bound.
            int every = VgConfig37M.EveryNights?.Value ?? 7;
            if (night && !_wasNight37)
            {
                // The night's day index is computed once at dusk from server time and kept for the
                // whole night. It falls back to the environment's day when there is no network
                // instance.
                _nightDay37 = ZNet.instance != null
                    ? BloodMoon37.NightDay(ZNet.instance.GetTimeSeconds(), env.m_dayLengthSec)
                    : env.GetDay();
                // The warning is sent only when the feature is on and WarnAtDusk accepts the
                // night. Each online player gets the vampire or mortal key from their register
                // record, and a missing record counts as mortal.
                if ((VgConfig37M.Enabled?.Value ?? true) && BloodMoon37.WarnAtDusk(_nightDay37, every))
                    foreach (ModuleOnline p in OnlineForModules())
                        VgNet.ToPeer(p.Uid, "VG_Message", VgNet.Pkg(
                            (_register?.Get(p.PlayerId)?.IsVampire ?? false)
                                ? "$vg_msg_p37_bloodmoon_warn_vampire"
                                : "$vg_msg_p37_bloodmoon_warn_mortal"));
            }
            // At dawn the manual override is passed through AtDawn, which decides what carries
            // into the next day.
            if (!night && _wasNight37)
                _moonOverride37 = BloodMoon37.AtDawn(_moonOverride37);
            _wasNight37 = night;

            // With the feature off, only a manual On survives and every other override counts as
            // Off. An admin can therefore still force a moon.
            var manual = VgConfig37M.Enabled?.Value ?? true
                ? _moonOverride37
                : _moonOverride37 == BloodMoon37.Override.On
                    ? BloodMoon37.Override.On
                    : BloodMoon37.Override.Off;
            // Before the first dusk is seen, _nightDay37 is negative and today's day is used
            // instead.
            bool due = BloodMoon37.Active(_nightDay37 >= 0 ? _nightDay37 : env.GetDay(), night, every, manual);
            bool set = zones.GetGlobalKey("vg_bloodmoon");
            // The key is set or removed only on a change, so each start and end is logged once.
            if (due && !set)
            {
                zones.SetGlobalKey("vg_bloodmoon");
                Plugin.Log.LogInfo("Blood Moon: started (night of day " + _nightDay37 + ").");
            }
            else if (!due && set)
            {
                zones.RemoveGlobalKey("vg_bloodmoon");
                Plugin.Log.LogInfo("Blood Moon: ended.");
                // Survival is credited only when the moon ends by day. Removing the key at night,
                // as a manual stop does, gives no credit.
                if (!night)
                    BloodMoonSurvived67();
            }
        }

        // The raid night that this evening's warning is for.
        internal static int HeldRaidNight87()
        {
            EnvMan env = EnvMan.instance;
            // Returns 1 when the environment or network instance is missing.
            if (env == null || ZNet.instance == null)
                return 1;
            // The warning night is derived from server time and day length, and RaidNight maps it
            // to the raid night.
            return RaidWarning85.RaidNight(RaidWarning85.WarningNight(
                ZNet.instance.GetTimeSeconds(), env.m_dayLengthSec));
        }

        // Whether that night includes the Blood Moon.
        internal static bool RaidUnderBloodMoon85(int raidNight)
        {
            EnvMan env = EnvMan.instance;
            // night stays -1 by day. At night it is the index fixed at dusk or, before any dusk
            // was seen, an index computed from server time.
            int night = -1;
            if (env != null && EnvMan.IsNight())
                night = _nightDay37 >= 0 ? _nightDay37
                    : ZNet.instance != null
                        ? Thralls43c1.NightIndex(ZNet.instance.GetTimeSeconds(), env.m_dayLengthSec)
                        : -1;
            int every = VgConfig37M.EveryNights?.Value ?? 7;
            // The raid night is checked against the current night, the live key, the enabled flag
            // and the interval.
            return RaidWarning85.RaidUnderBloodMoon(raidNight, night,
                BloodMoonActive37, VgConfig37M.Enabled?.Value ?? true, every);
        }

        internal static string BloodMoon37Command(string[] a)
        {
            var sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            EnvMan env = EnvMan.instance;
            int every = VgConfig37M.EveryNights?.Value ?? 7;
            switch (sub)
            {
                case "start":
                    // Start is refused by day.
                    if (!EnvMan.IsNight())
                        return VgLang.T("$vg_cmd_p37_bloodmoon_day");
                    // The override is set and the tick runs at once, so the key changes within
                    // this command.
                    _moonOverride37 = BloodMoon37.Override.On;
                    TickBloodMoon37();
                    return VgLang.T("$vg_cmd_p37_bloodmoon_started");
                case "stop":
                    // Stop works at any time, and its tick removes the key if it was set.
                    _moonOverride37 = BloodMoon37.Override.Off;
                    TickBloodMoon37();
                    return VgLang.T("$vg_cmd_p37_bloodmoon_stopped");
                case "next":
                    {
                        // today is 0 when there is no environment.
                        int today = env != null ? env.GetDay() : 0;
                        // nightOver is true by day when the last recorded night has today's index.
                        bool nightOver = !EnvMan.IsNight() && today == _nightDay37;
                        // During a night with a recorded index, the count starts from that night.
                        // Otherwise it starts from today.
                        int night = BloodMoon37.NextDay(_nightDay37 >= 0 && EnvMan.IsNight() ? _nightDay37 : today, nightOver, every);
                        // The last argument adds the "now" marker while the global key is set.
                        return VgLang.T("$vg_cmd_p37_bloodmoon_next", night.ToString(CultureInfo.InvariantCulture), today.ToString(CultureInfo.InvariantCulture), BloodMoonActive37 ? "$vg_cmd_p37_bloodmoon_now" : "");
                    }
                default:
                    return VgLang.T("$vg_cmd_p37_bloodmoon_usage");
            }
        }

        // Lineage board and bounty RPCs.
        internal static void RegisterRpcs40(ZRoutedRpc rpc)
        {
            // Lineage requests are answered with VG_LineageData. Bounty deaths and list requests
            // go to the server, and lists and payments go to clients.
            VgNet.Server(rpc, "VG_LineageRequest", OnLineageRequest40);
            VgNet.Client(rpc, "VG_LineageData", Board40.Lineage40Client.OnBoard);
            VgNet.Server(rpc, "VG_BountyDeath", OnBountyDeath40);
            VgNet.Server(rpc, "VG_BountyListRequest", OnBountyList40);
            VgNet.Client(rpc, "VG_BountyList", Board40.Bounty40Client.OnList);
            VgNet.Client(rpc, "VG_BountyPay", Board40.Bounty40Client.OnPay);
        }

        // The lineage board. Read only.
        private static void OnLineageRequest40(long sender, ZPackage pkg)
        {
            OnlinePlayer self;
            PlayerRecord me;
            // Both Ready and AllowReport must pass, or no reply is sent at all.
            if (!Ready(sender, out self, out me) || !AllowReport(sender, "lineage"))
                return;
            // A mortal is told, not shown.
            if (!Lineage40.MayView(me.IsVampire))
            {
                // The leading bool tells the client whether a board or a message key follows.
                VgNet.ToPeer(self.Uid, "VG_LineageData",
                    VgNet.Pkg(false, "$vg_msg_p40_lineage_mortal"));
                return;
            }
            // Built from _online as last collected, which other calls refresh.
            var registered = new HashSet<long>(_online.Select(x => x.PlayerId));
            LineageBoard board = Lineage40.Build(_register.Data, registered, self.PlayerId);
            VgNet.ToPeer(self.Uid, "VG_LineageData",
                VgNet.Pkg(true, Lineage40.ToJson(board)));
        }

        private static int GameDay40()
        {
            // 0 when there is no environment.
            return EnvMan.instance == null ? 0 : EnvMan.instance.GetDay();
        }
        private static Dictionary<long, Logic.Bounty> Bounties40
        {
            // Creates and stores an empty dictionary in the register data on first access, so
            // later saves include it.
            get { return _register.Data.Bounties ?? (_register.Data.Bounties = new Dictionary<long, Logic.Bounty>()); }
        }

        // A player reports the vampire that killed them.
        private static void OnBountyDeath40(long sender, ZPackage pkg)
        {
            // The ZDOID is read before the checks. The player id on that object picks the record
            // called killed, whose bounty grows, while self and me are the sender.
            ZDOID victim = pkg.ReadZDOID();
            OnlinePlayer self;
            PlayerRecord me;
            if (!Ready(sender, out self, out me) || !AllowReport(sender, "bounty-death"))
                return;
            // Nothing happens when bounties are off or the object manager is missing.
            if (!(VgConfig40.BountiesOn?.Value ?? true) || ZDOMan.instance == null)
                return;
            ZDO z = ZDOMan.instance.GetZDO(victim);
            long killedId = z != null ? z.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            PlayerRecord killed = killedId != 0 ? _register.Get(killedId) : null;
            // The player named on the object must be registered and online.
            if (killed == null || FindOnlineByPlayerId(killedId) == null)
                return;
            // Counts receives both vampire flags and whether the sender named their own id.
            if (!Bounty40.Counts(killed.IsVampire, me.IsVampire, killedId == self.PlayerId))
                return;
            // Distance is taken from the sender's character. When the sender has none, the
            // object's own position is used, giving a distance of 0.
            Vector3 spot = self.Zdo != null ? self.Zdo.GetPosition() : z.GetPosition();
            float range = VgConfig40.KillReportRange?.Value ?? 100f;
            if (Vector3.Distance(spot, z.GetPosition()) > range)
            {
                Plugin.Log.LogInfo("Bounty: " + self.Name + "'s death not counted for " + killed.Name + " (too far away).");
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // At most once per 10 s per pair of victim and killer.
            long key = self.PlayerId * 31 + killedId;
            double last;
            // A repeat report for the same key within 10 s is ignored.
            if (RecentKills40.TryGetValue(key, out last) && now - last < 10) return;
            RecentKills40[key] = now;
            // Past 256 entries the table is emptied, which also forgets the recent pairs.
            if (RecentKills40.Count > 256) RecentKills40.Clear();

            // The recorded spot is the sender's position, and the sender's name becomes the victim
            // label.
            AddBountyKill40(killed, BountyKillKind.Player, spot, self.Name);
        }

        // A vampire's kill of a villager, settler or townsperson adds to their bounty.
        internal static void OnVictimKilledForBounty40(FeedEvent e)
        {
            // Only villager, settler and townsfolk kills count, and only while a register exists
            // and bounties are on.
            if (e == null || _register == null
                || (e.VictimKind != FeedVictimKind.Villager && e.VictimKind != FeedVictimKind.Settler && e.VictimKind != FeedVictimKind.Townsfolk)
                || !(VgConfig40.BountiesOn?.Value ?? true))
                return;
            PlayerRecord vampire = _register.Get(e.VampirePlayerId);
            // Counts is asked with no reporter vampire flag and no self-report.
            if (vampire == null || !Bounty40.Counts(vampire.IsVampire, false, false))
                return;
            // The victim label is "settler", "townsfolk" or otherwise "villager".
            AddBountyKill40(vampire, BountyKillKind.Villager, e.VictimPosition, e.VictimKind == FeedVictimKind.Settler ? "settler" : e.VictimKind == FeedVictimKind.Townsfolk ? "townsfolk" : "villager");
        }

        private static void AddBountyKill40(PlayerRecord vampire, BountyKillKind kind, Vector3 at, string victim)
        {
            Bounty bounty;
            // The first kill creates a bounty bound to the vampire's current LifeId, with today as
            // its fade day.
            if (!Bounties40.TryGetValue(vampire.PlayerId, out bounty))
                Bounties40[vampire.PlayerId] = bounty = new Bounty { VampirePlayerId = vampire.PlayerId, LifeId = vampire.LifeId, FadeDay = GameDay40() };
            // AddKill gets the life id, kind, ground position (x and z), day, time and settings.
            // Its result decides whether the vampire is told.
            bool posted = Bounty40.AddKill(bounty, vampire.LifeId, kind, at.x, at.z, GameDay40(), NowUtc, VgConfig40.Bounty());
            // Saved after every kill, whether or not it posted.
            Save();
            BountySettings b = VgConfig40.Bounty();
            Plugin.Log.LogInfo("Bounty: " + vampire.Name + " killed " + victim + " (" + kind + "); now "
                + bounty.Points.ToString("0.#") + " points, " + Bounty40.Price(bounty.Points, b.CoinsPerPoint) + " coins.");
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tbounty_kill\tvampire={1}({2})\tvictim={3}\tkind={4}\tpoints={5:0.#}",
                DateTime.UtcNow, vampire.Name, vampire.PlayerId, victim, kind, bounty.Points));
            if (!posted)
                return;
            // The message goes to the vampire whose bounty was posted, only if they are online.
            OnlinePlayer hunter = FindOnlineByPlayerId(vampire.PlayerId);
            if (hunter != null) VgNet.ToPeer(hunter.Uid, "VG_Message", VgNet.Pkg("$vg_msg_p40_bounty_posted"));
        }

    }
}
