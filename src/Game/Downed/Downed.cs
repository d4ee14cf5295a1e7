/*
 * Keeps a player at 1 HP for a configured time instead of dying, and lets another vampire revive
 * them. Begin records a local deadline in _until and mirrors it into the player's ZDO key
 * "vg_downed_until" so other clients can see it. Each frame ClientUpdate asks DownedRules.Resolve
 * for an outcome and hands it to Finish, which clears the state before applying the result. A
 * reviver's hold sends a request that the server checks again, and an approval reaches the downed
 * client as RpcRevived, which sets _revivedPending for the next Resolve.
 */
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Downed
{
    // ----- Downed: knocked down instead of dying. Another vampire can revive -----
    //
    // While downed the player is held at 1 HP for the configured time. A vampire standing
    // next to a downed vampire can revive them for blood. When the time runs out, or the
    // player dies, is staked or falls into torpor, DownedRules decides the outcome.
    internal static class DownedModule
    {
        /// <summary>
        /// The request goes from the reviver's client to the server; the approval goes from the
        /// server to the owner of the downed player's ZDO.
        /// </summary>
        internal const string RpcReviveRequest = "VG_DownedReviveRequest";
        internal const string RpcRevived = "VG_DownedRevived";
        /// <summary>
        /// Client-side limits: Use must stay held on the same target for this many seconds, within
        /// ReviveRange units, before a request is sent.
        /// </summary>
        internal const float ReviveHoldSeconds = 2f;
        internal const float ReviveRange = 3f;
        /// <summary>
        /// Twice ReviveRange, so a request sent at 3 units still passes if the players drift up to
        /// 3 more units apart before the server checks.
        /// </summary>
        private const float ServerReviveRange = 6f; // grace for travel time

        /// <summary>
        /// Hash of the status effect name set in Install; SEMan looks up, adds and removes the
        /// effect by this hash.
        /// </summary>
        internal static readonly int DownedHash = "VG_Downed".GetStableHashCode();
        internal static StatusEffect DownedSE;
        /// <summary>
        /// Reason given to Begin; sent with the log entries and passed to VgMist.BeginReturn on a
        /// MistReturn outcome.
        /// </summary>
        private static string _cause = "";

        // Our own state, so the local player does not depend on the synced key:
        // _until = ticks at which the downed time ends.
        private static bool _active;
        private static long _until;
        // Set when the server approves a revive by another vampire.
        private static bool _revivedPending;
        /// <summary>
        /// Sender id taken from RpcRevived; Finish sends it back to the server in
        /// VG_VampireRevived.
        /// </summary>
        private static long _revivedByUid;

        // Reviving someone (client side)
        private static string _revivedBy = "";
        /// <summary>
        /// ZDOID of the player the local reviver is holding Use on. It is None when nothing is
        /// held, and a new id restarts the hold timer.
        /// </summary>
        private static ZDOID _reviveTarget = ZDOID.None;
        private static float _reviveHoldBegan;
        /// <summary>
        /// Starts far in the past, so the first refusal message always shows (Time.time + 100 &gt;
        /// 1.5).
        /// </summary>
        private static float _reviveRefusedAt = -100f;
        /// <summary>
        /// Set once the hold has produced a request or a refusal. One hold therefore acts only
        /// once, until Use is released or the target changes.
        /// </summary>
        private static bool _reviveSent;

        // Manual HUD styles (built on first OnGUI).
        private static GUIStyle _box;
        private static GUIStyle _tag;

        internal static bool LocalDowned { get { return _active; } }
        internal static float LocalRemainingSeconds
        {
            // Converts the gap between the deadline and now from ticks to seconds through
            // DownedRules; gives 0 when not downed.
            get { return _active ? DownedRules.RemainingSeconds(_until, VgState.NowTicks()) : 0f; }
        }

        internal static bool IsDowned(Character c)
        {
            Player p = c as Player;
            if (p == null) return false;
            if (ReferenceEquals(p, Player.m_localPlayer)) return _active; // our own copy, even if the key is not there
            var zdo = VgState.Zdo(p);
            // Other players are judged only by the synced deadline, and a missing key reads as 0,
            // which is not downed.
            return zdo != null && DownedRules.IsDowned(zdo.GetLong("vg_downed_until", 0L), VgState.NowTicks());
        }
        /// <summary>
        /// ZDO overload for the server, which checks revive requests from ZDOs and has no
        /// Character.
        /// </summary>
        internal static bool IsDowned(ZDO zdo) { return zdo != null && DownedRules.IsDowned(zdo.GetLong("vg_downed_until", 0L), VgState.NowTicks()); }

        internal static float RemainingSeconds(Character c)
        {
            var zdo = VgState.Zdo(c);
            // No ZDO gives 0 seconds.
            return zdo != null ? DownedRules.RemainingSeconds(zdo.GetLong("vg_downed_until", 0L), VgState.NowTicks()) : 0f;
        }

        internal static System.Type[] Patches
        {
            get { return new[] { typeof(DownedHoverPatch), typeof(DownedLogoutPatch), typeof(EggHoverPatch) }; }
        }

        internal static void Install(ConfigFile cfg)
        {
            // Downed status effect.
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "VG_Downed";
            se.m_name = "$vg_se_downed";
            se.m_tooltip = "$vg_se_downed_tooltip";
            // Placeholder only: ApplySE overwrites m_ttl with the configured downed time before
            // each use.
            se.m_ttl = 10f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            DownedSE = se;
            // The icon is copied from a vanilla status effect, so it is looked up once Jotunn
            // reports the vanilla prefabs as available.
            PrefabManager.OnVanillaPrefabsAvailable += BorrowIcon;
        }

        private static void BorrowIcon()
        {
            try
            {
                var odb = ObjectDB.instance;
                // Returns at once when an icon is already set, so the extra call from ApplySE
                // costs nothing after the first success.
                if (odb == null || DownedSE == null || DownedSE.m_icon != null) return;
                // Tries the names in order and keeps the first one that has an icon.
                foreach (var n in new[] { "Harpooned", "Encumbered", "Wet" })
                {
                    var src = odb.m_StatusEffects.Find(s => s != null && s.name == n);
                    if (src != null && src.m_icon != null) { DownedSE.m_icon = src.m_icon; break; }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Downed icon not set: " + ex.Message);
            }
        }

        // ---------- Networking ----------
        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_DownedLog", OnServerLog);
            VgNet.Server(rpc, RpcReviveRequest, OnServerReviveRequest);
            VgNet.Client(rpc, RpcRevived, OnRevived);
        }

        // ---------- Down / revived (client side) ----------
        internal static void Begin(Player p, string cause)
        {
            // Runs before the _active check, so a repeated call while already downed still puts
            // health back to 1.
            p.SetHealth(1f);
            // A second Begin does not move the deadline, so the downed time cannot be extended.
            if (_active) return;

            _active = true;
            // Deadline in ticks, from the current ticks and the configured seconds, through
            // DownedRules.Until.
            _until = DownedRules.Until(VgState.NowTicks(), VgConfig10.DownedSeconds.Value);
            _cause = cause ?? "";
            // Clears an approval left from an earlier down, so it cannot end this one at once.
            _revivedPending = false;
            // Publishes the deadline so other clients' IsDowned, hover text and HUD tags see this
            // player as downed.
            WriteKey(p, _until);

            // End running abilities and channels.
            try { VgBloodSense.Stop(p, null); } catch { }
            try { VgHunt.EndVampirizmAbilities(p); } catch { }
            VgClient.CancelChannel("$vg_reason_downed_went_down", true);

            // Uses the same configured seconds as the deadline, so the status effect lasts as long
            // as the downed time.
            ApplySE(p, VgConfig10.DownedSeconds.Value);
            try { p.StartEmote("rest", false); } catch { }
            VgClient.Show("$vg_msg_downed_down");
            Log(p, "down", _cause);
            Plugin.Log.LogInfo("Downed for " + VgConfig10.DownedSeconds.Value.ToString("0") + " s (" + _cause + ").");
        }

        // Staked while downed.
        internal static void OnLocalStaked(Player p)
        {
            // Does nothing when not downed.
            if (_active) Finish(p, DownedOutcome.Staked);
        }

        private static void Finish(Player p, DownedOutcome outcome)
        {
            // State is cleared before the outcome is applied, so the 1 HP hold in ClientUpdate no
            // longer runs when, for example, NormalDeath sets health to 0.
            _active = false;
            _until = 0L;
            _revivedPending = false;
            WriteKey(p, 0L);
            if (p != null)
            {
                try { if (p.GetSEMan().HaveStatusEffect(DownedHash)) p.GetSEMan().RemoveStatusEffect(DownedHash, true); } catch { }
                try { if (p.InEmote()) p.StopEmote(); } catch { }
            }
            // The outcome goes to the log in lower case, e.g. "mistreturn" or "normaldeath".
            if (p != null) Log(p, outcome.ToString().ToLowerInvariant(), _cause);

            switch (outcome)
            {
                case DownedOutcome.Revived:
                    // New health comes from ReviveRules, using max health and the configured
                    // revive fraction.
                    p.SetHealth(ReviveRules.RevivedHealth(p.GetMaxHealth(), VgConfig9.ReviveHealthFraction.Value));
                    VgNet.ToServer("VG_VampireRevived", VgNet.Pkg(_revivedByUid));
                    VgClient.Show(string.IsNullOrEmpty(_revivedBy)
                        ? "$vg_msg_downed_revived"
                        : ZaltaVel.Logic.VgLang.T("$vg_msg_downed_revived_by", _revivedBy));
                    break;

                case DownedOutcome.MistReturn:
                    VgMist.BeginReturn(p, _cause);
                    break;

                case DownedOutcome.NormalDeath:
                    // Lets the death go through now that the hold is off.
                    p.SetHealth(0f);
                    break;

                case DownedOutcome.Staked:
                // For these outcomes, only the cleanup above runs.
                case DownedOutcome.Torpor:
                    break;
            }
        }

        private static void WriteKey(Player p, long until)
        {
            var zdo = VgState.Zdo(p);
            // Only the ZDO owner writes, and only when the stored value differs from the new one.
            if (zdo != null && p.m_nview.IsOwner() && zdo.GetLong("vg_downed_until", 0L) != until)
                zdo.Set("vg_downed_until", until);
        }

        private static void ApplySE(Player p, float seconds)
        {
            if (DownedSE == null) return;
            if (DownedSE.m_icon == null) BorrowIcon();
            // Never below 0.5 s, so a zero or negative configured time still gives a short effect.
            DownedSE.m_ttl = Mathf.Max(0.5f, seconds);
            var se = p.GetSEMan();
            // Removing the effect first makes the add start over with the new ttl.
            if (se.HaveStatusEffect(DownedHash)) se.RemoveStatusEffect(DownedHash, true);
            se.AddStatusEffect(DownedHash, true, 0, 0f);
        }

        private static void Log(Player p, string what, string detail)
        {
            var v = p.transform.position;
            // Two strings, then x, y and z as floats; OnServerLog reads them in the same order.
            VgNet.ToServer("VG_DownedLog", VgNet.Pkg(what ?? "", detail ?? "", v.x, v.y, v.z));
        }

        // ---------- Per-frame (called from the client Update) ----------
        internal static void ClientUpdate(Player p)
        {
            if (p == null) return;
            if (_active)
            {
                // A forced death or ashes in progress counts the same as being dead.
                bool dying = VgClient.ForcedDeath || VgClient.AshesInProgress;
                // Resolve gets every input at once; which one wins is decided inside DownedRules.
                var outcome = DownedRules.Resolve(p.IsDead() || dying, _revivedPending, VgHunt.Staked,
                    VgClient.InTorpor, _until, VgState.NowTicks(), VgHunt.EscapeBlocked(p));
                if (outcome != DownedOutcome.None)
                {
                    Finish(p, outcome);
                    return;
                }
                // While down: hold at 1 HP.
                if (p.GetHealth() != 1f) p.SetHealth(1f);
            }
            else
            {
                // Not downed: clear any stray key.
                var zdo = VgState.Zdo(p);
                // While not downed, the owner resets any non-zero key, so others never see a stale
                // deadline for this player.
                if (zdo != null && p.m_nview.IsOwner() && zdo.GetLong("vg_downed_until", 0L) != 0L) zdo.Set("vg_downed_until", 0L);
                // A player can only revive others while not downed.
                UpdateReviver(p);
            }
        }

        // Hold the use key on a downed vampire while close by; vampires revive for blood.
        private static Player HoveredDowned(Player self)
        {
            var c = self.GetHoverCreature() as Player;
            // Rejects no target, oneself, and dead players.
            if (c == null || ReferenceEquals(c, self) || c.IsDead()) return null;
            if (!IsDowned(c) && !(VgState.IsTorpid(c) && !VgState.IsStaked(c))) return null; // revivable window: downed, or in torpor and not staked
            if (!VgState.IsVampire(c)) return null;                        // revive is a vampire thing
            if (Vector3.Distance(self.transform.position, c.transform.position) > ReviveRange) return null;
            return c;
        }

        private static void UpdateReviver(Player p)
        {
            Player target = null;
            // Looks for a target only when alive, a vampire, actions are not blocked and
            // VgInput.TakeInput allows input.
            if (!p.IsDead() && VgState.IsVampire(p) && !VgClient.ActionsBlocked && VgInput.TakeInput())
                target = HoveredDowned(p);

            // Letting go of Use and JoyUse, or losing the target, resets the hold.
            if (target == null || (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse")))
            {
                _reviveTarget = ZDOID.None;
                _reviveSent = false;
                return;
            }

            var id = target.GetZDOID();
            // Changing target restarts the timer: a hold begun at 10.0 s on a new target sends at
            // 12.0 s.
            if (id != _reviveTarget) { _reviveTarget = id; _reviveHoldBegan = Time.time; _reviveSent = false; }
            // Waits out ReviveHoldSeconds; after that the hold does nothing more until it is
            // reset.
            if (_reviveSent || Time.time - _reviveHoldBegan < ReviveHoldSeconds) return;

            _reviveSent = true;
            var ctrl = Vampirizm.Core.VampireController.Local;
            float have = ctrl != null ? ctrl.State.Blood : 0f;
            float cost = VgConfig9.ReviveBloodCost.Value;
            // Client precheck on blood against cost and holy exposure. The other conditions are
            // passed as fixed values, and the server checks its own.
            var check = DownedRules.CanRevive(false, true, true, true, have, cost, VgHunt.HolyExposed(p));
            if (check != ReviveCheck.Ok)
            {
                // Refusal messages show at most once every 1.5 s. Because _reviveSent is already
                // set, trying again needs a new hold.
                if (Time.time - _reviveRefusedAt > 1.5f)
                {
                    _reviveRefusedAt = Time.time;
                    VgClient.Show(check == ReviveCheck.HolyExposed ? ZaltaVel.Logic.VgLang.T("$vg_msg_downed_cannot_now")
                        : ZaltaVel.Logic.VgLang.T("$vg_msg_downed_need_blood", cost.ToString("0")));
                }
                return;
            }
            // Sends only the target id; the server identifies the reviver by the sender.
            VgNet.ToServer(RpcReviveRequest, VgNet.Pkg(id));
        }

        private static void OnServerReviveRequest(long sender, ZPackage pkg)
        {
            var targetId = pkg.ReadZDOID();
            // Reviver found among the online players by sender id.
            var reviver = VgServer.OnlineForModules().FirstOrDefault(o => o.Uid == sender);
            var target = ZDOMan.instance?.GetZDO(targetId);

            string reject = null;
            // An empty reason means the request is dropped with no message back.
            if (reviver == null || reviver.Zdo == null) reject = "";
            else if (!VgServer.IsVampirePeer(sender)) reject = "$vg_msg_downed_not_vampire";
            else if (IsDowned(reviver.Zdo) || VgState.IsStaked(reviver.Zdo) || VgState.IsTorpid(reviver.Zdo)) reject = "$vg_msg_downed_cannot_now";
            else if (target == null || ReferenceEquals(target, reviver.Zdo) || !VgState.IsVampire(target)
                || (!IsDowned(target) && !VgServer.HelplessForModules(target.GetLong(ZDOVars.s_playerID, 0L)))) // not helpless
                reject = "$vg_msg_downed_cannot_revive";
            else if (Vector3.Distance(target.GetPosition(), reviver.Zdo.GetPosition()) > ServerReviveRange) reject = "$vg_msg_downed_too_far";

            if (reject != null)
            {
                // Only a non-empty reason is sent to the reviver as a message.
                if (reject.Length > 0) VgNet.ToPeer(sender, "VG_Message", VgNet.Pkg(reject));
                return;
            }

            long targetPlayerId = target.GetLong(ZDOVars.s_playerID, 0L);
            // A helpless but not downed target is revived by the server itself, and no RpcRevived
            // is sent.
            if (!IsDowned(target) && VgServer.HelplessForModules(targetPlayerId))
            {
                VgServer.ReviveFromTorpor28(targetPlayerId, sender, reviver.Name ?? "");
                return;
            }
            // Records the approval, then tells the target's owner, whose client applies it through
            // Resolve.
            VgServer.NoteReviveApproved(target.GetLong(ZDOVars.s_playerID, 0L), sender);
            VgNet.ToPeer(target.GetOwner(), RpcRevived, VgNet.Pkg(sender, reviver.Name ?? ""));
        }

        private static void OnRevived(long sender, ZPackage pkg)
        {
            long byUid = pkg.ReadLong();
            string byName = pkg.ReadString();
            var p = Player.m_localPlayer;
            // A late approval is ignored when there is no local player, the player is no longer
            // downed, or is dead.
            if (p == null || !_active) return;
            if (p.IsDead()) return;
            _revivedPending = true;
            _revivedByUid = byUid;
            _revivedBy = byName;
            // Resolves at once instead of waiting for the next frame.
            ClientUpdate(p);
        }

        private static void OnServerLog(long sender, ZPackage pkg)
        {
            string what = pkg.ReadString();
            string detail = pkg.ReadString();
            var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            // The packet is fully read first; AllowLogReport may then drop the report for this
            // sender under the "downed-log" key.
            if (!VgServer.AllowLogReport(sender, "downed-log")) return;

            var reporter = VgServer.OnlineForModules().FirstOrDefault(x => x.Uid == sender);
            // Falls back to the sender id, formatted with the invariant culture, when the reporter
            // is not online.
            string name = (reporter != null ? reporter.Name : null) ?? sender.ToString(CultureInfo.InvariantCulture);
            Plugin.Log.LogInfo("Downed: " + name + " " + what
                + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")")
                + " at (" + pos.x.ToString("0") + "," + pos.y.ToString("0") + "," + pos.z.ToString("0") + ").");
            // Tab-separated line: UTC timestamp, "downed", name(playerId), what, detail and the
            // rounded position.
            VgServer.LogForModules(System.FormattableString.Invariant(
                $"{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\tdowned\t{name}({(reporter != null ? reporter.PlayerId : 0L)})\t{what}\t{detail}\t{pos.x:0},{pos.y:0},{pos.z:0}"));
        }

        // Server tick: nothing to do here.
        internal static void ServerTick()
        {
        }

        // ---------- HUD ----------
        internal static void OnGUI()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;

            // The bosses HUD is drawn from here too, and a failure there is caught so the downed
            // HUD still draws.
            try { VgBosses.OnGUI(); } catch { }

            if (_box == null)
                _box = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            if (_tag == null)
                _tag = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(1f, 0.35f, 0.3f) } };

            // Our own timer.
            if (_active)
            {
                string t = LocalRemainingSeconds.ToString("0");
                // A 340-wide box centred across the screen, a quarter of the way down.
                GUI.Label(new Rect(Screen.width / 2f - 170f, Screen.height * 0.25f, 340f, 34f), VgText.L("$vg_hud_downed_timer", t), _box);
            }

            // Everyone else downed nearby: a mark with the remaining seconds.
            var cam = GameCamera.instance != null ? GameCamera.instance.m_camera : null;
            if (cam != null)
            {
                foreach (var other in Player.GetAllPlayers())
                {
                    if (other == null || ReferenceEquals(other, p) || other.IsDead()) continue;
                    if (!IsDowned(other)) continue;
                    // Tags only for players within 40 units of the camera.
                    if (Vector3.Distance(cam.transform.position, other.transform.position) > 40f) continue;
                    Vector3 sp = cam.WorldToScreenPoint(other.GetTopPoint() + Vector3.up * 0.4f);
                    // Points with z at or below 0 are behind the camera.
                    if (sp.z <= 0f) continue;
                    string mark = VgText.L("$vg_hud_downed_tag", RemainingSeconds(other).ToString("0"));
                    // WorldToScreenPoint counts y from the bottom, GUI from the top, so y is
                    // flipped.
                    GUI.Label(new Rect(sp.x - 80, Screen.height - sp.y - 12, 160, 24), mark, _tag);
                }
            }

            // Reviving progress bar.
            if (!_reviveTarget.IsNone() && !_reviveSent)
            {
                // Share of the hold done: 1 s of a 2 s hold gives 0.5, shown as "50".
                float frac = Mathf.Clamp01((Time.time - _reviveHoldBegan) / ReviveHoldSeconds);
                var r = new Rect(Screen.width / 2f - 150f, Screen.height * 0.70f, 300f, 34f);
                GUI.Box(r, "");
                // Inner box inset 2 px, with its width scaled by the share done.
                GUI.Box(new Rect(r.x + 2, r.y + 2, (r.width - 4) * frac, r.height - 4), "");
                GUI.Label(r, VgText.L("$vg_hud_downed_reviving", (frac * 100f).ToString("0")), _box);
            }
        }

        // Hover suffix for the downed player (whatever can be done to them).
        internal static string HoverSuffix(Player target)
        {
            // Players who are not downed get no suffix.
            if (!IsDowned(target)) return "";
            string s = VgText.L("$vg_hover_downed_tag");
            var me = Player.m_localPlayer;
            // The downed player sees only the tag on themselves.
            if (me == null || ReferenceEquals(me, target)) return s;
            // A vampire looking at a downed vampire sees the revive cost; a non-vampire holding
            // VG_WoodenStake sees the stake hint.
            if (VgState.IsVampire(me) && VgState.IsVampire(target))
                s += VgText.L("$vg_hover_downed_revive", VgConfig9.ReviveBloodCost.Value.ToString("0"));
            else if (!VgState.IsVampire(me) && VgItems.Is(me.GetRightItem(), "VG_WoodenStake"))
                s += VgText.L("$vg_hover_downed_stake");
            return s;
        }

        internal static void Reset()
        {
            // Clears the static fields only; the ZDO key and the status effect are left as they
            // are.
            _active = false;
            _until = 0L;
            _cause = "";
            _revivedPending = false;
            _revivedBy = "";
            _revivedByUid = 0L;
            _reviveTarget = ZDOID.None;
            _reviveSent = false;
        }
    }

    // Hover names on a downed player get the downed suffix.
    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    internal static class DownedHoverPatch
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            // Empty hover names are left empty.
            if (string.IsNullOrEmpty(__result)) return;
            try
            {
                // Errors are caught so the hover name still shows.
                __result += DownedModule.HoverSuffix(__instance);
            }
            catch { }
        }
    }

    // Logout is blocked while downed.
    [HarmonyPatch(typeof(global::Game), nameof(global::Game.Logout))]
    internal static class DownedLogoutPatch
    {
        private static bool Prefix()
        {
            // Returning false from this Harmony prefix skips Game.Logout.
            if (!DownedModule.LocalDowned) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$vg_msg_downed_no_logout");
            return false; // block the logout
        }
    }
}
