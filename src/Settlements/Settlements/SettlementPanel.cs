using ZaltaVel.Game;
using ZaltaVel.Settlements.Part43c2;

namespace ZaltaVel.Settlements.Settlements
{
    /// <summary>
    /// The settlement panel a banner opens: the settlement's name and, for a haven that does not
    /// work, why. A second use of the same banner closes it.
    /// </summary>
    internal static class SettlementPanel
    {
        private static PlayerSettlement _open;

        internal static void Toggle(PlayerSettlement ps)
        {
            if (ps == null || _open == ps)
            {
                _open = null;
                return;
            }
            _open = ps;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            string broken = HavenBanner43c2.NotWorkingToken(ps);
            p.Message(MessageHud.MessageType.Center,
                broken.Length > 0 ? ps.GetHoverName() + "\n" + VgText.L(broken) : ps.GetHoverName());
        }
    }
}
