using System;
using System.IO;
using System.Text;

namespace ZaltaVel.Logic.Photo94
{
    // A rectangle of the sheet, in pixels from the top left.
    public struct Cell94
    {
        public int X, Y, W, H;
    }

    // What a "vg photo ..." line asks for; None is a line it does not understand.
    public enum PhotoVerb94 { None, All, Design, Layout, Resume, Stop, Status, Clean }

    // Why a piece of a design was not built for its photo. The order is the order the
    // skipped counts are listed in.
    public enum PhotoSkip94 { None, Missing, Creature, Spawner, GroundChange, Marker }

    // One thing to photograph: a catalogue design, a whole building or a layout, with the
    // sheet it goes on.
    public sealed class PhotoItem94
    {
        public const string KindDesign = "design";
        public const string KindBuilding = "building";
        public const string KindLayout = "layout";

        public string Kind = "";
        public string Key = "";
        public string Name = "";
        public string Source = "";
        public string Sheet = "";

        public static PhotoItem94 Design(string key, string name, string source)
        {
            return new PhotoItem94 { Kind = KindDesign, Key = key ?? "", Name = string.IsNullOrEmpty(name) ? key ?? "" : name, Source = source ?? "", Sheet = PhotoNames94.SheetName(key) };
        }

        public static PhotoItem94 Building(string key, string source)
        {
            return new PhotoItem94 { Kind = KindBuilding, Key = key ?? "", Name = key ?? "", Source = source ?? "", Sheet = PhotoNames94.BuildingSheetName(key) };
        }

        public static PhotoItem94 Layout(string key, string source)
        {
            return new PhotoItem94 { Kind = KindLayout, Key = key ?? "", Name = key ?? "", Source = source ?? "", Sheet = PhotoNames94.LayoutSheetName(key) };
        }

        public static bool KnownKind(string kind)
        {
            return kind == KindDesign || kind == KindBuilding || kind == KindLayout;
        }
    }

    // Where the sheets go and what they are called: a name safe on every file system.
    public static class PhotoNames94
    {
        public static string Folder(string bepinexConfig)
        {
            return Path.Combine(bepinexConfig ?? "", "Zenmenia", "photos");
        }

        // Letters, digits, '-' and '_' stay; anything else becomes '_'. Nothing left gives "unnamed".
        public static string Clean(string text)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in (text ?? "").Trim())
                b.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_') ? c : '_');
            string s = b.ToString().Trim('_');
            return s.Length == 0 ? "unnamed" : s;
        }

        // A catalogue design's sheet: its name without the "pb:" in front.
        public static string SheetName(string designKey)
        {
            string n = (designKey ?? "").Trim();
            if (n.StartsWith("pb:", StringComparison.OrdinalIgnoreCase)) n = n.Substring(3);
            return Clean(n);
        }

        public static string BuildingSheetName(string key) { return "building-" + Clean(key); }

        public static string LayoutSheetName(string name) { return "layout-" + Clean(name); }

        public static string SheetFile(string sheet) { return sheet + ".png"; }
    }
}
