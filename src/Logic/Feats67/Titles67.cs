/*
 * Aggregates a player's titles and name tags from the registered ITitleSource67 objects, joining
 * their results in registration order. The All methods use each source's full output; the Public
 * methods let an IViewerTitleSource88 choose per viewer, and for titles fall back to
 * IPublicTitleSource67, then to the full list. Any exception from a source is swallowed, so a
 * failing source only loses its own entries.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Feats67
{
    // Collects titles and name tags from every registered source.
    public static class Titles67
    {
        // A vampire viewer sees vampire titles; anyone else only their own.
        public static bool SeesVampireTitles(bool viewerIsVampire, long viewerId, long holderId)
        {
            // Example: a non-vampire viewer 7 sees holder 7's vampire titles but not holder 8's; a
            // viewer id of 0 never matches.
            return viewerIsVampire || (viewerId != 0 && viewerId == holderId);
        }

        static readonly List<ITitleSource67> Sources = new List<ITitleSource67>();

        public static void Register(ITitleSource67 s) { if (s != null && !Sources.Contains(s)) Sources.Add(s); }

        public static IList<string> AllTitles(long playerId)
        {
            var all = new List<string>();
            // A null list from a source counts as empty.
            foreach (var s in Sources) try { all.AddRange(s.TitlesOf(playerId) ?? new string[0]); } catch { }
            return all;
        }

        // A source that knows the viewer decides per viewer; otherwise its public titles are used.
        public static IList<string> PublicTitles(long playerId) { return PublicTitles(playerId, false); }
        public static IList<string> PublicTitles(long playerId, bool vampireViewer)
        {
            var all = new List<string>();
            foreach (var s in Sources)
                try
                {
                    IList<string> list;
                    var viewer = s as IViewerTitleSource88;
                    // The viewer interface is checked first, so a source implementing both
                    // interfaces is always asked per viewer.
                    if (viewer != null) list = viewer.TitlesFor(playerId, vampireViewer);
                    else list = s is IPublicTitleSource67 publicSource ? publicSource.PublicTitlesOf(playerId) : s.TitlesOf(playerId);
                    all.AddRange(list ?? new string[0]);
                }
                catch { }
            return all;
        }

        public static IList<string> AllNameTags(long playerId)
        {
            var all = new List<string>();
            // Null or empty tags are skipped, so the result can have fewer entries than there are
            // sources.
            foreach (var source in Sources) try { string tag = source.NameTagOf(playerId); if (!string.IsNullOrEmpty(tag)) all.Add(tag); } catch { }
            return all;
        }

        /// <summary>
        /// Without the flag, the viewer is treated as not a vampire.
        /// </summary>
        public static IList<string> PublicNameTags(long playerId) { return PublicNameTags(playerId, false); }
        public static IList<string> PublicNameTags(long playerId, bool vampireViewer)
        {
            var all = new List<string>();
            // Unlike PublicTitles there is no IPublicTitleSource67 step here; a source without the
            // viewer interface contributes its full name tag.
            foreach (var source in Sources) try { string tag = source is IViewerTitleSource88 viewer ? viewer.NameTagFor(playerId, vampireViewer) : source.NameTagOf(playerId); if (!string.IsNullOrEmpty(tag)) all.Add(tag); } catch { }
            return all;
        }

        public static void ResetForTests() { Sources.Clear(); }
    }
}
