/*
 * Binds admin-only lineage settings and a local call key, defines a status effect that scales
 * attack damage and health regeneration, and runs the client side of sire and fledgling ties.
 * Three server packages drive the state: a fledgling list replaces the minimap pins and the names
 * the call key cycles through, a sire-state package sets the near flag and the sire's call pin,
 * and a share package adds blood to the local vampire. ClientTick, run each frame for the local
 * player, reads the call key, turns the near-sire effect on or off from that flag, and drops the
 * fledgling list once it is more than six seconds old.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Core;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-37 5.2 & 5.4: sire & fledgling ties — the sire's share of a fledgling's feed, the
    /// near-sire boost and the sire's call.
    /// </summary>
    internal static class VgConfig37S
    {
        /// <summary>
        /// Each entry's bounds are set in Bind; Share is a fraction, the two distances are in
        /// metres and CallMinutes is in real minutes.
        /// </summary>
        internal static ConfigEntry<float> Share, Near, Boost, Arrive, CallMinutes;
        internal static ConfigEntry<KeyCode> CallKey;

        /// <summary>
        /// Wraps the text and an optional range in a description flagged admin-only for the
        /// configuration manager; a null range leaves the value unbounded.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            Share = cfg.Bind("Lineage", "SireBloodShare", 0.1f,
                Admin("P-VAMP-37 5.3: share of a fledgling's feed the sire gets too (0.1 = 10 %), while both are online.",
                    new AcceptableValueRange<float>(0f, 1f)));
            Near = cfg.Bind("Lineage", "NearSireMeters", 30f, Admin("P-VAMP-37 5.4: a fledgling this close to their sire gets the boost.", new AcceptableValueRange<float>(1f, 200f)));
            Boost = cfg.Bind("Lineage", "NearSireBoost", 1.1f,
                Admin("P-VAMP-37 5.4: damage and health regeneration near the sire (1.1 = +10 %).", new AcceptableValueRange<float>(1f, 3f)));
            Arrive = cfg.Bind("Lineage", "CallArriveMeters", 10f, Admin("P-VAMP-37 5.2: a call ends when the fledgling is this close.", new AcceptableValueRange<float>(1f, 100f)));
            CallMinutes = cfg.Bind("Lineage", "CallMinutes", 10f, Admin("P-VAMP-37 5.2: a call lasts at most this long (real minutes).", new AcceptableValueRange<float>(0.5f, 120f)));
            // The key entry uses a plain description, so unlike the others it is not admin-only;
            // with None, ClientTick never polls for a key.
            CallKey = cfg.Bind("Keys", "CallFledglings", KeyCode.None, "P-VAMP-37 5.2: key for a sire to call every online fledgling (local). None = no key; vg call <player> always works.");
        }
    }

    /// <summary>
    /// Both hooks apply the same factor, which Sire37.Boost derives from the configured boost; the
    /// effect only changes numbers while the player carries it.
    /// </summary>
    internal sealed class SE_VgSireNear : StatusEffect
    {
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            float boost = Sire37.Boost(true, VgConfig37S.Boost.Value);
            // A factor of exactly 1 or a null hit leaves the damage untouched.
            if (hitData != null && boost != 1f) hitData.m_damage.Modify(boost);
        }

        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            // Multiplies rather than assigns, so other effects' multipliers combine with it: 1.1
            // over an existing 0.5 gives 0.55.
            regenMultiplier *= Sire37.Boost(true, VgConfig37S.Boost.Value);
        }
    }

    internal static class Sire37Client
    {
        internal const string SeName = "VG_SireNearSE";
        /// <summary>
        /// The stable hash of the effect name is what VgEffects5.Toggle uses to find the effect on
        /// the player.
        /// </summary>
        private static readonly int SeHash = SeName.GetStableHashCode();
        private static StatusEffect _se;
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        private static Minimap.PinData _callPin;
        private static bool _near;

        /// <summary>
        /// Must run before the effect can ever show: until it does, _se stays null and ClientTick
        /// skips the toggle. A ttl of 0 gives the effect no timer, so it stays until toggled off.
        /// </summary>
        internal static void Install()
        {
            var se = ScriptableObject.CreateInstance<SE_VgSireNear>();
            se.name = SeName;
            se.m_name = "$vg_se_p37_sire_near";
            se.m_tooltip = "$vg_se_p37_sire_near_tip";
            se.m_ttl = 0f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            _se = se;
        }

        // P-VAMP-37 5.2: the sire's call, console or key.
        internal static void Call(string name) => VgNet.ToServer("VG_CallFledgling", VgNet.Pkg(name ?? ""));

        internal static void ClientTick(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            KeyCode key = VgConfig37S.CallKey?.Value ?? KeyCode.None;
            // TakeInput keeps the key inert while typing or in menus. A press first tries
            // CallShown; only when no fledgling name is on show does it send a call with an empty
            // name.
            if (key != KeyCode.None && Input.GetKeyDown(key) && VgInput.TakeInput() && !CallShown()) Call("");
            // Re-evaluated every tick, so the effect drops as soon as the server reports the sire
            // is not near or the player stops being a vampire.
            if (_se != null) VgEffects5.Toggle(p, _se, SeHash, _near && VgState.IsVampire(p));
            ClearStalePins();
        }

        /// <summary>
        /// Names from the last fledgling package, in package order. The timestamp starts at -999 so
        /// the list reads as very old before any package arrives, and _index38 is the cycling
        /// position for the call key.
        /// </summary>
        private static readonly List<string> Names38 = new List<string>();
        private static float _namesAt38 = -999f;
        private static int _index38;
        internal static int FledglingCount => Names38.Count;

        internal static string ShownFledgling(bool isVampire)
        {
            // CallCycle38 decides from the vampire flag, the name count and the list's age whether
            // a name is on show, then maps the stored index into range.
            if (!CallCycle38.Show(isVampire, Names38.Count, Time.time - _namesAt38)) return null;
            return Names38[CallCycle38.Current(_index38, Names38.Count)];
        }

        internal static bool CallShown()
        {
            Player p = Player.m_localPlayer;
            string name = ShownFledgling(p != null && VgState.IsVampire(p));
            if (name == null) return false;
            Call(name);
            // Advancing after each call makes the next press call the next listed fledgling.
            _index38 = CallCycle38.Next(_index38, Names38.Count);
            return true;
        }

        /// <summary>P-VAMP-37 5.2: the fledglings online as minimap pins.</summary>
        internal static void OnFledglings(long sender, ZPackage pkg)
        {
            // Package layout is an int count followed by that many name and position pairs, with
            // the count capped at 64. Old pins are removed first so each package replaces the
            // previous list; names are kept even without a minimap, but pins are only added when
            // one exists.
            Minimap mm = Minimap.instance;
            foreach (Minimap.PinData pin in Pins) mm?.RemovePin(pin);
            Pins.Clear();
            Names38.Clear();
            // This timestamp feeds both the six-second staleness check and the age passed to
            // CallCycle38.
            _namesAt38 = Time.time;
            int n = Math.Min(pkg.ReadInt(), 64);
            for (int i = 0; i < n; i++)
            {
                string name = pkg.ReadString();
                Vector3 pos = pkg.ReadVector3();
                Names38.Add(name);
                if (mm != null) Pins.Add(mm.AddPin(pos, Minimap.PinType.Icon3, VgText.L("$vg_name_p37_fledgling_pin", name), false, false));
            }
        }

        internal static void ClearStalePins()
        {
            // A list received at t = 100 survives until t passes 106. The names are cleared with
            // the pins, so FledglingCount falls to 0 and no name can be called.
            if (Pins.Count == 0 || Time.time - _namesAt38 <= 6f) return;
            Minimap mm = Minimap.instance;
            foreach (Minimap.PinData pin in Pins) mm?.RemovePin(pin);
            Pins.Clear();
            Names38.Clear();
        }

        internal static void OnSireState(long sender, ZPackage pkg)
        {
            // Layout is near flag, calling flag, position, then name. The near flag is stored
            // before the minimap check, so the near-sire effect still follows the server when
            // there is no minimap.
            _near = pkg.ReadBool();
            bool calling = pkg.ReadBool();
            Vector3 pos = pkg.ReadVector3();
            string name = pkg.ReadString();
            Minimap mm = Minimap.instance;
            if (mm == null) return;
            // The call pin is replaced on every package and simply removed when calling is false.
            if (_callPin != null) { mm.RemovePin(_callPin); _callPin = null; }
            if (calling) _callPin = mm.AddPin(pos, Minimap.PinType.Ping, VgText.L("$vg_name_p37_sire_call_pin", name), false, false);
        }

        internal static void OnShare(long sender, ZPackage pkg)
        {
            // Layout is a float amount followed by a string that is read and discarded.
            float blood = pkg.ReadSingle();
            pkg.ReadString();
            try
            {
                VampireController c = VampireController.Local;
                // Only a positive amount is added, and only while the local controller is an
                // active vampire; a failure in AddBlood is logged instead of thrown.
                if (c != null && c.IsActiveVampire && blood > 0f) c.AddBlood(blood);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Sire share: AddBlood failed: " + ex.Message); }
        }
    }
}
