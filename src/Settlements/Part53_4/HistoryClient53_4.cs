/*
 * Client side of reading a settlement history board. Read sends the board's id to the server, at
 * most once per second and never for an empty id. OnAnswer reads the reply. It shows the localized
 * refusal text for any verdict other than Ok, when that verdict maps to a non-empty token. On Ok
 * it opens the board window with the localized heading and the resolved history text.
 */
using ZaltaVel.Game;
using ZaltaVel.Game.Board40;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Part53_4
{
    internal static class HistoryClient53_4
    {
        internal const string Kind = "history";
        private static float _nextRead;

        internal static void Read(ZDOID board)
        {
            // A second request within a second is dropped, not queued.
            if (UnityEngine.Time.time < _nextRead || board.IsNone())
            {
                return;
            }
            _nextRead = UnityEngine.Time.time + 1f;
            VgNet.ToServer("VG_L534HistoryRead", VgNet.Pkg(board));
        }

        internal static void OnAnswer(long sender, ZPackage pkg)
        {
            // Reads the board id and discards it. The verdict and text still have to be read in
            // order.
            pkg.ReadZDOID();
            var verdict = (HistoryVerdict53)pkg.ReadInt();
            string text = pkg.ReadString();
            if (Player.m_localPlayer == null)
            {
                return;
            }
            if (verdict != HistoryVerdict53.Ok)
            {
                string token = SettlementHistory53_4.RefusalToken(verdict);
                if (token.Length > 0)
                {
                    VgClient.Show(VgText.L(token));
                }
                return;
            }
            BoardWindow40.Show(Kind, VgText.L("$vg_l534_head"), VgText.Resolve(text));
        }
    }
}
