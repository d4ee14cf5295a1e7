/*
 * Runs the local player's Mist state, in which the player is hidden, kept at one health point or
 * more, and carried to a spawn point. A manual escape is checked locally, sent to the server, and
 * started only when OnEscapeReply gets an approval; a return from death applies the configured
 * penalties at once. Both paths go through Begin, which stores the destination and health to
 * restore in static fields and starts a timed travel phase. Update, called each frame, teleports
 * when travel ends and calls End once the teleport finishes. It also hides other players whose ZDO
 * carries the vg_mist flag that the owner sets in Begin and clears in End.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// Mist escape and return.
    ///
    /// While in Mist the player is hidden and kept above one health point. Entering may be denied.
    internal static class VgMist
    {
        /// <summary>
        /// Set true only during the TeleportTo call in Update; the finally block clears it even if
        /// that call throws.
        /// </summary>
        internal static bool OwnTeleport;
        /// <summary>
        /// With a 60 s window and a return reform at time 100, this reads true until time 160.
        /// </summary>
        internal static bool ReturnedRecently
        {
            get { return Time.time - _lastReturnReform < VgConfig5.MistReturnRepeatWindowSeconds.Value; }
        }
        internal static bool Active { get; private set; }
        static int _phase;                    // 0 none, 1 travelling, 2 restoring
        /// <summary>
        /// Time.time at which the travel phase tries to teleport.
        /// </summary>
        static float _travelEnd;
        /// <summary>
        /// Health given back on reform or abort, clamped to between 1 and max health there.
        /// </summary>
        static float _healthAfter;
        static float _nextPuff;
        /// <summary>
        /// Starts far in the past so ReturnedRecently is false before any return has reformed.
        /// </summary>
        static float _lastReturnReform = -10000f;
        /// <summary>
        /// Set by Begin; End reads it to decide whether a reform counts toward the return window.
        /// </summary>
        static bool _isReturn;

        /// <summary>
        /// Clears the active flag, the phase and the remote hide set only; timers, visibility and
        /// the vg_mist ZDO flag are left as they are.
        /// </summary>
        internal static void Reset()
        {
            Active = false;
            _phase = 0;
            HiddenRemote.Clear();
        }

        // --- manual escape request ---------------------------------------
        internal static void RequestEscape(Player p)
        {
            var s = VgConfig5.S;
            // A local check only; the escape starts when the server's reply in OnEscapeReply is an
            // approval.
            var why = MistRules.CanEscape(VgState.IsVampire(p), p.IsDead(), p.GetHealth(), p.GetMaxHealth(),
                s.MistEscapeHealthFraction, VgHunt.EscapeBlocked(p), 0, 0, Active, VgHunt.HolyExposed(p), Downed.DownedModule.LocalDowned);
            if (why != MistEscapeCheck.Ok)
            {
                VgClient.Show(Explain(why));
                return;
            }

            // Preview only checks whether the grave step would let Mist go ahead; nothing is taken
            // from the player until the reply arrives.
            var grave = VgMistGrave.Preview(p, isReturn: false);
            if (!MistGraveRules.MistProceeds(grave))
            {
                VgClient.Show(MistGraveRules.Message(grave));
                return;
            }

            // Sends current and max health for the server's own check.
            VgNet.ToServer("VG_MistEscapeRequest", VgNet.Pkg(p.GetHealth(), p.GetMaxHealth()));
        }

        /// <summary>
        /// A value with no case of its own, Ok included, falls to the generic message.
        /// </summary>
        internal static string Explain(MistEscapeCheck c)
        {
            switch (c)
            {
                case MistEscapeCheck.HealthTooHigh: return VgLang.T("$vg_reason_mist_not_hurt");
                case MistEscapeCheck.EscapeBlocked: return VgLang.T("$vg_reason_mist_blocked");
                case MistEscapeCheck.OnCooldown:    return VgLang.T("$vg_reason_mist_not_ready");
                case MistEscapeCheck.HolyExposure:  return VgLang.T("$vg_reason_ability_holy_blocks");
                case MistEscapeCheck.NotVampire:    return VgLang.T("$vg_reason_ability_only_vampire");
                case MistEscapeCheck.Downed:        return VgLang.T("$vg_reason_mist_downed");
                default:                            return VgLang.T("$vg_reason_client_cannot_now");
            }
        }

        internal static void OnEscapeReply(long sender, ZPackage pkg)
        {
            // Reads the flag, then the reason string, so the reply must be written in that order.
            bool ok = pkg.ReadBool();
            string why = pkg.ReadString();
            var p = Player.m_localPlayer;
            if (!ok)
            {
                VgClient.Show(VgText.Resolve(why));
                return;
            }
            // State is checked again because it can change between request and reply, for example
            // by dying or entering Mist another way.
            if (p == null || p.IsDead() || Active || Downed.DownedModule.LocalDowned) return;

            // Portal-blocked items cannot cross into Mist, so they are taken first.
            var taken = VgMistGrave.Apply(p, isReturn: false);
            if (MistGraveRules.AsksRefund(taken, isReturn: false)) VgMistRefund24.Request("grave for portal-blocked items could not be made");
            if (!MistGraveRules.MistProceeds(taken)) return;

            // An escape keeps the current health as the health restored on reform.
            Begin(p, p.GetHealth(), isReturn: false, cause: "escape");
        }

        // --- return from death -------------------------------------------
        internal static void BeginReturn(Player p, string cause)
        {
            var s = VgConfig5.S;

            // Restore as much as the settings allow, then enter Mist.
            p.SetHealth(1f);
            ClearHarmfulEffects(p);

            if (s.MistReturnAppliesBloodPenalty)
            {
                // Each penalty step has its own try, so one that fails logs a warning without
                // stopping the rest or the entry into Mist.
                try { Vampirizm.Core.VampireController.Ensure(p).OnDeath(); }
                catch (Exception e) { Plugin.Log.LogWarning("Blood penalty failed: " + e.Message); }
            }
            if (s.MistReturnAppliesSkillLoss)
            {
                try { p.m_skills?.OnDeath(); }
                catch (Exception e) { Plugin.Log.LogWarning("Skill loss failed: " + e.Message); }
            }
            if (!s.MistReturnKeepsInventory)
            {
                try { p.CreateTombStone(); }
                catch (Exception e) { Plugin.Log.LogWarning("Grave failed: " + e.Message); }
            }

            // Unlike an escape, the grave result is ignored here and Mist always begins.
            VgMistGrave.Apply(p, isReturn: true);

            Begin(p, MistRules.ReturnHealth(p.GetMaxHealth(), s.MistReturnHealthFraction), isReturn: true, cause: cause);
        }

        static void ClearHarmfulEffects(Player p)
        {
            // Each name is hashed with GetStableHashCode, and an effect is removed only if the
            // player has it.
            var names = new[] { "Burning", "Poison", "Spirit", "Frost", "Lightning", "Smoked", "Tared" };
            foreach (var n in names)
            {
                int h = n.GetStableHashCode();
                if (p.GetSEMan().HaveStatusEffect(h)) p.GetSEMan().RemoveStatusEffect(h, true);
            }
        }

        // --- shared entry ------------------------------------------------
        static void Begin(Player p, float healthAfter, bool isReturn, string cause)
        {
            var s = VgConfig5.S;
            string kind;
            // Destination and current facing are stored for the teleport that Update makes when
            // travel ends.
            _dest = Destination(p, out kind);
            _destRot = p.transform.rotation;

            float dist = Vector3.Distance(p.transform.position, _dest);
            float dur = MistRules.TravelSeconds(dist, s.MistTravelSpeed, s.MistMinTravelSeconds, s.MistMaxTravelSeconds);

            Active = true;
            _phase = 1;
            _isReturn = isReturn;
            _healthAfter = healthAfter;
            _travelEnd = Time.time + dur;
            // Zero makes the first travel frame in Update puff at once.
            _nextPuff = 0f;
            var z = VgState.Zdo(p);
            // Only the owner writes the flag; other clients read it in UpdateRemote.
            if (z != null && p.m_nview.IsOwner()) z.Set("vg_mist", true);

            SetVisible(p, false);
            Puff(p.transform.position);
            VgBloodSense.Stop(p, null);
            VgHunt.EndVampirizmAbilities(p);
            VgEffects5.Toggle(p, VgEffects5.MistSE, VgEffects5.MistHash, true);

            VgClient.Show(isReturn ? VgLang.T("$vg_msg_mist_dissolve") : VgLang.T("$vg_msg_mist_escape"));
            // Only a return is logged to the server, with its cause, position and destination
            // kind.
            if (isReturn) VgNet.ToServer("VG_MistReturnLog", VgNet.Pkg(cause ?? "", p.transform.position.x, p.transform.position.y, p.transform.position.z, kind));
            Plugin.Log.LogInfo($"Mist {(isReturn ? "Return" : "Escape")}: {dist:0} m to {kind}, {dur:0.0} s.");
        }

        // --- destination -------------------------------------------------
        internal static Vector3 Destination(Player p, out string kind)
        {
            var prof = global::Game.instance?.GetPlayerProfile();
            if (prof != null && prof.HaveCustomSpawnPoint())
            {
                var sp = prof.GetCustomSpawnPoint();
                bool coffin = false, any = false;
                // Beds within 2 m of the spawn point decide only the kind label; the returned
                // point is the spawn point raised 0.5 m in every case.
                foreach (var c in Physics.OverlapSphere(sp, 2f))
                {
                    var bed = c != null ? c.GetComponentInParent<Bed>() : null;
                    if (bed == null) continue;
                    any = true;
                    if (bed.GetComponent<Vampirizm.Building.CoffinBed>() != null) coffin = true;
                }
                var dest = MistRules.PickDestination(true, coffin);
                kind = dest == MistRules.Destination.Coffin ? "coffin" : any ? "bed" : "custom spawn point (bed or coffin not loaded)";
                return sp + Vector3.up * 0.5f;
            }
            kind = "world spawn";
            // Fallback order: start location icon raised 2 m, then the profile's original spawn
            // point, then 50 m above the world origin when that point is zero.
            if (ZoneSystem.instance != null && global::Game.instance != null &&
                ZoneSystem.instance.GetLocationIcon(global::Game.instance.m_StartLocation, out var pos))
                return pos + Vector3.up * 2f;
            return PlayerProfile.m_originalSpawnPoint != Vector3.zero ? PlayerProfile.m_originalSpawnPoint : Vector3.up * 50f;
        }

        // --- per-frame ---------------------------------------------------
        internal static void Update(Player p)
        {
            // Remote players are handled each frame even while the local player is not in Mist.
            UpdateRemote(p);
            if (!Active || p == null) return;
            // A death while in Mist ends it without reform.
            if (p.IsDead()) { End(p, false); return; }     // never chain-die inside the mod
            // Keeps the player alive during travel.
            if (p.GetHealth() < 1f) p.SetHealth(1f);

            if (_phase == 1)
            {
                // One puff every 2 seconds while travelling.
                if (Time.time >= _nextPuff) { _nextPuff = Time.time + 2f; Puff(p.transform.position); }

                if (Time.time >= _travelEnd)
                {
                    OwnTeleport = true;
                    bool ok;
                    // If TeleportTo returns false the phase stays at 1, and since _travelEnd has
                    // passed the teleport is tried again next frame.
                    try { ok = p.TeleportTo(_dest, _destRot, distantTeleport: true); }
                    finally { OwnTeleport = false; }
                    if (ok) _phase = 2;
                }
            }
            else if (_phase == 2 && !p.IsTeleporting())
            {
                End(p, true);
            }
        }

        /// <summary>
        /// Both outcomes clear the flag, effect and hiding; only a reform records timing, restores
        /// health and shows the message.
        /// </summary>
        static void End(Player p, bool reform)
        {
            Active = false;
            _phase = 0;
            var z = VgState.Zdo(p);
            if (z != null && p.m_nview.IsOwner()) z.Set("vg_mist", false);
            SetVisible(p, true);
            VgEffects5.Toggle(p, VgEffects5.MistSE, VgEffects5.MistHash, false);

            if (!reform) return;

            // The limit is measured on reform, not on trigger, so that a trigger which is then
            // refused for another reason cannot lock returns out.
            if (_isReturn) _lastReturnReform = Time.time;

            // With _healthAfter 0.4 and max 100 this gives 1; with 250 it gives 100.
            p.SetHealth(Mathf.Clamp(_healthAfter, 1f, p.GetMaxHealth()));
            Puff(p.transform.position);
            VgClient.Show(VgLang.T("$vg_msg_mist_reform"));
        }

        /// Leaves Mist without the reform message.
        /// Death is never chained from here.
        internal static void Abort(Player p)
        {
            // Goes through End without reform, so an aborted return does not update
            // _lastReturnReform or count toward ReturnedRecently.
            if (!Active || p == null) return;
            End(p, reform: false);
            p.SetHealth(Mathf.Clamp(_healthAfter, 1f, p.GetMaxHealth()));
            Puff(p.transform.position);
        }

        static void SetVisible(Player p, bool visible)
        {
            // Exceptions are swallowed, so a failed change leaves visibility as it was without
            // notice.
            try { if (p.m_visual != null) p.m_visual.SetActive(visible); } catch { }
        }

        // --- remote players ----------------------------------------------
        static readonly HashSet<ZDOID> HiddenRemote = new HashSet<ZDOID>();

        /// <summary>
        /// HiddenRemote holds the ZDO ids of other players this client has hidden, so each is shown
        /// again once the flag clears.
        /// </summary>
        static void UpdateRemote(Player self)
        {
            foreach (var other in Player.GetAllPlayers())
            {
                if (other == null || other == self) continue;
                var z = VgState.Zdo(other);
                if (z == null) continue;
                bool inMist = z.GetBool("vg_mist", false);
                var id = z.m_uid;
                bool wasHidden = HiddenRemote.Contains(id);
                bool visible = other.m_visual != null && other.m_visual.activeSelf;

                // Hides again when the visual was turned back on while the flag is still set; the
                // puff plays only on the first hide.
                if (inMist && (!wasHidden || visible))
                {
                    if (!wasHidden) Puff(other.transform.position);
                    HiddenRemote.Add(id);
                    SetVisible(other, false);
                }
                else if (!inMist && wasHidden)
                {
                    HiddenRemote.Remove(id);
                    // A dead body stays hidden.
                    if (!other.IsDead()) SetVisible(other, true);
                    Puff(other.transform.position);
                }
                else if (inMist && (Time.frameCount % 120 == 0))
                {
                    // While a remote player stays in Mist, a puff plays on every 120th frame.
                    Puff(other.transform.position);
                }
            }
        }

        // --- effect ------------------------------------------------------
        static GameObject _puff;
        /// <summary>
        /// The search runs once, as soon as ZNetScene exists; if no candidate qualifies, _puff
        /// stays null and Puff does nothing after that.
        /// </summary>
        static bool _puffSearched;

        // Tried in order; networked prefabs are skipped.
        static readonly string[] PuffCandidates = { "vfx_odin_despawn", "vfx_prespawn", "vfx_spawn" };

        static void Puff(Vector3 pos)
        {
            try
            {
                if (!_puffSearched && ZNetScene.instance != null)
                {
                    _puffSearched = true;
                    foreach (var name in PuffCandidates)
                    {
                        var pf = ZNetScene.instance.GetPrefab(name);
                        if (pf != null && pf.GetComponent<ZNetView>() == null) { _puff = pf; Plugin.Log.LogInfo("Mist effect: " + name); break; }
                    }
                }
                // Each spawned effect is destroyed after 6 seconds.
                if (_puff != null) UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(_puff, pos + Vector3.up, Quaternion.identity), 6f);
            }
            catch { }
        }

        /// <summary>
        /// Written by Begin and read when Update teleports.
        /// </summary>
        static Vector3 _dest;
        static Quaternion _destRot;
    }
}
