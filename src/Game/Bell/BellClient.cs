using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Bell
{
    /// <summary>Client side of the manual bell: the ring sound, the local warning and pin, and the
    /// build-menu refresh when vampireness changes. Always-on: there is no toggle.</summary>
    internal static class BellClient
    {
        /// <summary>Ringing pins on the minimap, removed after their lifetime.</summary>
        private static readonly List<PingPin> Pins = new List<PingPin>();

        private static bool _haveLast;
        private static bool _lastVampire;
        private static float _nextStatusCheck;

        internal static void OnRing(long sender, ZPackage pkg)
        {
            ZDOID zdoid = pkg.ReadZDOID();
            Vector3 position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            // All fields are read in package order before any early return.
            long tick = pkg.ReadLong();

            // The owner of the bell's ZDO records the latest ring tick.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(zdoid) : null;
            // Only the ZDO owner writes, and only a newer tick, so a late or repeated ring never
            // moves the record back.
            if (zdo != null && zdo.IsOwner() && zdo.GetLong("vg_bell_last_ring", 0L) < tick)
                zdo.Set("vg_bell_last_ring", tick);

            // The emission point is the bell's model when it is loaded, otherwise the ring position.
            Vector3 emitAt = position;
            // The instance is missing when the bell is not loaded on this client. The sent
            // position is used then.
            ZNetView view = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null)
            {
                Transform model = Utils.FindChild(view.transform, "vg_bell_model", Utils.IterativeSearchType.DepthFirst);
                if (model != null) emitAt = model.position;
            }

            // Loaded by name so the sound travels with Valheim rather than a bundled clip.
            GameObject bellPrefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("sfx_fader_bell") : null;
            if (bellPrefab == null)
            {
                Plugin.Log.LogWarning("Bell: sfx_fader_bell not found; bell silent.");
                return;
            }
            UnityEngine.Object.Instantiate(bellPrefab, emitAt, Quaternion.identity);
        }

        internal static void OnPing(long sender, ZPackage pkg)
        {
            Vector3 position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());

            // The local warning: clan and radius stay hidden.
            Player player = Player.m_localPlayer;
            // Without a local player there is no message, but the pin is still added.
            if (player != null)
                player.Message(MessageHud.MessageType.Center, "$vg_msg_bell_ringing");

            // A temporary minimap pin, styled as a ping.
            Minimap map = Minimap.instance;
            if (map == null) return;
            Minimap.PinData pin = map.AddPin(position, Minimap.PinType.Ping, "$vg_hud_bell_pin",
                false, false, 0L, default(global::Splatform.PlatformUserID));
            if (pin == null) return;
            pin.m_doubleSize = true;
            pin.m_animate = true;
            // Ping pins live 20 seconds and are cleared by Update.
            Pins.Add(new PingPin { Pin = pin, RemoveAt = Time.time + 20f });
        }

        /// <summary>Removes expired pins; calls the status gate.</summary>
        internal static void Update(Player p)
        {
            if (Pins.Count > 0)
            {
                float now = Time.time;
                // Walking backwards keeps RemoveAt from skipping the next entry.
                for (int i = Pins.Count - 1; i >= 0; i--)
                {
                    if (Pins[i].RemoveAt > now) continue;
                    // A failed removal is swallowed and the entry is dropped anyway, so it is
                    // never retried.
                    try { if (Minimap.instance != null) Minimap.instance.RemovePin(Pins[i].Pin); } catch { }
                    Pins.RemoveAt(i);
                }
            }
            RefreshMenuIfStatusChanged(p);
        }

        /// <summary>Re-resolves the eligible-piece list if the player's vampireness flipped since the
        /// last refresh.</summary>
        private static void RefreshMenuIfStatusChanged(Player p)
        {
            // The vampire status is checked at most every half second.
            if (p == null || Time.time < _nextStatusCheck) return;
            _nextStatusCheck = Time.time + 0.5f;
            bool now = VgState.IsVampire(p);
            // After a reset _haveLast is false, so the first check always refreshes.
            if (_haveLast && now == _lastVampire) return;
            _haveLast = true;
            _lastVampire = now;
            try
            {
                // With no build pieces the refresh is skipped, but the status is still recorded.
                // The next refresh waits for a flip.
                if (p.m_buildPieces != null) p.UpdateAvailablePiecesList();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bell: build menu refresh failed: " + ex.Message); }
        }

        internal static void Reset()
        {
            foreach (PingPin pin in Pins)
            {
                try { if (Minimap.instance != null) Minimap.instance.RemovePin(pin.Pin); } catch { }
            }
            Pins.Clear();
            _haveLast = false;
            _lastVampire = false;
            _nextStatusCheck = 0f;
        }

        private sealed class PingPin
        {
            public Minimap.PinData Pin;
            public float RemoveAt;
        }
    }
}
