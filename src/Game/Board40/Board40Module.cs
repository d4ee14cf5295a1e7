/*
 * Registers two hammer-built board pieces, a lineage board and a bounty board, each cloned from
 * the first available source prefab once vanilla prefabs exist, and hooks a server-side kill
 * handler for bounties. Lineage40Client is the client side of the lineage board: Open checks that
 * the local player is a vampire and sends a throttled request, and OnBoard shows the server's
 * reply in BoardWindow40 only if an open was asked for or the window already shows the lineage.
 * ClientUpdate refreshes an open lineage window on a timer, closes it when the player stops being
 * a vampire, and opens it on a configured key. A Harmony prefix on Player.TryPlacePiece refuses
 * the lineage board to non-vampires and away from a blood altar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Board67;
using ZaltaVel.Game.Feed;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Board40
{
    // P-VAMP-40: the vampires’ lineage board and the bounty board.
    internal static class Board40Module
    {
        /// <summary>
        /// Guards Register so the two pieces are created at most once, even if the event fires
        /// again.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// An ordered fallback list: Add clones the first name that PrefabManager resolves to a
        /// prefab.
        /// </summary>
        internal static readonly string[] LineageSources = { "piece_banner01", "sign" };
        internal static readonly string[] BountySources = { "sign", "piece_banner02" };
        internal static Type[] Patches
        {
            get { return new[] { typeof(LineageBoardPlacePatch40), typeof(BountyBoardPlacePatch40), typeof(BountyDeathPatch40) }; }
        }


        /// <summary>
        /// Register waits for the vanilla prefabs, while the kill hook is attached at once.
        /// </summary>
        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            Hook();
        }
        // Unsubscribes first, so a second call does not add the handler twice.
        internal static void Hook()
        {
            FeedHooks.OnVictimKilledServer -= VgServer.OnVictimKilledForBounty40;
            FeedHooks.OnVictimKilledServer += VgServer.OnVictimKilledForBounty40;
        }

        private static void Register()
        {
            if (_registered) return;
            _registered = true;
            // Register removes itself from the event after its first run.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Add<LineageBoardPiece40>("VG_LineageBoard", LineageSources, "$vg_piece_p40_lineage_board", "$vg_piece_p40_lineage_board_desc", VgConfig40.LineageBoardRecipe.Value);
            Add<BountyBoardPiece40>("VG_BountyBoard", BountySources, "$vg_piece_p40_bounty_board", "$vg_piece_p40_bounty_board_desc", VgConfig40.BountyBoardRecipe.Value);
        }

        private static void Add<T>(string prefab, string[] sources, string name, string desc, string recipe) where T : MonoBehaviour
        {
            try
            {
                // Example: for BountySources, if "sign" resolves it is cloned and "piece_banner02"
                // is never tried; if neither resolves, the throw lands in the catch below, only an
                // error is logged, and the other board is still attempted.
                string source = sources.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null) ?? throw new Exception("no source prefab among " + string.Join("/", sources));
                PieceConfig cfg = new PieceConfig
                {
                    Name = name,
                    Description = desc,
                    PieceTable = "_HammerPieceTable", Category = "Misc", CraftingStation = "piece_workbench", Requirements = VgItems.ParseRequirements(recipe)
                };
                CustomPiece piece = new CustomPiece(prefab, source, cfg);
                GameObject go = piece.PiecePrefab;
                // The source's own interaction, hover text, text and container are removed; the board's behaviour is ours.
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb != null && (mb is Interactable || mb is Hoverable || mb is TextReceiver || mb is Container)) UnityEngine.Object.DestroyImmediate(mb);
                }
                // The added component supplies the board's hover text and interaction, such as
                // LineageBoardPiece40 for the lineage board.
                go.AddComponent<T>();
                VgRegister.AddPiece(piece, source);
                Plugin.Log.LogInfo("P-VAMP-40: " + prefab + " registered (<- " + source + ").");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not create " + prefab + ": " + e.Message);
            }
        }

        /// <summary>
        /// Clears the shared window and both boards' client timers and flags.
        /// </summary>
        internal static void Reset()
        {
            BoardWindow40.Reset();
            Lineage40Client.Reset();
            Bounty40Client.Reset();
        }
    }

    // The lineage board as the client sees it; only vampires may read it.
    internal static class Lineage40Client
    {
        internal const string Kind = "lineage";
        /// <summary>
        /// Earliest time the next request may go out; Request keeps requests at least one second
        /// apart.
        /// </summary>
        private static float _nextRequest;
        /// <summary>
        /// Time at which an open lineage window next asks the server for fresh data.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Set by Open so the next reply opens the window; a reply that arrives otherwise is
        /// ignored unless the lineage window is already showing.
        /// </summary>
        private static bool _wantOpen;

        internal static void Open()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            if (!Lineage40.MayView(VgState.IsVampire(me)))
            {
                VgClient.Show(VgText.L("$vg_msg_p40_lineage_mortal"));
                return;
            }
            _wantOpen = true;
            Request();
        }

        private static void Request()
        {
            // Example: a request at time 5.0 sets the gate to 6.0, so a call at 5.4 sends nothing;
            // _wantOpen stays set, so a later accepted request still opens the window.
            if (Time.time < _nextRequest) return;
            _nextRequest = Time.time + 1f;
            VgNet.ToServer("VG_LineageRequest", VgNet.Pkg(""));
        }

        /// <summary>
        /// The packet holds a bool and then a string: when the bool is false the string is a text
        /// key shown as a message, otherwise it is the board as JSON.
        /// </summary>
        internal static void OnBoard(long sender, ZPackage pkg)
        {
            bool found = pkg.ReadBool();
            string json = pkg.ReadString();
            bool open = BoardWindow40.Kind == Kind;
            if (!found)
            {
                // The message only reaches a player who asked or is looking, and an open lineage
                // window is closed.
                if (_wantOpen || open) VgClient.Show(VgText.Resolve(json));
                _wantOpen = false;
                if (open) BoardWindow40.Close();
                return;
            }
            // A reply nobody asked for while the window shows something else is dropped.
            if (!_wantOpen && !open) return;
            _wantOpen = false;
            LineageBoard board = Lineage40.FromJson(json);
            // JSON that does not parse leaves the window as it was; _wantOpen is already cleared.
            if (board == null) return;
            BoardWindow40.Show(Kind, VgText.L("$vg_ui_p40_lineage_title"), Render(Lineage40.Lines(board)));
            // The next refresh comes from the config entry, or 10 seconds if it is not bound.
            _nextRefresh = Time.time + (VgConfig40.LineageRefreshSeconds?.Value ?? 10f);
        }

        internal static string Render(List<LineageLine> lines)
        {
            // Each line is resolved; < and > are swapped so a name cannot carry rich-text tags.
            StringBuilder sb = new StringBuilder();
            foreach (LineageLine line in lines)
            {
                string t = VgText.Resolve(line.Text).Replace("<", "‹").Replace(">", "›");
                // Example: an indent of 2 gives six spaces; a negative indent gives none.
                sb.Append(new string(' ', Math.Max(0, line.Indent) * 3));
                // Mark 1 is bold orange, 2 yellow, 3 bold red, and any other value plain text.
                switch (line.Mark)
                {
                    case 1: sb.Append("<b><color=#FFB75B>").Append(t).Append("</color></b>"); break;
                    case 2: sb.Append("<color=#FFE08A>").Append(t).Append("</color>"); break;
                    case 3: sb.Append("<b><color=#FF6A5C>").Append(t).Append("</color></b>"); break;
                    default: sb.Append(t); break;
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        internal static void ClientUpdate(Player p)
        {
            // Only the local player's own update drives the board.
            if (p == null || p != Player.m_localPlayer) return;
            if (BoardWindow40.Kind == Kind)
            {
                if (!VgState.IsVampire(p)) { BoardWindow40.Close(); return; }
                // The refresh goes through Request, so the one-second gate still applies.
                if (Time.time >= _nextRefresh) { _nextRefresh = Time.time + (VgConfig40.LineageRefreshSeconds?.Value ?? 10f); Request(); }
                return;
            }
            KeyCode key = VgConfig40.LineageKey?.Value ?? KeyCode.None;
            // KeyCode.None turns the key off; the key only opens when no board window is open and
            // VgInput.TakeInput agrees.
            if (key != KeyCode.None && Input.GetKeyDown(key) && !BoardWindow40.IsOpen && VgInput.TakeInput()) Open();
        }

        internal static bool AltarNear(Vector3 pos)
        {
            List<Piece> near = new List<Piece>();
            try
            {
                Piece.GetAllPiecesInRadius(pos, VgConfig40.LineageAltarRange?.Value ?? 20f, near);
                string altar = VgConfig19.BloodAltarPrefab.Value;
                // Any exception while searching counts as no altar, so placement is then refused.
                return near.Any(piece => piece != null && GearRules.IsBloodAltar(Utils.GetPrefabName(piece.gameObject), altar));
            }
            catch { return false; }
        }

        internal static void Reset()
        {
            _nextRequest = 0f;
            _nextRefresh = 0f;
            _wantOpen = false;
        }
    }

    /// <summary>
    /// The component put on the lineage board prefab; it answers hover and use only for the local
    /// player.
    /// </summary>
    internal sealed class LineageBoardPiece40 : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
        {
            string text = VgText.L("$vg_piece_p40_lineage_board");
            Player p = Player.m_localPlayer;
            // Mortals see the name and the refusal text, with no use prompt.
            if (p == null || !VgState.IsVampire(p)) return text + "\n" + VgText.L("$vg_msg_p40_lineage_mortal");
            return text + VgText.Resolve(VgLang.Concat(new[] { "\n[<color=yellow><b>$KEY_Use</b></color>] ", "$vg_hover_p40_lineage_read" }));
        }

        public string GetHoverName()
        {
            return VgText.L("$vg_piece_p40_lineage_board");
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing; only a press opens the board.
            if (hold) return false;
            Player p = user as Player;
            if (p == null || p != Player.m_localPlayer) return false;
            Lineage40Client.Open();
            return true;
        }

        /// <summary>
        /// Items cannot be used on the board.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class LineageBoardPlacePatch40
    {
        /// <summary>
        /// Returning true lets the vanilla placement run; returning false skips it and reports
        /// failure through __result.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Only the local player's placement of VG_LineageBoard is checked; every other piece
            // passes through untouched.
            if (__instance != Player.m_localPlayer || piece == null) return true;
            if (Utils.GetPrefabName(piece.gameObject) != "VG_LineageBoard") return true;
            string why = null;
            // The vampire check comes first; the altar is then looked for around the placement
            // ghost, or the player when there is no ghost.
            if (!VgState.IsVampire(__instance)) why = VgText.L("$vg_msg_p40_lineage_build_vampire");
            else if (!Lineage40Client.AltarNear(__instance.m_placementGhost != null ? __instance.m_placementGhost.transform.position : __instance.transform.position))
                why = VgText.L("$vg_msg_p40_lineage_build_altar", (VgConfig40.LineageAltarRange?.Value ?? 20f).ToString("0"));
            if (why == null) return true;
            __instance.Message(MessageHud.MessageType.Center, why);
            __result = false;
            return false;
        }
    }
}
