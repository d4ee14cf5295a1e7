using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Terrain52
{
    /// <summary>
    /// Placing a build piece whose prefab is on the AdminOnlyPieces list - named by the config, so
    /// a pack's own terrain-altering pieces (e.g. Rune Magic's terrain runes) can be reserved too -
    /// is refused for non-admins. Only the local player's own placement is checked.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class AdminPiecePlacePatch52
    {
        private static bool Prepare()
        {
            // The target is a game method, so this block is always reported as in place.
            TerrainLock52Game.PieceBlockReady = true;
            return true;
        }

        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                // Null pieces, other players' placements and a switched-off lock all pass.
                if (piece == null || __instance != Player.m_localPlayer || !TerrainLock52Game.LockOn) return true;
                if (!TerrainTools52.IsAdminOnlyPiece(piece.gameObject.name, TerrainLock52Game.Pieces())) return true;
                if (TerrainLock52Game.MayUse()) return true;
                // The placement is reported to the caller as failed, and returning false skips the
                // original.
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }
}
