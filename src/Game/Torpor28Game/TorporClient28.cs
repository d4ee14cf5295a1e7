/*
 * Client side of torpor. Each update records the local ash tier. Once a second it checks whether
 * the blood is spent and, if so, asks the server for torpor. It also drives any pending resume.
 * BeginResume starts a resume that may teleport onto a coffin spot once, then waits until
 * Torpor28.CheckSpot stops answering Wait. The player is then either moved to the mist destination
 * or left in place, and the outcome is reported to the server. A Harmony prefix keeps the
 * inventory shut while in torpor, while staked, or in a frenzy that forbids it.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ZaltaVel.Game.Downed;
using ZaltaVel.Game.Hud;
using ZaltaVel.Logic;
namespace ZaltaVel.Game.Torpor28Game
{
    /// <summary>P-VAMP-28 client side of torpor: the hunger path, the resume, the inventory block.</summary>
    internal static class TorporClient28
    {
        private static float _nextHunger;           // when to look at the hunger again
        private static bool _resuming;
        private static bool _haveSpot;
        private static Vector3 _spot;
        private static float _resumeBegan;
        /// <summary>
        /// Limits each resume to a single move onto the coffin spot.
        /// </summary>
        private static bool _movedToSpot;

        /// <summary>
        /// _haveSpot and _spot are left as they are; BeginResume sets them afresh.
        /// </summary>
        internal static void Reset() { _nextHunger = 0f; _resuming = false; _movedToSpot = false; }

        internal static void OnWoke() { _resuming = false; }

        /// <summary>Called from the local player's Update.</summary>
        internal static void ClientUpdate(Player p)
        {
            if (p == null) return;
            // LastTier keeps the last tier seen while the player was a vampire with a valid
            // generation, so it survives leaving that state.
            if (VgState.IsVampire(p) && GenerationRules.IsValid(VgClient.Generation))
                LastTier = VgClient.LocalAshTier;
            UpdateHunger(p);
            if (_resuming) UpdateResume(p);
        }

        // ------------------------------------------------------------- hunger

        private static void UpdateHunger(Player p)
        {
            if (Time.time < _nextHunger) return;
            _nextHunger = Time.time + 1f;

            object v = VzReader.Controller();
            if (v == null) return;
            // Both the controller's flag and VgState must agree that the player is a vampire.
            bool isVamp = VzReader.IsActiveVampire(v);
            float blood = VzReader.Blood(v);
            bool takenAlready = VgClient.InTorpor || VgHunt.Staked;

            // The third argument is true only for a non-negative blood reading.
            if (!Torpor28.HungerTorpor(isVamp && VgState.IsVampire(p), blood, blood >= 0f,
                takenAlready, p.IsDead(), DownedModule.LocalDowned, VgMist.Active)) return;

            _nextHunger = Time.time + 5f;                     // give the server a moment first
            VgNet.ToServer("VG_HungerTorpor", VgNet.Pkg());
            Plugin.Log.LogInfo("Hunger: the blood is gone; torpor requested.");
        }

        // ------------------------------------------------------------- resume

        internal static void BeginResume(Player p, bool haveSpot, Vector3 spot)
        {
            _resuming = true;
            _haveSpot = haveSpot;
            _spot = spot;
            _resumeBegan = Time.time;
            _movedToSpot = false;
        }

        private static void UpdateResume(Player p)
        {
            // The resume ends quietly if the player died or is neither in torpor nor staked any
            // more.
            if (p.IsDead() || (!VgClient.InTorpor && !VgHunt.Staked)) { _resuming = false; return; }
            if (p.IsTeleporting()) return;          // let a teleport finish first

            // Without a coffin spot, the ground check is made where the player stands.
            Vector3 ground = _haveSpot ? _spot : p.transform.position;

            // If the coffin is far away, move onto it once and try again when it is near.
            if (_haveSpot && !_movedToSpot && Vector3.Distance(p.transform.position, _spot) > 3f
                && ZoneSystem.instance != null)
            {
                // Set before teleporting, so the move is never repeated; later updates wait while
                // IsTeleporting holds and then check the spot.
                _movedToSpot = true;
                Teleport(p, _spot);
                return;
            }

            ZoneSystem zs = ZoneSystem.instance;
            bool zoneReady = zs != null && zs.IsZoneLoaded(ground);
            // Height is read only from a loaded zone; otherwise 0 is passed together with
            // zoneReady false.
            float terrain = zoneReady ? zs.GetGroundHeight(ground) : 0f;

            Torpor28.ResumeSpot verdict;
            string why;
            // The time since BeginResume is passed along with the player's height and the ground
            // height.
            verdict = Torpor28.CheckSpot(true, zoneReady, Time.time - _resumeBegan,
                p.transform.position.y, terrain, out why);
            if (verdict == Torpor28.ResumeSpot.Wait) return;

            // Any verdict other than Wait ends the resume, so what follows runs at most once per
            // BeginResume.
            _resuming = false;

            if (verdict == Torpor28.ResumeSpot.Coffin)
            {
                string where2;
                // The destination comes from VgMist, not from _spot.
                Vector3 dest = VgMist.Destination(p, out where2);
                Teleport(p, dest);
                VgClient.Show("$vg_msg_p28_torpor_resumed_coffin");
                Report(p, "coffin (" + where2 + ")", why, dest);
            }
            else
            {
                // Resume where you are.
                Report(p, "here", "", p.transform.position);
            }
        }

        /// <summary>Teleport with the mist kept out of it.</summary>
        private static void Teleport(Player p, Vector3 pos)
        {
            // The flag is raised around the teleport and cleared in finally, even if TeleportTo
            // throws.
            VgMist.OwnTeleport = true;
            try { p.TeleportTo(pos, p.transform.rotation, true); }
            catch (Exception ex) { Plugin.Log.LogWarning("Torpor resume: teleport failed (" + ex.Message + ")."); }
            finally { VgMist.OwnTeleport = false; }
        }

        private static void Report(Player p, string outcome, string reason, Vector3 pos)
        {
            // A null reason is sent as an empty string, and the position as three floats.
            VgNet.ToServer("VG_TorporResumeLog",
                VgNet.Pkg(outcome, reason ?? "", pos.x, pos.y, pos.z));
        }

        /// <summary>
        /// Starts at Ash until a tier has been seen.
        /// </summary>
        internal static AshTier LastTier = AshTier.Ash;
    }

    /// <summary>Blocks the inventory (and with it crafting, building, armour) while asleep or not yet up.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryBlockPatch28
    {
        // 800: ahead of the other open guards, so only this message shows.
        [HarmonyPriority(800)]
        private static bool Prefix()
        {
            // With no local player, the inventory opens as usual.
            if (Player.m_localPlayer == null) return true;
            // Torpor and staking are checked before frenzy, so their message is the one shown.
            if (VgClient.InTorpor || VgHunt.Staked)
            { VgClient.Show("$vg_msg_p28_no_inventory"); return false; }
            if (FrenzyClient28.Active && !Frenzy28.Allowed(FrenzyAction.Inventory))
            { VgClient.Show("$vg_msg_p28_frenzy_blocked"); return false; }
            return true;
        }
    }
}
