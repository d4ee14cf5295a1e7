using ZaltaVel.Game;
using ZaltaVel.Game.Board40;
using ZaltaVel.Settlements.Part43c2;

namespace ZaltaVel.Settlements.Settlements
{
    /// <summary>
    /// The settlement panel a banner opens, in the shared board window: the settlement's name, its
    /// tier, its settlers against the tier's cap and, for a haven that does not work, why. A second
    /// use of the same banner closes it.
    /// </summary>
    internal static class SettlementPanel
    {
        internal const string Kind = "settlement";

        private static PlayerSettlement _open;

        internal static void Toggle(PlayerSettlement ps)
        {
            if (ps == null || (_open == ps && BoardWindow40.Kind == Kind))
            {
                _open = null;
                if (BoardWindow40.Kind == Kind) BoardWindow40.Close();
                return;
            }
            _open = ps;
            if (Player.m_localPlayer == null) return;
            string body = VgText.L(HavenBanner43c2.TierToken(ps, ps.Tier)) + "\n"
                + VgText.L("$vs_panel_settlers", ps.GetSettlers().Count, ps.SettlerCap);
            string broken = HavenBanner43c2.NotWorkingToken(ps);
            BoardWindow40.Show(Kind, ps.GetHoverName(), broken.Length > 0 ? body + "\n" + VgText.L(broken) : body);
        }
    }
}
