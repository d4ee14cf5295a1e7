using System.Collections.Generic;

namespace ZaltaVel.Logic.Feats67
{
    // A feature that gives players titles and a name tag; registered with Titles67.
    public interface ITitleSource67
    {
        IList<string> TitlesOf(long playerId);
        string NameTagOf(long playerId);
    }
}
