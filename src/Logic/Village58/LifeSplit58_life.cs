/*
 * Names a place's life layout and its "-2" second layout, fits piece counts into layouts of at
 * most 1790 pieces, and merges the two halves into one layout. SplitPlaces is empty, so Splits is
 * false for every place. That means LayoutsOf yields only the first name and Combined returns the
 * first layout unchanged. Combined builds a merged layout only when a place splits and both halves
 * exist, and caches it in a shared lock-guarded table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Village56;

namespace ZaltaVel.Logic.Village58
{
    // A place's life may be split over two layouts, the second one named with "-2".
    public static class LifeSplit58_life
    {
        public const string SecondSuffix = "-2";
        public const int MostLayouts = 2;

        public static readonly string[] SplitPlaces = new string[0];

        private static readonly Dictionary<string, Pair> Pairs = new Dictionary<string, Pair>(StringComparer.Ordinal);

        private sealed class Pair
        {
            public LayoutFile47 First;
            public LayoutFile47 Second;
            public LayoutFile47 Both;
        }

        public static bool Splits(string placeLayout)
        {
            return placeLayout != null && Array.IndexOf(SplitPlaces, placeLayout) >= 0;
        }

        public static string SecondOf(string placeLayout)
        {
            return VillageLife56_2.LayoutOf(placeLayout) + SecondSuffix;
        }

        public static string FirstOf(string placeWord)
        {
            // A bare "-2", or a name without the suffix, gives null.
            if (placeWord == null || !placeWord.EndsWith(SecondSuffix, StringComparison.Ordinal)
                || placeWord.Length <= SecondSuffix.Length)
                return null;
            return placeWord.Substring(0, placeWord.Length - SecondSuffix.Length);
        }

        public static int NumberOf(string lifeLayout)
        {
            string place = VillageLife56_2.PlaceOf(lifeLayout);
            // Returns 2 only when the name equals the second layout of its own place, and 1
            // otherwise, including for a null place.
            return place != null && lifeLayout == SecondOf(place) ? 2 : 1;
        }

        public static IEnumerable<string> LayoutsOf(string placeLayout)
        {
            yield return VillageLife56_2.LayoutOf(placeLayout);
            if (Splits(placeLayout))
                yield return SecondOf(placeLayout);
        }

        // Adds pieces to the current layout, moving on to the next one while there is one left.
        public static bool Fits(ref int layout, ref int inLayout, int pieces)
        {
            // For example, layout 1 holding 1700 with 100 more overflows 1790. This moves to
            // layout 2, which then holds 100. The same overflow on layout 2 returns false and
            // leaves both refs unchanged. A batch over 1790 never fits.
            if (pieces > 1790) return false;
            if (inLayout + pieces <= 1790)
            {
                inLayout += pieces;
                return true;
            }
            if (layout >= MostLayouts) return false;
            layout++;
            inLayout = pieces;
            return true;
        }

        public static LayoutFile47 Combine(LayoutFile47 first, LayoutFile47 second)
        {
            // With one half null, the other half's object is returned itself. Otherwise a new
            // layout takes its name and kind from the first half, the larger radius of the two,
            // and the first half's pieces and markers followed by the second's.
            if (first == null) return second;
            if (second == null) return first;
            var both = new LayoutFile47
            {
                Name = first.Name,
                Kind = first.Kind,
                Biome = first.Biome,
                Ground = first.Ground,
                Radius = Math.Max(first.Radius, second.Radius)
            };
            both.Pieces.AddRange(first.Pieces);
            both.Pieces.AddRange(second.Pieces);
            both.Markers.AddRange(first.Markers);
            both.Markers.AddRange(second.Markers);
            return both;
        }

        // The combined layout is cached per place while both halves stay the same objects.
        public static LayoutFile47 Combined(string placeLayout, Func<string, LayoutFile47> get)
        {
            // The cache is hit only when both halves are the same objects as before. Any change
            // rebuilds the entry. The lock guards the static table shared by all callers.
            if (string.IsNullOrEmpty(placeLayout) || get == null) return null;
            var first = get(VillageLife56_2.LayoutOf(placeLayout));
            if (!Splits(placeLayout)) return first;
            var second = get(SecondOf(placeLayout));
            if (first == null || second == null) return first ?? second;
            lock (Pairs)
            {
                Pair pair;
                if (Pairs.TryGetValue(placeLayout, out pair)
                    && ReferenceEquals(pair.First, first) && ReferenceEquals(pair.Second, second))
                    return pair.Both;
                pair = new Pair { First = first, Second = second, Both = Combine(first, second) };
                Pairs[placeLayout] = pair;
                return pair.Both;
            }
        }

        public static int PiecesIn(LifePlan56_2 lp, int layout)
        {
            // Adds up the pieces of the plan items in the given layout number. A null plan gives
            // 0.
            return lp != null ? lp.Items.Where(i => i.Layout == layout).Sum(i => i.Pieces) : 0;
        }
    }
}
