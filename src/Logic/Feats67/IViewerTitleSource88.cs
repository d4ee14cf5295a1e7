using System.Collections.Generic;

namespace ZaltaVel.Logic.Feats67
{
    // A source that decides per viewer: a vampire viewer may see more than anyone else.
    public interface IViewerTitleSource88
    {
        IList<string> TitlesFor(long playerId, bool vampireViewer);
        string NameTagFor(long playerId, bool vampireViewer);
    }
}
