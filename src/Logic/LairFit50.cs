/*
 * Holds the grid and world-size constants and the biome bit flags, and builds the kind lists that
 * Drop places in order. DefaultKinds assembles the fixed entries, one per village site from
 * VillageSites41 and one per settlement site from WorldGen43b. DefaultKinds51 takes that list and
 * adds each town's or village's size across and its guard role, and BiomeFlag turns the biome
 * names in those tables into flags.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    public static partial class LairFit50
    {
        /// <summary>
        /// Drop's 210-cell grid times Cell covers exactly twice World, so the grid spans the whole
        /// world circle.
        /// </summary>
        public const float Cell = 100f;
        public const float World = 10500f;
        // Past here the height curve starts sinking the ground towards the sea.
        public const float Land = 10000f;

        // The game's own biome flags, spelled out once so every table reads them
        // the same way.
        public const int BiomeMeadows = 1 << 0;
        /// <summary>
        /// Each biome has its own bit, so a kind can OR several into one mask and Drop tests a cell
        /// with a single AND.
        /// </summary>
        public const int BiomeSwamp = 1 << 1;
        public const int BiomeMountain = 1 << 2;
        public const int BiomeBlackForest = 1 << 3;
        public const int BiomePlains = 1 << 4;
        public const int BiomeAshLands = 1 << 5;
        public const int BiomeDeepNorth = 1 << 6;
        public const int BiomeOcean = 1 << 8;
        public const int BiomeMistlands = 1 << 9;

        // Every kind the world definition grows, and the places it puts them.
        public static List<FitKind50> DefaultKinds()
        {
            // Drop places kinds in this list order, so these first three entries claim ground
            // before any village or settlement does.
            var kinds = new List<FitKind50>
            {
                new FitKind50("VG_Lair_Enoch", 1, BiomeAshLands, 9250f, 10050f, 1000f, "vg_elder_lair", true, true),
                new FitKind50("VG_Lair_Irad", 1, BiomeDeepNorth, 9000f, 10050f, 1000f, "vg_elder_lair", true, true),
                new FitKind50("VG_Lair_Zillah", 1, BiomeDeepNorth, 9250f, 10050f, 1000f, "vg_elder_lair", true, true),
            };

            foreach (var v in VillageSites41.Sites)
            {
                int flags = 0;
                // Names are split on commas and trimmed; an unrecognised name adds nothing, so a
                // site whose names all miss gets mask 0 and never places.
                foreach (string b in v.Biomes.Split(','))
                    flags |= BiomeFlag(b.Trim());
                kinds.Add(new FitKind50(v.Location, v.DefaultCount, flags, 300f, Land, 600f, "VG_VillageSite", true, false));
            }

            kinds.Add(new FitKind50("VS_MeadowsVillage", 35, BiomeMeadows, 700f, Land, 900f, "vs_settlements", true, false));
            kinds.Add(new FitKind50("VG_Eikthyrnir", 3, BiomeMeadows, 3100f, 5100f, 0f, "", true, false));
            kinds.Add(new FitKind50("VG_GDKing", 4, BiomeBlackForest, 8000f, Land, 3000f, "", true, false));
            kinds.Add(new FitKind50("VG_Bonemass", 5, BiomeSwamp, 4500f, 6000f, 3000f, "", true, false));
            kinds.Add(new FitKind50("VG_Dragonqueen", 3, BiomeMountain, 8000f, Land, 3000f, "", true, false));
            kinds.Add(new FitKind50("VG_GoblinKing", 4, BiomePlains, 6000f, 8000f, 3000f, "", true, false));
            kinds.Add(new FitKind50("VG_Mistlands_DvergrBossEntrance1", 5, BiomeMistlands, 8500f, Land, 2048f, "DvergrBoss", true, false));
            kinds.Add(new FitKind50("VG_FaderLocation", 3, BiomeAshLands, 9000f, World, 2048f, "FaderBoss", true, false));
            kinds.Add(new FitKind50("VG_Hildir_crypt", 3, BiomeBlackForest, 8000f, Land, 3000f, "", true, false));
            kinds.Add(new FitKind50("VG_Hildir_cave", 3, BiomeMountain, 8000f, Land, 2000f, "", true, false));
            kinds.Add(new FitKind50("VG_Lair_Serpent", 1, BiomeMeadows | BiomeSwamp | BiomeMountain | BiomeBlackForest | BiomePlains | BiomeMistlands, 9000f, Land, 2000f, "", true, false));
            kinds.Add(new FitKind50("VS_ForestOutpost", 80, BiomeBlackForest, 600f, Land, 600f, "vs_settlements", false, false));
            kinds.Add(new FitKind50("VS_PlainsSteading", 50, BiomePlains, 1500f, Land, 800f, "vs_settlements", false, false));
            kinds.Add(new FitKind50("VS_ClanlessCamp", 60, BiomeMeadows | BiomeBlackForest | BiomePlains, 900f, Land, 700f, "vs_camps", false, false));
            foreach (var s in ZaltaVel.Logic.Settlements43.WorldGen43b.Sites)
                kinds.Add(new FitKind50(s.Location, s.DefaultCount, BiomeFlag(s.Biome), s.DefaultMinDistance, Land, s.DefaultSpacing, s.Group, s.Prioritized, false));
            return kinds;
        }

        // The game's biome names, so a table can say which it means.
        public static int BiomeFlag(string name)
        {
            // Matching is exact and case-sensitive; "Ocean" and any other name give 0.
            switch (name)
            {
                case "Meadows": return BiomeMeadows;
                case "Swamp": return BiomeSwamp;
                case "Mountain": return BiomeMountain;
                case "BlackForest": return BiomeBlackForest;
                case "Plains": return BiomePlains;
                case "AshLands": return BiomeAshLands;
                case "DeepNorth": return BiomeDeepNorth;
                case "Mistlands": return BiomeMistlands;
                default: return 0;
            }
        }

        // The default kinds with each settlement's and village's size across, and which of them
        // keep a guard distance and which are kept clear of.
        public static List<FitKind50> DefaultKinds51()
        {
            // DefaultKinds builds new objects on every call, so setting sizes and roles here
            // leaves other lists untouched.
            var kinds = DefaultKinds();
            foreach (var kind in kinds)
            {
                var town = ZaltaVel.Logic.Settlements43.Settlements51R.ByLocation(kind.Name);
                if (town != null)
                {
                    kind.Diameter = ZaltaVel.Logic.Settlements43.Settlements51R.Across(town);
                    // Settlement towns become Guarded, so with a guard distance they keep clear of
                    // villages, other targets and lairs already placed.
                    kind.Guarded = true;
                }
                else
                {
                    var site = VillageSites41.ByLocation(kind.Name);
                    if (site != null)
                    {
                        var def = ZaltaVel.Logic.Settlements43.Settlements51R.TownOf(site.Kind);
                        // A village takes its town's size across when its Kind maps to a town
                        // definition, and otherwise twice its default radius: radius 150 gives
                        // 300.
                        kind.Diameter = def != null ? ZaltaVel.Logic.Settlements43.Settlements51R.Across(def) : 2f * site.DefaultRadius;
                        kind.GuardTarget = true;
                    }
                    else if (!kind.Lair && kind.Name.StartsWith("VG_", StringComparison.Ordinal))
                    {
                        kind.GuardTarget = true;
                    }
                }
            }
            return kinds;
        }
    }
}
