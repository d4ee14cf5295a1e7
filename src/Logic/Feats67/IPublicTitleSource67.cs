using System.Collections.Generic;

namespace ZaltaVel.Logic.Feats67
{
    // A source whose titles shown to others are fewer than the player's own.
    public interface IPublicTitleSource67
    {
        IList<string> PublicTitlesOf(long playerId);
    }
}
