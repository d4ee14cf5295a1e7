/*
 * Turns per-settlement rows into the villages section, as a Markdown table and a companion CSV.
 * Row builds one row from a layout and counts its houses through VillageRealise51R.Houses. When
 * the anchor is not known, Row stores -1 in Built, Designs and Fallbacks. Markdown prints those
 * values as "?" and sorts the rows, while Csv writes the raw numbers in input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZaltaVel.Logic.Settlements43;

/// <summary>P-VAMP-51 R: one row of the villages check per settlement, camp and town
/// growth, with its planned and built houses.</summary>
public sealed class VillageRow51R
{
    public string Kind = "";
    public string Location = "";      // the world location's name
    public string Layout = "";        // the -new- name
    public float X, Z;
    public float Across;
    public int Houses;
    /// <summary>
    /// Built, Designs and Fallbacks all use -1 as "not known". Markdown's N shows any negative
    /// value as "?", but Csv writes the -1 unchanged.
    /// </summary>
    public int Built = -1;            // -1: not known yet
    public int Designs = -1;          // -1: not known yet
    public int Fallbacks = -1;        // -1: not known yet
}

/// <summary>The Markdown and CSV of the page's villages section.</summary>
public static class VillageCheck51R
{
    /// <summary>The page's villages table.</summary>
    public static string Markdown(IList<VillageRow51R> rows)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // A negative value becomes "?", which matches the -1 sentinel. Any other value is written
        // with invariant digits.
        string N(int v) => v < 0 ? "?" : v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.Append("## Villages\n\n");
        sb.Append("Every settlement, camp and town growth laid out by the village planner (P-VAMP-51): its kind, its size across (metres, the wall's longer side or the plots' extent), " +
            "its house plots and how many are built, of them whole ready-made buildings (Designs) and plots left as empty levelled yards (Kit fallbacks: nothing listed in [VillageBuildings] is installed or fits; P-VAMP-81).\n\n");
        // A null or empty list gives only the heading, the intro and "None placed.", with no table
        // header.
        if (rows == null || rows.Count == 0) { sb.Append("None placed.\n\n"); return sb.ToString(); }
        sb.Append("| Kind | Location | At | Across (m) | Houses | Built | Designs | Kit fallbacks |\n|---|---|---|---|---|---|---|---|\n");
        // Kind is sorted ordinally, so the order does not depend on culture. Ties are broken by X
        // and then by Z, so the same rows always come out in the same order.
        foreach (var r in rows.OrderBy(x => x.Kind, StringComparer.Ordinal).ThenBy(x => x.X).ThenBy(x => x.Z))
        {
            // Coordinates and Across are rounded to whole metres with the invariant culture, so X
            // = 123.6 prints "124". The location name is set in backticks.
            sb.Append("| ").Append(r.Kind).Append(" | `").Append(r.Location).Append("` | ")
              .Append(r.X.ToString("0", inv)).Append(", ").Append(r.Z.ToString("0", inv)).Append(" | ")
              .Append(r.Across.ToString("0", inv)).Append(" | ").Append(N(r.Houses)).Append(" | ").Append(N(r.Built))
              .Append(" | ").Append(N(r.Designs)).Append(" | ").Append(N(r.Fallbacks)).Append(" |\n");
        }
        sb.Append("\n\"?\" = the place's zone is not loaded yet (no player has been near), so its houses are not built or not known.\n\n");
        return sb.ToString();
    }

    /// <summary>The companion CSV.</summary>
    public static string Csv(IList<VillageRow51R> rows)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The header line is always written, so null or empty rows give a CSV with only the
        // header.
        var sb = new StringBuilder("kind,location,x,z,across_m,houses,built,designs,fallbacks\n");
        // Unlike Markdown, this keeps the input order and writes the integer counts as raw
        // numbers, -1 included.
        foreach (var r in rows ?? new List<VillageRow51R>()) sb.Append(r.Kind).Append(',').Append(r.Location).Append(',')
            .Append(r.X.ToString("0", inv)).Append(',').Append(r.Z.ToString("0", inv)).Append(',')
            .Append(r.Across.ToString("0", inv)).Append(',').Append(r.Houses).Append(',').Append(r.Built).Append(',')
            .Append(r.Designs).Append(',').Append(r.Fallbacks).Append('\n');
        return sb.ToString();
    }

    public static VillageRow51R Row(string kindLabel, string location, float x, float z, Layouts47.LayoutFile47 layout,
        float across, bool anchorKnown, int built, int designs, int fallbacks)
    {
        var r = new VillageRow51R { Kind = kindLabel ?? "", Location = location ?? "", Layout = layout?.Name ?? "", X = x, Z = z, Across = across };
        // Houses is counted from the layout whether or not the anchor is known. It is the number
        // of entries Houses(layout, null) returns.
        r.Houses = Build.VillageRealise51R.Houses(layout, null).Count;
        // An unknown anchor sets all three built counts to -1, so the Markdown table shows them as
        // "?".
        r.Built = anchorKnown ? built : -1;
        r.Designs = anchorKnown ? designs : -1;
        r.Fallbacks = anchorKnown ? fallbacks : -1;
        return r;
    }
}
