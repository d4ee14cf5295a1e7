using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
public static class TownScenery53_1
{
    /// <summary>count of networked pieces at which stamping becomes a
    /// measurable cost and the player deserves a word first</summary>
    public const int WarnNetworked = 3000;

    public const string KeyPlotPrefix = "vg_p53_1_plot_";
    public const string KeyBiome = "vg_p53_1_biome";
    public static string KeyPlot(string plot) { return KeyPlotPrefix + plot; }

    /// <summary>Layouts built whole as scenery towns.</summary>
    public static readonly string[] Layouts = new[] { "town-market" };

    public static bool IsSceneryTown(string layout, bool enabled = true)
    {
        // Null-safe exact match against Layouts. A disabled flag always gives false.
        return enabled && layout != null && Array.IndexOf(Layouts, layout) >= 0;
    }

    /// <summary>A piece that carries network state: a bed, a door, a
    /// station, a container, a light, a seat, or anything the catalogue does
    /// not know.</summary>
    public static bool Networked(string prefab, Catalogue cat)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return false;
        }
        // Beds, doors and stations are known by name, so they count even when the catalogue entry
        // carries none of the flags.
        if (HouseRoles51R.IsAnyBed(prefab) || HouseRoles51R.IsDoor(prefab, cat)
            || LayoutRules47.IsStation(prefab))
        {
            return true;
        }
        PieceInfo info;
        // With no catalogue, or a prefab it lacks, the piece counts as networked, so the count
        // errs high.
        if (cat == null || !cat.TryGet(prefab, out info))
        {
            return true;
        }
        return info.IsDoor || info.IsStation || info.IsContainer || info.IsLight
            || info.SeatAttach != null || info.Door != null;
    }

    public static int CountNetworked(IEnumerable<string> prefabs, Catalogue cat)
    {
        return (prefabs ?? Enumerable.Empty<string>()).Count(p => Networked(p, cat));
    }
}
}
