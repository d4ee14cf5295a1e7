/*
 * Holds the client's copy of the demigod path state and draws the IMGUI panel for choosing a path.
 * OnState stores the server's mode, path, percent, remaining time and offer list, and
 * OnChooseReply re-enables the buttons and closes the panel when the choice succeeded. Open or
 * OpenAtLair prepares the panel, Update closes it on death, Escape or leaving the altar, and OnGUI
 * draws it. A clicked option goes to the server, through the lair message when the panel was
 * opened at a lair altar. Reset clears all of this shared static state, including the altar memo.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using Vampirizm.Core;
using Vampirizm.Hunts;

namespace ZaltaVel.Game.ClanPaths
{
    internal static class PathsClient24
    {
        /// <summary>
        /// False until the first OnState. Until then Percent reads 100 and VampirePath and
        /// MortalEir read false.
        /// </summary>
        private static bool _known;
        private static PathMode _mode;
        private static string _path = "";
        private static float _percent = 100f;
        /// <summary>
        /// The remaining seconds as sent by the server, paired with the local Time.time of receipt,
        /// so SecondsLeft can count down without new messages.
        /// </summary>
        private static double _leftAtReceipt;
        private static float _receivedAt;
        private static List<KeyValuePair<string, float>> _offer = new List<KeyValuePair<string, float>>();
        /// <summary>
        /// _fromAltar turns on Update's periodic blood-altar range check. Open sets it for both of
        /// its callers.
        /// </summary>
        private static bool _open, _fromAltar;
        private static bool _waiting;
        /// <summary>
        /// The Time.time at which Update next rechecks range. Checks happen at most once a second.
        /// </summary>
        private static float _nextAltarCheck;
        private static GUIStyle _box;
        private static GUIStyle _label;

        // Opened at a lair altar (Gift 77); the choice is sent with that altar's id.
        private static ZDOID _lairAltar = ZDOID.None;
        private static Vector3 _lairPos;

        internal static bool StateKnown { get { return _known; } }
        internal static PathMode Mode { get { return _mode; } }
        internal static string Path { get { return _path; } }
        internal static float Percent { get { return _known ? _percent : 100f; } }
        /// <summary>
        /// True only once state is known, a path is held, and the mode is Seatless, SeatHolder or
        /// Founder.
        /// </summary>
        internal static bool VampirePath { get { return _known && _path.Length > 0 && (_mode == PathMode.Seatless || _mode == PathMode.SeatHolder || _mode == PathMode.Founder); } }
        internal static bool MortalEir { get { return _known && _mode == PathMode.Mortal && _path == "Eir"; } }
        internal static bool PanelOpen { get { return _open; } }

        internal static void OnState(long sender, ZPackage pkg)
        {
            // The fields are read in a fixed order: int mode, string path, float percent, double
            // seconds left, then the offer string.
            _mode = (PathMode)pkg.ReadInt();
            _path = pkg.ReadString() ?? "";
            _percent = pkg.ReadSingle();
            _leftAtReceipt = pkg.ReadDouble();
            _offer = Paths24Rules.ParseOffer(pkg.ReadString());
            _receivedAt = Time.time;
            _known = true;
        }

        internal static void OnChooseReply(long sender, ZPackage pkg)
        {
            var ok = pkg.ReadBool();
            var message = pkg.ReadString();
            // Any reply re-enables the buttons. On failure the panel stays open so another option
            // can be picked.
            _waiting = false;
            if (!string.IsNullOrEmpty(message))
            {
                VgClient.Show(message);
            }

            if (ok)
            {
                _open = false;
            }
        }

        /// <summary>
        /// For example, 120 seconds left at receipt with 30 seconds of Time.time since gives 90.
        /// The value never goes below 0.
        /// </summary>
        private static double SecondsLeft { get { return Math.Max(0, _leftAtReceipt - (Time.time - _receivedAt)); } }

        internal static void Open(bool fromAltar)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (!NdInterop.Installed) { VgClient.Show(VgLang.T("$vg_msg_path_no_nd")); return; }
            if (!VgState.IsVampire(p)) { VgClient.Show(VgLang.T("$vg_msg_path_not_vampire")); return; }
            // Opened without an altar, as by command, a blood altar must already be within range.
            if (!fromAltar && !AltarNearLocal(p.transform.position)) { VgClient.Show(VgLang.T("$vg_msg_path_need_altar")); return; }
            _open = true;
            _fromAltar = true;
            // Clearing the lair altar makes a choice go through VG_PathChoose instead of the lair
            // message.
            _lairAltar = ZDOID.None;
            _waiting = false;
        }

        internal static void OpenAtLair(ZDOID altar, Vector3 altarPos)
        {
            // A None altar id is ignored, since the lair choice must carry a real id.
            if (Player.m_localPlayer == null || altar == ZDOID.None) return;
            if (!NdInterop.Installed) { VgClient.Show(VgLang.T("$vg_msg_path_no_nd")); return; }
            _open = true;
            _fromAltar = false;
            _lairAltar = altar;
            _lairPos = altarPos;
            _waiting = false;
        }

        internal static void Close()
        {
            _open = false;
            _waiting = false;
            _lairAltar = ZDOID.None;
        }

        internal static void Update(Player p)
        {
            if (!_open || p == null) return;
            // Death or Escape closes the panel at once, before any range check.
            if (p.IsDead() || Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            if (_fromAltar && Time.time >= _nextAltarCheck)
            {
                _nextAltarCheck = Time.time + 1f;
                if (!AltarNearLocal(p.transform.position)) Close();
            }
            else if (_lairAltar != ZDOID.None && Time.time >= _nextAltarCheck)
            {
                _nextAltarCheck = Time.time + 1f;
                // Lair panels use distance to the stored altar position, limited to 7, instead of
                // a piece scan.
                if (Vector3.Distance(p.transform.position, _lairPos) > 7f) Close();
            }
        }

        // One reusable scan buffer for the altar checks; it is cleared right away.
        private static readonly List<Piece> PieceScan = new List<Piece>();
        private static readonly RefMemo<GameObject, string, bool> AltarMemo = new RefMemo<GameObject, string, bool>();

        internal static bool AltarNearLocal(Vector3 pos)
        {
            try
            {
                // The shared buffer is cleared before the scan and again in finally, so a throw
                // mid-scan leaves no stale pieces behind.
                PieceScan.Clear();
                var r = VgConfig24B.AltarRange.Value;
                Piece.GetAllPiecesInRadius(pos, r, PieceScan);
                var prefab = VgConfig19.BloodAltarPrefab.Value;
                foreach (var piece in PieceScan)
                {
                    if (piece == null) continue;
                    if (GearRules.IsBloodAltar(Utils.GetPrefabName(piece.gameObject), prefab)) return true;
                }
                return false;
            }
            catch { return false; }
            finally { PieceScan.Clear(); }
        }

        // Memoised per object, as the crosshair path asks every frame; the configured altar
        // prefab is part of the key, so a changed config still answers the next call.
        internal static bool IsBloodAltar(GameObject go)
        {
            if (go == null || VgConfig19.BloodAltarPrefab == null) return false;
            var prefab = VgConfig19.BloodAltarPrefab.Value;
            bool cached;
            if (AltarMemo.TryGet(go, prefab, out cached)) return cached;
            // The name comes from the networked root when there is one, so a child part of an
            // altar matches. The memo is still keyed by the hovered object itself.
            var nv = go.GetComponentInParent<ZNetView>();
            var root = nv != null ? nv.gameObject : go;
            return AltarMemo.Set(go, prefab, GearRules.IsBloodAltar(Utils.GetPrefabName(root), prefab));
        }

        // True when Shift+use is already spoken for by Vampirizm's blood offering (with an
        // activity selected) or the Vampire Hunts menu.
        internal static bool ShiftUseIsVampirizms()
        {
            var offering = false;
            var hunts = false;
            // Each check has its own try, so a failure in one does not hide the other, and a
            // failed check counts as false.
            try { offering = OfferingOpen(); }
            catch { }
            try { hunts = HuntMenuOpen(); }
            catch { }
            return offering || hunts;
        }

        /// <summary>
        /// Not inlined, so Vampirizm's types are resolved only when this method is called, inside
        /// the caller's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool OfferingOpen()
        {
            var c = VampireController.Local;
            return c?.State?.Sacrifices?.ActiveRitual != null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool HuntMenuOpen()
        {
            return BloodHuntMenu.IsOpen;
        }

        internal static void OnGUI()
        {
            if (!_open) return;
            // The styles are created lazily here because GUI.skin is only available during OnGUI.
            if (_box == null) _box = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.UpperCenter, wordWrap = true };
            if (_label == null) _label = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true };

            var buttons = Mathf.Max(1, _offer.Count);
            // At least one row is reserved for the "none" label. For example, 3 offers give 150 +
            // 3 × 44 = 282 pixels of height.
            var h = 150f + buttons * 44f;
            var rect = new Rect(Screen.width / 2f - 220, Screen.height / 2f - h / 2, 440f, h);
            GUI.Box(rect, VgText.L("$vg_ui_path_title"), _box);

            var current = _path.Length > 0
                ? VgText.L("$vg_ui_path_current", DarkGifts35.Token(_path), Percent.ToString("0.#", CultureInfo.InvariantCulture))
                : VgText.L("$vg_ui_path_current_none");
            var left = SecondsLeft;
            // The wait text appears only while time remains and a path is held. Day length falls
            // back to 0 when there is no EnvMan.
            var wait = left > 0 && _path.Length > 0
                ? VgText.L("$vg_ui_path_wait", Paths24Rules.HoursText(left, EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 0))
                : "";
            GUI.Label(new Rect(rect.x + 20, rect.y + 34, rect.width - 40, 44), current + (wait.Length > 0 ? "\n" + wait : ""), _label);

            var y = rect.y + 84f;
            if (_offer.Count == 0)
            {
                GUI.Label(new Rect(rect.x + 20, y, rect.width - 40, 40), VgText.L("$vg_ui_path_none"), _label);
                y += 44;
            }

            // The buttons are disabled while a reply is awaited, so a second choice is not sent.
            GUI.enabled = !_waiting;
            foreach (var o in _offer)
            {
                var held = o.Key == _path;
                var label = VgText.L(held ? "$vg_ui_path_option_held" : "$vg_ui_path_option", DarkGifts35.Token(o.Key), o.Value.ToString("0.#", CultureInfo.InvariantCulture));
                // Clicking the option already held sends nothing.
                if (GUI.Button(new Rect(rect.x + 40, y, rect.width - 80, 38), label) && !held)
                {
                    _waiting = true;
                    if (_lairAltar != ZDOID.None)
                    {
                        // A lair choice carries the altar's id along with the path key.
                        VgNet.ToServer("VG_Gift77_LairChoose", VgNet.Pkg(_lairAltar, o.Key));
                    }
                    else
                    {
                        VgNet.ToServer("VG_PathChoose", VgNet.Pkg(o.Key));
                    }
                }

                y += 44;
            }

            // Re-enabled before the close button, so closing works even while waiting.
            GUI.enabled = true;
            if (GUI.Button(new Rect(rect.x + 140, rect.y + h - 50, rect.width - 280, 36), VgText.L("$vg_ui_path_close")))
            {
                Close();
            }
        }

        internal static void Reset()
        {
            // Reset also drops the altar memo and ends with Close, so the panel and any lair altar
            // are cleared too.
            AltarMemo.Clear();
            _known = false;
            _mode = PathMode.None;
            _path = "";
            _percent = 100f;
            _leftAtReceipt = 0;
            _offer = new List<KeyValuePair<string, float>>();
            Close();
        }
    }
}
