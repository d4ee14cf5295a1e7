using System;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Logic.Gift77;

namespace ZaltaVel.Game.Saga76
{
    // P-VAMP-76: the player's saga window, opened and closed with a key. Its refresh
    // interval while open is configurable (P-VAMP-77).
    internal static class Config76Saga
    {
        internal static ConfigEntry<KeyCode> Key;
        internal static ConfigEntry<float> RefreshSeconds;

        internal static void Bind(ConfigFile cfg)
        {
            // KeyCode.None turns the key off; Esc still closes an open window.
            Key = cfg.Bind(
                "Keys", "MySaga", KeyCode.F9,
                "P-VAMP-76: key that opens and closes your saga window (your status, blood " +
                "family, bonds, war party, rank, season, race unlocks and first steps; " +
                "local). Esc also closes it. None = no key.");
            RefreshSeconds = cfg.Bind(
                "MySaga", "RefreshSeconds", 3f,
                new ConfigDescription(
                    "P-VAMP-77: while your saga window is open it updates itself every this many " +
                    "seconds (local; 1 to 60, other values are clamped). Nothing is asked while " +
                    "it is closed. The server answers each player at most about once a second.",
                    new AcceptableValueRange<float>(1f, 60f)));
        }

        internal static float Refresh
        {
            // Falls back to 3 seconds when the entry is not bound yet, and is clamped like the
            // config range.
            get { return SagaRefresh77.Clamp(RefreshSeconds != null ? RefreshSeconds.Value : 3f); }
        }
    }

    // The asking, the key, and what the server sent back; the server answers with a
    // Logic.Saga76.SagaSheet76.
    internal static class SagaClient76
    {
        /// <summary>
        /// Starts far in the past, so the first Ask is never throttled.
        /// </summary>
        private static float _askedAt = -99f;
        /// <summary>
        /// Set only by a key Ask. A sheet arriving while the window is closed opens it only when
        /// this is set, so a late periodic answer cannot reopen a closed window.
        /// </summary>
        private static bool _openWanted;

        internal static System.Type[] Patches
        {
            get { return new[] { typeof(SagaWindowMenuPatch76), typeof(SagaWindowCursorPatch76) }; }
        }

        // Called every frame for the local player: refreshes an open window when due,
        // forwards to the open window, or opens it on the key when no other window is open.
        internal static void ClientUpdate(Player p)
        {
            // Runs before the open and closed checks, so an open window refreshes on the same
            // frame the key is handled.
            if (SagaRefresh77Due())
            {
                AskRefresh();
            }

            if (SagaWindow76.IsOpen)
            {
                SagaWindow76.ClientUpdate(p);
                return;
            }
            // The key that closed the window this frame must not reopen it.
            if (SagaWindow76.ClosedThisFrame || p == null || p.IsDead())
            {
                return;
            }

            KeyCode key = Config76Saga.Key != null ? Config76Saga.Key.Value : KeyCode.None;
            // VgInput.TakeInput is consulted only once the key is actually down.
            if (key == KeyCode.None || !Input.GetKeyDown(key) || !VgInput.TakeInput())
            {
                return;
            }
            if (Spawn60.ChoiceWindow60.IsOpen
                || Codex67.CodexWindow67.IsOpen
                || Board40.BoardWindow40.IsOpen)
            {
                return;
            }
            Ask();
        }

        // Asks the server for the sheet, at most once every 0.6 seconds, and marks the
        // window to open when the answer arrives.
        internal static void Ask()
        {
            // Presses within 0.6 seconds of the last request are dropped whole, _openWanted
            // included.
            if (Time.realtimeSinceStartup - _askedAt < 0.6f)
            {
                return;
            }
            _askedAt = Time.realtimeSinceStartup;
            _openWanted = true;
            VgNet.ToServer("VG_Saga76_Ask", new ZPackage());
        }

        private static bool SagaRefresh77Due()
        {
            return SagaRefresh77.Due(SagaWindow76.IsOpen,
                Time.realtimeSinceStartup, _askedAt, Config76Saga.Refresh);
        }

        private static void AskRefresh()
        {
            // Unlike Ask, this skips the throttle and leaves _openWanted alone. It still resets
            // _askedAt, so a key press right after a refresh is throttled.
            _askedAt = Time.realtimeSinceStartup;
            VgNet.ToServer("VG_Saga76_Ask", new ZPackage());
        }

        internal static void OnSheet(long sender, ZPackage pkg)
        {
            Logic.Saga76.SagaSheet76 sheet = Logic.Saga76.MySaga76.FromJson(pkg.ReadString());
            if (sheet == null)
            {
                Plugin.Log.LogWarning("Saga: the server's sheet could not be read.");
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead())
            {
                return;
            }
            if (!SagaWindow76.IsOpen && !_openWanted)
            {
                return;
            }
            _openWanted = false;

            AddClientParts(sheet, p);
            SagaWindow76.Show(sheet);
        }

        // The numbers held only on the client: blood through the shared Vampirizm reader
        // and the party rows.
        internal static void AddClientParts(Logic.Saga76.SagaSheet76 sheet, Player p)
        {
            // -1 and 0 stand for "not read": there is no controller, the player is not an active
            // vampire, or the read threw.
            float blood = -1f;
            float capacity = 0f;
            try
            {
                object controller = Hud.VzReader.Controller();
                if (controller != null && Hud.VzReader.IsActiveVampire(controller))
                {
                    blood = Hud.VzReader.Blood(controller);
                    capacity = Hud.VzReader.Capacity(controller);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogDebug("Saga: blood not read: " + exception.Message);
            }
            Logic.Saga76.MySaga76.AddBlood(sheet, blood, capacity);
            RefreshParty(sheet, p);
        }

        internal static void RefreshParty(Logic.Saga76.SagaSheet76 sheet, Player p)
        {
            System.Collections.Generic.List<Logic.Saga76.SagaPartyRow76> party = null;
            // 0 is passed on when the party size config cannot be read.
            int max = 0;
            try { party = Settlements.Party.PartySystem.Rows76(p); }
            catch (Exception exception)
            {
                Plugin.Log.LogDebug("Saga: party not read: " + exception.Message);
            }
            try { max = Settlements.ModConfig.MaxPartySize != null ? Settlements.ModConfig.MaxPartySize.Value : 0; }
            catch { }
            Logic.Saga76.MySaga76.AddParty(sheet, party, max);
        }

        // The buttons the saga answers with. Call and Recall go through the channels those
        // features already own; the Codex is the client's own page.
        internal static void CallFledglings()
        {
            Sire37Client.Call("");
        }

        internal static void RecallParty(Player p)
        {
            if (p == null)
            {
                return;
            }
            int brought, breached;
            Settlements.Party.PartySystem.Recall(p, out brought, out breached);
            VgClient.Show(VgText.Resolve(Logic.Saga76.MySaga76.RecallText(brought, breached)));
        }

        internal static void OpenCodex()
        {
            Codex67.CodexClient67.AskBook();
        }
    }
}
