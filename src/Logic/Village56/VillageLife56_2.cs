/*
 * Holds the settings and data shapes for filling a settlement with small pieces. LifeSettings56_2
 * carries toggles and ranges: Clamped returns a bounded copy, and Key folds the toggles, share and
 * walk width into one text so that changing any of them changes the key. LifeKinds56_2 names each
 * piece kind, and On maps a kind to its toggle, passing other kinds to DeckLife58_life.
 * LifeItem56_2 and LifePen56_2 describe placed pieces and pens, and LifePlan56_2 gathers items,
 * notes, layout pieces and markers, with totals for share and piece count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Village58;

namespace ZaltaVel.Logic.Village56
{
    public sealed class LifeSettings56_2
    {
        public const string Section = "VillageFill";

        public bool Enabled = true;
        // the share of a request's floor that the filling takes
        public float FillShare = 0.2f;
        /// <summary>
        /// Every toggle starts on, and On reads one of them for each named kind.
        /// </summary>
        public bool Gardens = true, Fields = true, Pens = true, Animals = true, Stalls = true,
                    Carts = true, Piles = true, Wells = true, Benches = true, Banners = true,
                    Lamps = true, Signposts = true, DryingRacks = true, Beehives = true;
        // seconds between two keep-ups of the animals
        public float AnimalTickSeconds = 300f;
        public bool SwampDecks = true;
        public float SwampWalkWidth = 2f;

        public LifeSettings56_2 Clamped()
        {
            // MemberwiseClone copies every field, so the toggles carry over as they are and only
            // the three bounded values may differ; the settings it is called on stay unchanged.
            var c = (LifeSettings56_2)MemberwiseClone();
            // NaN falls back to 0.2; otherwise the share is held to 0..0.5, so 0.8 becomes 0.5 and
            // -0.1 becomes 0.
            c.FillShare = float.IsNaN(FillShare) ? 0.2f : Math.Max(0f, Math.Min(0.5f, FillShare));
            // NaN falls back to 300; otherwise the tick is held to 30..3600 seconds, so 10 becomes
            // 30 and 7200 becomes 3600.
            c.AnimalTickSeconds = float.IsNaN(AnimalTickSeconds) ? 300f : Math.Max(30f, Math.Min(3600f, AnimalTickSeconds));
            // The walk width's bounds are left to DeckLife58_life.ClampWalkWidth.
            c.SwampWalkWidth = DeckLife58_life.ClampWalkWidth(SwampWalkWidth);
            return c;
        }

        // every setting in one text: a changed share or toggle is a changed key
        public string Key()
            => (Enabled ? "1" : "0") + FillShare.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
             + string.Join("", new[] { Gardens, Fields, Pens, Animals, Stalls, Carts, Piles, Wells,
                               Benches, Banners, Lamps, Signposts, DryingRacks, Beehives }.Select(b => b ? "1" : "0"))
             + (SwampDecks ? "d" : "n") + SwampWalkWidth.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    // the small pieces of a settlement: a vegetable garden, a field, a pen of animals, a market
    // stall, a handcart, a pile of timber, a pile of stone, a well, and the like
    public static class LifeKinds56_2
    {
        public const string Garden = "garden";
        public const string Field = "field";
        public const string PenHen = "pen-hen";
        public const string PenBoar = "pen-boar";
        public const string PenLox = "pen-lox";
        public const string Stall = "stall";
        public const string Cart = "cart";
        public const string WoodPile = "woodpile";
        public const string StonePile = "stonepile";
        public const string Well = "well";
        public const string Bench = "bench";
        public const string Banner = "banner";
        public const string Lamp = "lamp";
        public const string Signpost = "signpost";
        public const string DryingRack = "dryingrack";
        public const string Beehives = "beehives";

        /// <summary>
        /// The sixteen kinds, in the order they are declared above.
        /// </summary>
        public static readonly string[] All =
        {
            Garden, Field, PenHen, PenBoar, PenLox, Stall, Cart, WoodPile, StonePile, Well,
            Bench, Banner, Lamp, Signpost, DryingRack, Beehives,
        };

        public static bool IsPen(string kind) => kind == PenHen || kind == PenBoar || kind == PenLox;

        // the pieces that are enclosed: gardens, fields and pens
        public static bool IsEnclosure(string kind) => kind == Garden || kind == Field || IsPen(kind);

        public static bool On(string kind, LifeSettings56_2 s)
        {
            // With no settings, every kind counts as on.
            if (s == null) return true;
            switch (kind)
            {
                case Garden: return s.Gardens;
                case Field: return s.Fields;
                // The three pen kinds share the single Pens toggle, just as both piles share Piles
                // below.
                case PenHen: case PenLox: case PenBoar: return s.Pens;
                case Stall: return s.Stalls;
                case Cart: return s.Carts;
                case WoodPile: case StonePile: return s.Piles;
                case Well: return s.Wells;
                case Bench: return s.Benches;
                case Banner: return s.Banners;
                case Lamp: return s.Lamps;
                case Signpost: return s.Signposts;
                case DryingRack: return s.DryingRacks;
                case Beehives: return s.Beehives;
                // Any kind not named in this switch, including an unknown one, is decided by
                // DeckLife58_life.On.
                default: return DeckLife58_life.On(kind, s);
            }
        }
    }

    // one piece of a settlement, where it stands and what it is worth
    public sealed class LifeItem56_2
    {
        public string Kind = "";                 // a LifeKinds56_2 kind
        public int No;
        public KitRect Box;
        public Side Front;
        public bool Turned;
        public string Animal = "";               // a pen's livestock
        public int Layout = 1;
        /// <summary>
        /// Clear starts as NaN rather than 0.
        /// </summary>
        public float Clear = float.NaN;
        public float Level;
        public float Share;
        public int Pieces;
        public string PartName = "";
        /// <summary>
        /// An empty PartName falls back to a name built from No and Kind by VillageLife56_2.PartOf,
        /// while a set name always wins; a null PartName would throw here.
        /// </summary>
        public string Part => PartName.Length > 0 ? PartName : VillageLife56_2.PartOf(No, Kind);
        public int Networked;
        public int Animals;
    }

    // a pen with its animals and its place
    public sealed class LifePen56_2
    {
        public string Part = "";
        public string Kind = "";
        public string Animal = "";
        public int Count;
        public float X, Z, W, D;
        public float Level;
    }

    public sealed class LifePlan56_2
    {
        public readonly List<LifeItem56_2> Items = new List<LifeItem56_2>();
        public int OpenCells;
        public string Why = "";
        public readonly List<string> Notes = new List<string>();
        public readonly List<LayoutPiece47> LayoutPieces = new List<LayoutPiece47>();
        public readonly List<LayoutMarker47> Markers = new List<LayoutMarker47>();

        /// <summary>
        /// Both totals are summed anew on every read, so they follow Items as it changes; with no
        /// items, each is 0.
        /// </summary>
        public float PlannedShare => Items.Sum(i => i.Share);
        public int Pieces => Items.Sum(i => i.Pieces);
    }
}
