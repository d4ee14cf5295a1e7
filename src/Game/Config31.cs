using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// Slice 31 (World recruitment) - the settings of the raisable-mob spawners: their Hammer
    /// costs, the own-clan discount, raise timing, leash and forge range, the alive cap, the
    /// per-player limit and the health and damage of the raised creatures per tier.
    /// </summary>
    internal static class VgConfig31
    {
        /// <summary>P-VAMP-31 1.8: Hammer cost of a Bat roost / Wolf den / Bone pile, as
        /// Item:Amount pairs (comma separated). Black Forest materials plus a Vampirizm blood
        /// item.</summary>
        internal static ConfigEntry<string> Tier1Recipe;

        /// <summary>P-VAMP-31 1.8: Hammer cost of a Volture roost / Ulv lair / Draugr pile -
        /// Mountain / Plains materials plus a Vampirizm blood item.</summary>
        internal static ConfigEntry<string> Tier2Recipe;

        /// <summary>P-VAMP-31 1.2: percentage of the cost a player pays when the spawner belongs to
        /// their own clan (the clan's two creature lines may be built at this price).</summary>
        internal static ConfigEntry<float> OwnClanCostPercent;

        /// <summary>P-VAMP-31 1.7: seconds between two raises of a spawner.</summary>
        internal static ConfigEntry<float> RaiseSeconds;

        /// <summary>P-VAMP-31 1.7: a raised creature further than this from its spawner walks
        /// back.</summary>
        internal static ConfigEntry<float> LeashMeters;

        /// <summary>P-VAMP-31 1.8: a spawner must be built this close to a Blood forge
        /// (metres).</summary>
        internal static ConfigEntry<float> ForgeRange;

        /// <summary>P-VAMP-31 1.3: health of a raised tier-1 creature (Bat, Wolf, Skeleton).</summary>
        internal static ConfigEntry<float> Tier1Health;

        /// <summary>P-VAMP-31 1.3: damage of a hit of a raised tier-1 creature.</summary>
        internal static ConfigEntry<float> Tier1Damage;

        /// <summary>P-VAMP-31 1.3: health of a raised tier-2 creature (Volture, Ulv, Draugr).</summary>
        internal static ConfigEntry<float> Tier2Health;

        /// <summary>P-VAMP-31 1.3: damage of a hit of a raised tier-2 creature.</summary>
        internal static ConfigEntry<float> Tier2Damage;

        /// <summary>P-VAMP-31 1.7: at most this many creatures of one spawner may be alive at the
        /// same time.</summary>
        internal static ConfigEntry<int> AliveCap;

        /// <summary>P-VAMP-31 1.2: extra creatures the cap allows for the builder's <i>own</i> clan
        /// spawners.</summary>
        internal static ConfigEntry<int> OwnClanExtraAlive;

        /// <summary>P-VAMP-31 1.7: at most this many spawners (of one kind) may belong to one player
        /// (0 = unlimited).</summary>
        internal static ConfigEntry<int> LimitPerKind;

        /// <summary>P-VAMP-31 1.3: let StarLevelSystem give raised creatures stars; off = always 1
        /// star level (off by default).</summary>
        internal static ConfigEntry<bool> AllowStars;

        /// <summary>
        /// Jotunn treats IsAdminOnly entries as server-controlled, so only an admin can change
        /// them. Each config class keeps its own copy of this helper.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            // There is no AcceptableValue here, so any text is stored. The Item:Amount pairs are
            // only read where the recipe is parsed.
            Tier1Recipe = cfg.Bind("Spawners", "Tier1Recipe", "RoundLog:10,Stone:15,Resin:10,DeerMeat:5", Admin(
                "P-VAMP-31 1.8: Hammer cost of the Bat roost, Wolf den and Bone pile (Black Forest "
                + "materials plus a Vampirizm blood item), as Item:Amount pairs. Built within "
                + "ForgeRange of a Blood forge."));
            Tier2Recipe = cfg.Bind("Spawners", "Tier2Recipe", "Obsidian:10,WolfPelt:4,Needle:5,LoxMeat:4", Admin(
                "P-VAMP-31 1.8: Hammer cost of the Volture roost, Ulv lair and Draugr pile (Mountain / "
                + "Plains materials plus a Vampirizm blood item)."));

            // At the default 50 %, Stone:15 becomes 7.5. Going by the description's "rounded up",
            // that is 8 Stone.
            OwnClanCostPercent = cfg.Bind("Spawners", "OwnClanCostPercent", 50f, Admin(
                "P-VAMP-31 1.2: share of the cost a vampire pays for their own clan's two spawners "
                + "(rounded up).", new AcceptableValueRange<float>(0f, 100f)));
            // The range allows 0, so with OwnClanExtraAlive also at 0 a spawner keeps no creature
            // alive.
            AliveCap = cfg.Bind("Spawners", "AliveCap", 3, Admin(
                "P-VAMP-31 1.7: creatures one spawner keeps alive.", new AcceptableValueRange<int>(0, 20)));
            OwnClanExtraAlive = cfg.Bind("Spawners", "OwnClanExtraAlive", 1, Admin(
                "P-VAMP-31 1.2: extra creatures alive for the builder's own clan's spawners.",
                new AcceptableValueRange<int>(0, 10)));
            // The lower bound of 5 s stops an admin from setting a spawner to raise every frame.
            RaiseSeconds = cfg.Bind("Spawners", "RaiseSeconds", 90f, Admin(
                "P-VAMP-31 1.7: seconds between two raises of one spawner.", new AcceptableValueRange<float>(5f, 3600f)));
            LimitPerKind = cfg.Bind("Spawners", "LimitPerKind", 3, Admin(
                "P-VAMP-31 1.7: spawners of each kind one player may have (0 = unlimited).",
                new AcceptableValueRange<int>(0, 100)));
            LeashMeters = cfg.Bind("Spawners", "LeashMeters", 40f, Admin(
                "P-VAMP-31 1.7: a raised creature further than this from its spawner walks back.",
                new AcceptableValueRange<float>(5f, 500f)));
            ForgeRange = cfg.Bind("Spawners", "ForgeRange", 20f, Admin(
                "P-VAMP-31 1.8: a spawner must be built this close to a Blood forge, in metres.",
                new AcceptableValueRange<float>(1f, 500f)));

            // Health has a floor of 1 and damage a floor of 0, so a raised creature may deal
            // nothing but never spawns with zero health.
            Tier1Health = cfg.Bind("Spawners", "Tier1Health", 80f, Admin(
                "P-VAMP-31 1.3: health of every tier-1 creature (Bat, Wolf, Skeleton).",
                new AcceptableValueRange<float>(1f, 100000f)));
            Tier1Damage = cfg.Bind("Spawners", "Tier1Damage", 15f, Admin(
                "P-VAMP-31 1.3: damage of every hit of a tier-1 creature.", new AcceptableValueRange<float>(0f, 10000f)));
            Tier2Health = cfg.Bind("Spawners", "Tier2Health", 250f, Admin(
                "P-VAMP-31 1.3: health of every tier-2 creature (Volture, Ulv, Draugr).",
                new AcceptableValueRange<float>(1f, 100000f)));
            Tier2Damage = cfg.Bind("Spawners", "Tier2Damage", 40f, Admin(
                "P-VAMP-31 1.3: damage of every hit of a tier-2 creature.", new AcceptableValueRange<float>(0f, 10000f)));

            // Off by default, so every raised creature has the fixed 1-star strength.
            AllowStars = cfg.Bind("Spawners", "AllowStars", false, Admin(
                "P-VAMP-31 1.3: let StarLevelSystem give raised creatures stars (off: always 1 star "
                + "level)."));
        }

        /// <summary>Alive cap of a player's spawner (<c>ownClan</c>: the builder's own clan gets the
        /// extra creatures).</summary>
        internal static int Cap(bool ownClan) => Spawners31.AliveCap(AliveCap?.Value ?? 3, ownClan, OwnClanExtraAlive?.Value ?? 1);

        /// <summary>
        /// Tier 3 is read from VgConfig32S, so this works before or after that class is bound.
        /// Every ?? fallback repeats the default given to Bind. Change both together, or an unbound
        /// read and a freshly written file will disagree.
        /// </summary>
        internal static float Health(int tier) =>
            Spawners32.TierHealth(tier, Tier1Health?.Value ?? 80f, Tier2Health?.Value ?? 250f, VgConfig32S.Tier3Health?.Value ?? 800f);

        internal static float Damage(int tier) =>
            Spawners32.TierDamage(tier, Tier1Damage?.Value ?? 15f, Tier2Damage?.Value ?? 40f, VgConfig32S.Tier3Damage?.Value ?? 80f);
    }

    /// <summary>
    /// P-VAMP-32 (World recruitment, the cave lairs) - the settings of the new spawners, the
    /// hunters' Neck pond and the Stone golem cairn.
    /// </summary>
    internal static class VgConfig32S
    {
        /// <summary>P-VAMP-32 2.2: Hammer cost of a Charred forge pyre / Asksvin nest /
        /// Abomination root (Ashlands materials plus blood).</summary>
        internal static ConfigEntry<string> Tier3Recipe;

        /// <summary>P-VAMP-32 3.3: Hammer cost of the hunters' Neck pond (mortal only, on their
        /// own clan's land, in water).</summary>
        internal static ConfigEntry<string> HunterRecipe;

        /// <summary>P-VAMP-32 3.4: Hammer cost of the Stone golem cairn.</summary>
        internal static ConfigEntry<string> CairnRecipe;

        /// <summary>P-VAMP-32 2.3: health of a raised tier-3 creature (also the Stone golem).</summary>
        internal static ConfigEntry<float> Tier3Health;

        /// <summary>P-VAMP-32 2.3: damage of a hit of a raised tier-3 creature.</summary>
        internal static ConfigEntry<float> Tier3Damage;

        /// <summary>
        /// Copy of VgConfig31.Admin, kept local to this class.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Also binds the tier-3 health/damage that <see cref="VgConfig31.Health"/> /
        /// <see cref="VgConfig31.Damage"/> read for tier 3.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Tier3Recipe = cfg.Bind("Spawners", "Tier3Recipe", "Grausten:20,CharredBone:10,Bloodbag:6,LoxMeat:6", Admin(
                "P-VAMP-32 2.2: Hammer cost of the Charred forge pyre, Asksvin nest and Abomination "
                + "root (Ashlands materials plus blood)."));
            Tier3Health = cfg.Bind("Spawners", "Tier3Health", 800f, Admin(
                "P-VAMP-32 2.3: health of every tier-3 creature (Charred warrior and archer, Asksvin, "
                + "Abomination, the Stone golem).", new AcceptableValueRange<float>(1f, 100000f)));
            Tier3Damage = cfg.Bind("Spawners", "Tier3Damage", 80f, Admin(
                "P-VAMP-32 2.3: damage of every hit of a tier-3 creature.", new AcceptableValueRange<float>(0f, 10000f)));
            // Bound under "Spawners" although the Neck pond's recipe sits under "Golem".
            MinWaterDepth = cfg.Bind("Spawners", "MinWaterDepth", 0.5f, Admin(
                "P-VAMP-32 2.2: the Leech pool and the Neck pond must stand at least this deep under "
                + "water, in metres.", new AcceptableValueRange<float>(0f, 20f)));

            // The field is HunterRecipe but the key is NeckPondRecipe. Renaming the key would
            // leave a saved value unread, and the default would apply again.
            HunterRecipe = cfg.Bind("Golem", "NeckPondRecipe", "Wood:10,Stone:10,NeckTail:4", Admin(
                "P-VAMP-32 3.3: Hammer cost of the hunters' Neck pond (mortals only, on their own "
                + "clan's land, in water)."));
            CairnRecipe = cfg.Bind("Golem", "CairnRecipe", "Stone:40,Crystal:8,TrophySGolem:1", Admin(
                "P-VAMP-32 3.4: Hammer cost of the Stone golem cairn (mortals only, on their own "
                + "clan's land)."));
            GolemLimit = cfg.Bind("Golem", "GolemLimit", 1, Admin(
                "P-VAMP-32 3.4: living golems (and unraised cairns) one player may have (0 = unlimited).",
                new AcceptableValueRange<int>(0, 20)));
            RiseSeconds = cfg.Bind("Golem", "RiseSeconds", 8f, Admin(
                "P-VAMP-32 3.4: seconds the cairn takes to sink while the golem rises.",
                new AcceptableValueRange<float>(0f, 60f)));
            // Same key name as VgConfig31.LeashMeters, but BepInEx identifies an entry by section
            // plus key. "Golem"/"LeashMeters" is therefore a separate entry from
            // "Spawners"/"LeashMeters".
            GolemLeash = cfg.Bind("Golem", "LeashMeters", 40f, Admin(
                "P-VAMP-32 3.4: the golem fights only within this many metres of the nearest route "
                + "point (of its spot with no route).", new AcceptableValueRange<float>(5f, 500f)));
        }

        /// <summary>The recipe of one spawner definition (P-VAMP-32 1.1).</summary>
        internal static string Recipe(SpawnerDef d)
        {
            // Kind is checked before Hunters and Tier, so a cairn or Bear den always gets its own
            // recipe. CairnRecipe has no ?. fallback, so this needs Bind to have run.
            if (d.Kind == SpawnerKind.GolemCairn) return CairnRecipe.Value;
            // P-VAMP-34 2.1: the hunters' Bear den
            if (d.Kind == SpawnerKind.BearDen) return VgConfig34.BearDenRecipe?.Value ?? "Wood:10,Stone:10,BjornHide:4";
            // Hunters comes before the tier test, so a hunter spawner never takes a tier recipe.
            if (d.Hunters) return HunterRecipe.Value;
            // Tier 3 or higher all share Tier3Recipe (tier 4 → Tier3Recipe). Any tier other than 2
            // or 3+ falls to Tier1Recipe, including 0 and negative tiers.
            return d.Tier >= 3 ? Tier3Recipe.Value : (d.Tier == 2 ? VgConfig31.Tier2Recipe.Value : VgConfig31.Tier1Recipe.Value);
        }

        /// <summary>P-VAMP-32 3.4: how long the cairn sinks while the golem rises.</summary>
        internal static ConfigEntry<float> RiseSeconds;

        /// <summary>P-VAMP-32 3.4: the leash radius of one Stone golem.</summary>
        internal static ConfigEntry<float> GolemLeash;

        /// <summary>P-VAMP-32 2.2: how deep the Leech pool and the Neck pond must stand under water
        /// (metres).</summary>
        internal static ConfigEntry<float> MinWaterDepth;

        /// <summary>P-VAMP-32 3.4: living golems (and unraised cairns) one player may have
        /// (0 = unlimited).</summary>
        internal static ConfigEntry<int> GolemLimit;
    }
}
