/*
 * Describes the spawner kinds as SpawnerDef records and holds the pure rules the game asks before
 * and while a spawner works: who may place it, what it costs, how many creatures it keeps alive,
 * when it raises the next one and whom those creatures treat as enemies. Spawners31 owns the first
 * six kinds and the base rules. Spawners32 adds more kinds, the hunter-side kinds and the golem
 * cairn, and its checks wrap or extend the Spawners31 ones. All joins the def tables of
 * Spawners31, Spawners32 and Spawners34 once, and Def and ByPrefab search that joined array. Apart
 * from the cached _all array the methods keep no state, and the rule methods decide only from
 * their arguments.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// One spawner kind's static data. Defs from P31 set Creature and BasePrefab but leave
    /// Creatures and BaseCandidates null, while the Spawners32 builder and the bear den fill all
    /// four, putting the first list entry in the single field.
    /// </summary>
    public sealed class SpawnerDef
    {
        public SpawnerKind Kind;
        public string Prefab = "";
        public string Clan = "";
        public int Tier;
        public string Creature = "";
        public string[] Creatures;
        public string BasePrefab = "";
        public string[] BaseCandidates;
        public string[] LookPrefabs = System.Array.Empty<string>();
        public bool NightOnly;
        public bool WaterOnly;
        public bool Hunters;
        public bool OneTime;
        public string NameToken = "";
        public string DescToken = "";

        /// <summary>
        /// An empty Clan marks a kind that OwnClan never matches, because OwnClan needs a
        /// non-empty, exact clan match.
        /// </summary>
        public bool EveryClan { get { return string.IsNullOrEmpty(Clan); } }
        /// <summary>
        /// Builds a new array from IconsFor on each read, and a kind missing from that switch
        /// yields an empty array.
        /// </summary>
        public string[] IconPrefabs { get { return Spawners31.IconsFor(Kind); } }
    }

    // HARD RULES:
    //   - Only vampires build.
    //   - One cost for every vampire, halved for the clan the spawner calls for.
    //   - Place only inside a forge's range.
    //   - Per-kind cap. The newest past the cap stand down.
    public static class Spawners31
    {
        /// <summary>
        /// Default values for parameters the rule methods below take, such as ownClanPercent of
        /// Cost or limitPerKind of CanPlace; the methods themselves read only their arguments.
        /// </summary>
        public const string PrefabPrefix              = "VG_Spawner_";
        public const float  DefaultOwnClanCostPercent = 50f;
        public const int    DefaultOwnClanExtraAlive  = 1;
        public const int    DefaultAliveCap           = 3;
        public const float  DefaultRaiseSeconds       = 90f;
        public const int    DefaultLimitPerKind       = 3;
        public const float  DefaultLeashMeters        = 40f;
        public const float  DefaultForgeRange         = 20f;
        /// <summary>
        /// Values for the t1 and t2 parameters of TierHealth and TierDamage; tier 3 and up has its
        /// own values in Spawners32.
        /// </summary>
        public const float  Tier1Health               = 80f;
        public const float  Tier1Damage               = 15f;
        public const float  Tier2Health               = 250f;
        public const float  Tier2Damage               = 40f;

        /// <summary>
        /// Cache for All: null until the first read, then the joined array is reused, so Def and
        /// ByPrefab search the same instances each time.
        /// </summary>
        static SpawnerDef[] _all;
        /// <summary>
        /// The first six kinds, two per clan, at tiers 1 and 2. They leave Creatures null, which
        /// CreatureFor in Spawners32 handles by falling back to Creature.
        /// </summary>
        public static readonly SpawnerDef[] P31 =
        {
            new SpawnerDef { Kind = SpawnerKind.BatRoost,  Prefab = "VG_Spawner_BatRoost",
                             Clan = "enochians",  Tier = 1, Creature = "Bat",
                             BasePrefab = "Spawner_DraugrPile", LookPrefabs = new[]{ "Feathers", "TrophyDeer" },
                             NameToken = "$vg_piece_p31_bat_roost", DescToken = "$vg_piece_p31_bat_roost_desc" },
            new SpawnerDef { Kind = SpawnerKind.VoltureRoost, Prefab = "VG_Spawner_VoltureRoost",
                             Clan = "enochians",  Tier = 2, Creature = "Volture",
                             BasePrefab = "Spawner_DraugrPile", LookPrefabs = new[]{ "Feathers", "TrophyVolture" },
                             NameToken = "$vg_piece_p31_volture_roost", DescToken = "$vg_piece_p31_volture_roost_desc" },
            new SpawnerDef { Kind = SpawnerKind.WolfDen,    Prefab = "VG_Spawner_WolfDen",
                             Clan = "iradites",   Tier = 1, Creature = "Wolf",
                             BasePrefab = "BonePileSpawner", LookPrefabs = new[]{ "WolfPelt", "TrophyWolf" },
                             NameToken = "$vg_piece_p31_wolf_den", DescToken = "$vg_piece_p31_wolf_den_desc" },
            new SpawnerDef { Kind = SpawnerKind.UlvLair,    Prefab = "VG_Spawner_UlvLair",
                             Clan = "iradites",   Tier = 2, Creature = "Ulv",
                             BasePrefab = "BonePileSpawner", LookPrefabs = new[]{ "WolfPelt", "TrophyUlv" },
                             NameToken = "$vg_piece_p31_ulv_lair", DescToken = "$vg_piece_p31_ulv_lair_desc" },
            new SpawnerDef { Kind = SpawnerKind.BonePile,   Prefab = "VG_Spawner_BonePile",
                             Clan = "zillahites", Tier = 1, Creature = "Skeleton",
                             BasePrefab = "BonePileSpawner",    LookPrefabs = new[]{ "TrophySkeleton" },
                             NameToken = "$vg_piece_p31_bone_pile",   DescToken = "$vg_piece_p31_bone_pile_desc" },
            new SpawnerDef { Kind = SpawnerKind.DraugrPile, Prefab = "VG_Spawner_DraugrPile",
                             Clan = "zillahites", Tier = 2, Creature = "Draugr",
                             BasePrefab = "Spawner_DraugrPile", LookPrefabs = new[]{ "TrophyDraugr" },
                             NameToken = "$vg_piece_p31_draugr_pile", DescToken = "$vg_piece_p31_draugr_pile_desc" },
        };

        // The other kinds are appended from Spawners32 and Spawners34.
        public static SpawnerDef[] All { get { return _all ?? (_all = Join(Join(P31, Spawners32.New), Spawners34.New)); } }

        /// <summary>
        /// Returns a new array with a's items first, then b's, so in All the P31 kinds come first,
        /// then Spawners32's, then Spawners34's; Def and ByPrefab return the first match in that
        /// order.
        /// </summary>
        static SpawnerDef[] Join(SpawnerDef[] a, SpawnerDef[] b)
        {
            SpawnerDef[] c = new SpawnerDef[a.Length + b.Length];
            a.CopyTo(c, 0);
            b.CopyTo(c, a.Length);
            return c;
        }

        // Trophies and materials shown as the kind's icons.
        public static string[] IconsFor(SpawnerKind k)
        {
            // Icon lists are kept apart from each def's LookPrefabs and may differ from them, e.g.
            // BatRoost shows TrophyBat here but TrophyDeer in its look.
            switch (k)
            {
                case SpawnerKind.BatRoost:         return new[] { "TrophyBat",              "BatWing",         "Feathers" };
                case SpawnerKind.VoltureRoost:     return new[] { "TrophyVolture",          "Feathers" };
                case SpawnerKind.WolfDen:          return new[] { "TrophyWolf",             "WolfPelt" };
                case SpawnerKind.UlvLair:          return new[] { "TrophyUlv",              "WolfPelt" };
                case SpawnerKind.BonePile:         return new[] { "TrophySkeleton",         "BoneFragments" };
                case SpawnerKind.DraugrPile:       return new[] { "TrophyDraugr",           "Entrails" };
                case SpawnerKind.DeathsquitoSwarm: return new[] { "TrophyDeathquito",       "Needle" };
                case SpawnerKind.TwitcherSwarm:    return new[] { "TrophyCharredTwitcher",  "CharredBone",     "TrophyCharredMelee" };
                case SpawnerKind.CharredPyre:      return new[] { "TrophyCharredMelee",     "TrophyCharredArcher", "CharredBone" };
                case SpawnerKind.BoarWallow:       return new[] { "TrophyBoar",             "LeatherScraps" };
                case SpawnerKind.AsksvinNest:      return new[] { "TrophyAsksvin",          "AsksvinEgg" };
                case SpawnerKind.FireGeyser:       return new[] { "TrophySurtling",         "SurtlingCore" };
                case SpawnerKind.OozerVat:         return new[] { "TrophyBlob",             "Ooze" };
                case SpawnerKind.AbominationRoot:  return new[] { "TrophyAbomination",      "Root" };
                case SpawnerKind.GhostUrn:         return new[] { "TrophyGhost",            "Ectoplasm" };
                case SpawnerKind.TickCluster:      return new[] { "TrophyTick",             "Bloodbag" };
                case SpawnerKind.LeechPool:        return new[] { "TrophyLeech",            "Bloodbag" };
                case SpawnerKind.WraithLantern:    return new[] { "TrophyWraith",           "Chain" };
                case SpawnerKind.NeckPond:         return new[] { "TrophyNeck",             "NeckTail" };
                case SpawnerKind.GolemCairn:       return new[] { "TrophySGolem",           "Crystal",         "stone_pile" };
                case SpawnerKind.BearDen:          return new[] { "TrophyBjorn",            "BjornHide",       "TrophyBoar" };
            }
            // Any kind not listed above gets an empty array rather than null.
            return new string[0];
        }

        /// <summary>
        /// Linear scan of All that returns the first def with that kind, or null when none matches.
        /// </summary>
        public static SpawnerDef Def(SpawnerKind k)
        {
            foreach (SpawnerDef d in All) if (d.Kind == k) return d;
            return null;
        }
        /// <summary>
        /// Null or empty input returns null at once; otherwise the match is exact and
        /// case-sensitive against the full prefab name, e.g. "VG_Spawner_WolfDen".
        /// </summary>
        public static SpawnerDef ByPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (SpawnerDef d in All) if (string.Equals(d.Prefab, prefab, StringComparison.Ordinal)) return d;
            return null;
        }

        /// <summary>
        /// Spawners31.CanPlace rests on this vampire flag alone; Spawners32.CanPlace has its own
        /// vampire and mortal checks.
        /// </summary>
        public static bool CanBuild(bool isVampire) { return isVampire; }

        /// <summary>
        /// True only for a non-null def, a non-empty builder clan and an exact ordinal match, so
        /// clan-less kinds (Clan "") never count as own clan.
        /// </summary>
        public static bool OwnClan(string builderClan, SpawnerDef d)
        {
            return d != null && !string.IsNullOrEmpty(builderClan) && string.Equals(builderClan, d.Clan, StringComparison.Ordinal);
        }

        // Same cost for everyone; ceil(base * pct/100), at least 1, when OwnClan.
        public static int Cost(int baseAmount, bool ownClan, float ownClanPercent)
        {
            // Zero or negative base costs come out as 0, whatever the clan.
            if (baseAmount <= 0) return 0;
            if (!ownClan) return baseAmount;
            // The percent is clamped to 0..100 before use and the result is rounded up. For
            // example, base 7 at 50 gives ceil(3.5) = 4, and base 1 at 0 gives 0, which the next
            // line lifts to 1.
            int disc = (int)Math.Ceiling(baseAmount * Math.Max(0f, Math.Min(100f, ownClanPercent)) / 100.0);
            return disc >= 1 ? disc : 1;
        }

        // Own clan: + ownClanExtra alive.
        public static int AliveCap(int baseCap, bool ownClan, int ownClanExtra)
        {
            // Negative inputs count as 0. For example, baseCap 3 with ownClanExtra 1 gives 4 for
            // the own clan and 3 for others, and baseCap -2 gives 1 or 0.
            return Math.Max(0, baseCap) + (ownClan ? Math.Max(0, ownClanExtra) : 0);
        }

        // No forge, no spawner.
        public static PlaceCheck CanPlace(bool isVampire, SpawnerDef d, int alreadyOfKind,
            int limitPerKind, float forgeDistance, float forgeRange)
        {
            // The checks run in this order, so the first failing one is the reason reported:
            // unknown kind, then not a vampire, then no forge, then the per-kind limit.
            if (d == null) return PlaceCheck.UnknownKind;
            if (!CanBuild(isVampire)) return PlaceCheck.NotVampire;
            // Written as a negated <= so that a NaN distance or range also fails; a distance equal
            // to the range still passes.
            if (!(forgeDistance <= forgeRange)) return PlaceCheck.NoForge;
            // A limit of 0 or less means no per-kind limit. alreadyOfKind counts pieces placed
            // before this one, so with limit 3 the fourth is refused.
            if (limitPerKind > 0 && alreadyOfKind >= limitPerKind) return PlaceCheck.LimitReached;
            return PlaceCheck.Ok;
        }

        // Which indexes stand down. Keeps the oldest 'limit'.
        public static List<int> OverLimit(IList<double> placedAt, int limitPerKind)
        {
            // Returns the indexes into placedAt of the pieces beyond the oldest limitPerKind,
            // ordered oldest first among themselves.
            List<int> over = new List<int>();
            // With no limit, no list, or a count within the limit, nothing stands down.
            if (limitPerKind <= 0 || placedAt == null || placedAt.Count <= limitPerKind) return over;

            // Sorts indexes rather than times so the result still points at the caller's
            // positions.
            List<int> order = new List<int>();
            for (int i = 0; i < placedAt.Count; i++) order.Add(i);
            order.Sort(delegate(int a, int b)
            {
                // Earlier placement time comes first, and equal times fall back to list order, so
                // the earlier entry counts as older. For example, placedAt [5, 2, 9, 2] with limit
                // 2 sorts to indexes 1, 3, 0, 2 and returns [0, 2].
                if (placedAt[a] != placedAt[b]) return placedAt[a].CompareTo(placedAt[b]);
                return a.CompareTo(b);
            });
            // Every entry after the first limitPerKind sorted ones is over the limit.
            for (int k = limitPerKind; k < order.Count; k++) over.Add(order[k]);
            return over;
        }

        /// <summary>
        /// Two tiers only: tier 2 and above take t2, and any lower tier, including 0 or negative,
        /// takes t1. Spawners32 has the three-tier form.
        /// </summary>
        public static float TierHealth(int tier,  float t1, float t2) { return tier >= 2 ? t2 : t1; }
        public static float TierDamage(int tier,  float t1, float t2) { return tier >= 2 ? t2 : t1; }

        // Scales the vanilla damage to the tier's.
        public static float DamageFactor(float vanillaTotal, float tierDamage)
        {
            // A vanilla total at or below 0.0001, a tier damage of 0 or less, or NaN in either
            // leaves damage unscaled at 1. Otherwise, for example, vanilla 60 and tier 15 give
            // 0.25.
            if (!(vanillaTotal > 0.0001f) || !(tierDamage > 0f)) return 1f;
            return tierDamage / vanillaTotal;
        }

        // Creature's clan vs the target's. null = no opinion.
        public static bool? IsEnemy(string creatureClan, bool active, TargetKind kind,
            bool targetIsVampire, string targetClan, bool targetDead)
        {
            // An inactive spawner, a clan-less creature or a dead target gives null before any
            // clan test.
            if (!active || string.IsNullOrEmpty(creatureClan) || targetDead) return null;
            // A target without a clan is never same clan, so it counts as a stranger below.
            bool sameClan = !string.IsNullOrEmpty(targetClan)
                && string.Equals(targetClan, creatureClan, StringComparison.Ordinal);
            switch (kind)
            {
                // Mortal players are always enemies, and vampire players only when from another
                // clan. Tame creatures follow the same rule on the same flags.
                case TargetKind.Player:  return !targetIsVampire || !sameClan;
                // Raised creatures go by clan alone, whatever targetIsVampire says.
                case TargetKind.Raised:  return !sameClan;
                case TargetKind.Tame:    return !targetIsVampire || !sameClan;
            }
            // Any other TargetKind gives null too.
            return null;
        }

        // Outside clan land, or on land under a raid.
        public static bool CanDamage(bool inClanLand, bool raidOnThatLand) { return !inClanLand || raidOnThatLand; }

        /// <summary>
        /// Needs a vampire builder, a live count below cap, and at least the interval since the
        /// last raise, with the interval floored at 1 second. For example, interval 90 and a last
        /// raise at 100 allow raising from now 190 on. Spawners32.ShouldRaise passes its
        /// builderActive here in place of the vampire flag.
        /// </summary>
        public static bool ShouldRaise(bool builderIsVampire, int alive, int cap,
            double lastRaise, double now, float intervalSeconds)
            { return builderIsVampire && alive < cap && (now - lastRaise) >= Math.Max(1f, intervalSeconds); }

        /// <summary>
        /// A leash of 0 or less turns walking back off; otherwise only a distance strictly beyond
        /// the leash triggers it.
        /// </summary>
        public static bool WalkBack(float distance, float leash) { return leash > 0f && distance > leash; }

        // Stars only when allowed; at least level 1.
        public static int Level(bool allowStars, int slsLevel) { return allowStars ? Math.Max(1, slsLevel) : 1; }
    }

    // Kinds added after the first six, and the golem-cairn rules.
    public static class Spawners32
    {
        /// <summary>
        /// Same text as Spawners31.PrefabPrefix; V and the bear den put it before each kind's name.
        /// </summary>
        public const string P = "VG_Spawner_";

        // The hunters' side.
        public const string HunterSide = "hunters";

        /// <summary>
        /// Values for the t3 parameter of the three-tier TierHealth and TierDamage below.
        /// </summary>
        public const float Tier3Health = 800f;
        public const float Tier3Damage = 80f;

        /// <summary>
        /// Default values for the golemLimit parameter of CanPlace and CanRaise and the riseSeconds
        /// parameter of RiseFraction.
        /// </summary>
        public const int   DefaultGolemLimit  = 1;
        public const float DefaultRiseSeconds = 8f;

        // How far below the water level the ground must be to count as water.
        public const float DefaultMinWaterDepth = 0.5f;

        // How near a player must be to count as the tamer.
        public const float TamerRange = 30f;

        /// <summary>
        /// Shared candidate lists for base prefabs. The first entry becomes BasePrefab, so Draugr
        /// and Bones differ only in which comes first. V stores these arrays as they are, so every
        /// def using one holds the same instance.
        /// </summary>
        static readonly string[] Draugr = new[] { "Spawner_DraugrPile", "BonePileSpawner" };
        static readonly string[] Bones  = new[] { "BonePileSpawner", "Spawner_DraugrPile" };

        /// <summary>
        /// Each entry goes through V. The clan-less kinds have an empty Clan, so OwnClan never
        /// matches them, and the last two are wrapped in Hunter, which marks them for the mortal
        /// side. The optional trailing bools are night and water, so GhostUrn and WraithLantern are
        /// NightOnly and LeechPool and NeckPond are WaterOnly.
        /// </summary>
        public static readonly SpawnerDef[] New = new[]
        {
            // --- Enochians -----------------------------------------------
            V(SpawnerKind.DeathsquitoSwarm, "DeathsquitoSwarm", "$vg_piece_p32_deathsquito_swarm", "$vg_piece_p32_deathsquito_swarm_desc",
              "enochians", 1, new[]{ "Deathsquito" }, Draugr, new[]{ "TrophyDeathquito", "Feathers" }),
            V(SpawnerKind.TwitcherSwarm,    "TwitcherSwarm",    "$vg_piece_p32_twitcher_swarm",    "$vg_piece_p32_twitcher_swarm_desc",
              "enochians", 1, new[]{ "Charred_Twitcher" }, Draugr, new[]{ "CharredBone", "TrophyCharredMelee" }),
            V(SpawnerKind.CharredPyre,      "CharredPyre",      "$vg_piece_p32_charred_pyre",      "$vg_piece_p32_charred_pyre_desc",
              "enochians", 3, new[]{ "Charred_Melee", "Charred_Archer" },
              new[]{ "Spawner_CharredStone", "Spawner_CharredStone_event", "Spawner_DraugrPile" },
              new[]{ "TrophyCharredMelee", "TrophyCharredArcher" }),

            // --- Iradites ------------------------------------------------
            V(SpawnerKind.BoarWallow,       "BoarWallow",       "$vg_piece_p32_boar_wallow",       "$vg_piece_p32_boar_wallow_desc",
              "iradites",  1, new[]{ "Boar" }, Bones, new[]{ "TrophyBoar", "LeatherScraps" }),
            V(SpawnerKind.AsksvinNest,      "AsksvinNest",      "$vg_piece_p32_asksvin_nest",      "$vg_piece_p32_asksvin_nest_desc",
              "iradites",  3, new[]{ "Asksvin" }, Bones, new[]{ "TrophyAsksvin", "AsksvinEgg" }),

            // --- Zillahites ----------------------------------------------
            V(SpawnerKind.FireGeyser,       "FireGeyser",       "$vg_piece_p32_fire_geyser",       "$vg_piece_p32_fire_geyser_desc",
              "zillahites", 1, new[]{ "Surtling" },
              new[]{ "FireHole", "Spawner_FireHole", "Spawner_DraugrPile" },
              new[]{ "TrophySurtling", "SurtlingCore" }),
            V(SpawnerKind.OozerVat,         "OozerVat",         "$vg_piece_p32_oozer_vat",         "$vg_piece_p32_oozer_vat_desc",
              "zillahites", 2, new[]{ "Blob" }, Draugr, new[]{ "TrophyBlob", "Ooze" }),
            V(SpawnerKind.AbominationRoot,  "AbominationRoot",  "$vg_piece_p32_abomination_root",  "$vg_piece_p32_abomination_root_desc",
              "zillahites", 3, new[]{ "Abomination" }, Draugr, new[]{ "TrophyAbomination", "Root" }),

            // --- Clan-less -----------------------------------------------
            V(SpawnerKind.GhostUrn,         "GhostUrn",         "$vg_piece_p32_ghost_urn",         "$vg_piece_p32_ghost_urn_desc",
              "", 1, new[]{ "Ghost" }, Bones, new[]{ "Ectoplasm" }, true),
            V(SpawnerKind.TickCluster,      "TickCluster",      "$vg_piece_p32_tick_cluster",      "$vg_piece_p32_tick_cluster_desc",
              "", 1, new[]{ "Tick" }, Bones, new[]{ "TrophyTick" }),
            V(SpawnerKind.LeechPool,        "LeechPool",        "$vg_piece_p32_leech_pool",        "$vg_piece_p32_leech_pool_desc",
              "", 1, new[]{ "Leech" }, Draugr, new[]{ "TrophyLeech", "Bloodbag" }, false, true),
            V(SpawnerKind.WraithLantern,    "WraithLantern",    "$vg_piece_p32_wraith_lantern",    "$vg_piece_p32_wraith_lantern_desc",
              "", 2, new[]{ "Wraith" }, Bones, new[]{ "TrophyWraith", "Chain" }, true),

            // --- Hunters' own (mortal-only) ------------------------------
            Hunter(V(SpawnerKind.NeckPond,       "NeckPond",       "$vg_piece_p32_neck_pond",       "$vg_piece_p32_neck_pond_desc",
              "", 1, new[]{ "Neck" }, Draugr, new[]{ "TrophyNeck", "NeckTail" }, false, true), false),
            Hunter(V(SpawnerKind.GolemCairn,     "GolemCairn",     "$vg_piece_p32_golem_cairn",     "$vg_piece_p32_golem_cairn_desc",
              "", 3, new[]{ "StoneGolem" },
              new[]{ "stone_pile", "BonePileSpawner" },
              new[]{ "TrophySGolem", "Crystal", "StoneGolem" }),
              true),
        };

        /// <summary>
        /// Builds a def whose Prefab is the shared prefix plus name, and whose single Creature and
        /// BasePrefab are the first entries of creatures and bases. Both arrays must hold at least
        /// one item, or indexing them throws.
        /// </summary>
        static SpawnerDef V(SpawnerKind k, string name, string nameToken, string descToken,
            string clan, int tier, string[] creatures, string[] bases, string[] look,
            bool night = false, bool water = false)
        {
            return new SpawnerDef
            {
                Kind = k, Prefab = P + name, Clan = clan, Tier = tier, Creature = creatures[0],
                Creatures = creatures, BasePrefab = bases[0], BaseCandidates = bases, LookPrefabs = look,
                NightOnly = night, WaterOnly = water, NameToken = nameToken, DescToken = descToken,
            };
        }

        /// <summary>
        /// Changes the given def in place and returns it, so it can wrap a V call inside the array
        /// initializer. NeckPond keeps raising (oneTime false), while GolemCairn is one-time, so
        /// ShouldRaise below always returns false for it.
        /// </summary>
        static SpawnerDef Hunter(SpawnerDef d, bool oneTime)
        {
            d.Hunters = true;
            d.OneTime = oneTime;
            return d;
        }

        // Tiers 1, 2 and 3 and up.
        public static float TierHealth(int tier, float t1, float t2, float t3)
            { return tier >= 3 ? t3 : tier == 2 ? t2 : t1; }
        /// <summary>
        /// Same tiering as TierHealth: tier 3 and up takes t3, exactly 2 takes t2, and anything
        /// else, including 0 or negative, takes t1.
        /// </summary>
        public static float TierDamage(int tier, float t1, float t2, float t3)
            { return tier >= 3 ? t3 : tier == 2 ? t2 : t1; }

        // Kinds with several creatures raise each one in turn. No list falls
        // back to the kind's one creature.
        public static string CreatureFor(SpawnerDef d, int raisedSoFar)
        {
            // A null def yields the empty string.
            if (d == null) return "";
            // P31 defs have no Creatures list, so this builds a one-item list from Creature.
            string[] them = d.Creatures != null && d.Creatures.Length > 0 ? d.Creatures : new[] { d.Creature };
            // Cycles through the list by count. For example, CharredPyre with raisedSoFar 3 gives
            // index 3 % 2 = 1, which is Charred_Archer. Negative counts use their absolute value,
            // though int.MinValue makes Math.Abs throw OverflowException.
            return them[Math.Abs(raisedSoFar) % them.Length];
        }

        // groundY is the ground under the build point.
        public static bool InWater(float groundY, float waterLevel, float minDepth)
            => groundY <= waterLevel - Math.Max(0f, minDepth);

        // The whole build rule for both sides. Hunters' kinds need a mortal on
        // own clan land; the rest a vampire near a forge. A golem limit above 0
        // counts golems and cairns together.
        public static PlaceCheck CanPlace(SpawnerDef d, bool isVampire, int alreadyOfKind,
            int limitPerKind, float forgeDistance, float forgeRange,
            bool onOwnClanLand, bool inWater, int golemsAndCairns, int golemLimit)
        {
            // The order fixes the reported reason: unknown kind, then the side check, then water,
            // then the per-kind limit, then the golem limit.
            if (d == null) return PlaceCheck.UnknownKind;
            // Hunter kinds want a mortal on own clan land and ignore forge distance. All other
            // kinds want a vampire within forge range, with a NaN distance failing as in
            // Spawners31.CanPlace.
            if (d.Hunters)
            {
                if (isVampire) return PlaceCheck.NotMortal;
                if (!onOwnClanLand) return PlaceCheck.NotOwnClanLand;
            }
            else
            {
                if (!isVampire) return PlaceCheck.NotVampire;
                if (!(forgeDistance <= forgeRange)) return PlaceCheck.NoForge;
            }
            // Only WaterOnly kinds look at inWater; others pass whatever it says.
            if (d.WaterOnly && !inWater) return PlaceCheck.NotInWater;
            // A limit of 0 or less disables this check; with limit 3 and three already placed, the
            // next one is LimitReached.
            if (limitPerKind > 0 && alreadyOfKind >= limitPerKind) return PlaceCheck.LimitReached;
            // Applies to the cairn kind only. For example, golemLimit 1 with one golem or cairn
            // already counted refuses another cairn, while a limit of 0 turns the check off.
            if (d.Kind == SpawnerKind.GolemCairn && golemLimit > 0 && golemsAndCairns >= golemLimit)
                return PlaceCheck.GolemLimit;
            return PlaceCheck.Ok;
        }

        // One-time pieces never raise here; night-only ones wait for night.
        public static bool ShouldRaise(SpawnerDef d, bool builderActive, int alive, int cap,
            double lastRaise, double now, float interval, bool isNight)
        {
            // A null def or a one-time piece never raises, whatever the timer says.
            if (d == null || d.OneTime) return false;
            if (d.NightOnly && !isNight) return false;
            // The timer, cap and builder gate are the Spawners31 rule, with builderActive standing
            // in for its vampire flag so hunter kinds can raise too.
            return Spawners31.ShouldRaise(builderActive, alive, cap, lastRaise, now, interval);
        }

        // We know who built it, and they are the side this spawner serves.
        // Unknown = it stays idle rather than raising for nobody.
        public static bool BuilderActive(SpawnerDef d, bool builderKnown, bool builderIsVampire)
        {
            // An unknown builder keeps the spawner inactive, even for kinds with no clan.
            if (d == null || !builderKnown) return false;
            // Hunter kinds need a mortal builder and all others a vampire one.
            return d.Hunters ? !builderIsVampire : builderIsVampire;
        }

        // Both clans warbound and the relation is Rival.
        public static bool AtWar(ClanRelation r, bool builderClanWarbound, bool otherClanWarbound)
            { return r == ClanRelation.Rival && builderClanWarbound && otherClanWarbound; }

        // Vampires are always enemies. Everyone else only across clans at war.
        public static bool? HunterIsEnemy(TargetKind kind, bool targetIsVampire, bool raisedByVampire,
            bool tamerKnown, ClanRelation relation, bool atWar, bool targetDead)
        {
            // A dead target gets null before any other test.
            if (targetDead) return null;
            switch (kind)
            {
                // Vampire players are always enemies. Mortal players are enemies only when the
                // relation is not default(ClanRelation), is neither SameClan nor Ally, and atWar
                // holds.
                case TargetKind.Player:
                    return targetIsVampire
                        || (relation != default(ClanRelation) && relation != ClanRelation.SameClan && relation != ClanRelation.Ally && atWar);
                case TargetKind.Raised:
                    // Anything a vampire raised is an enemy; the rest follow the same war rule as
                    // players.
                    if (raisedByVampire) return true;
                    return (relation != default(ClanRelation) && relation != ClanRelation.SameClan && relation != ClanRelation.Ally && atWar);
                case TargetKind.Tame:
                    // With no known tamer, a tame is never an enemy, and this returns false rather
                    // than null, so the vampire check below is not reached.
                    if (!tamerKnown) return false;
                    if (targetIsVampire) return true;
                    return (relation != default(ClanRelation) && relation != ClanRelation.SameClan && relation != ClanRelation.Ally && atWar);
            }
            return null;
        }

        // The nearest player in range; 0 = nobody. 0 is never pickable.
        public static long Tamer(IList<KeyValuePair<long, float>> playersAndDistance, float range)
        {
            // best starts at 0, which is also the nobody answer, so the Key != 0 test below keeps
            // a player id of 0 from being taken for a real choice.
            long best = 0;
            float bestDist = float.MaxValue;
            // A null list returns nobody.
            if (playersAndDistance == null) return 0L;
            foreach (KeyValuePair<long, float> pd in playersAndDistance)
            {
                // Strictly less, so the first of two equal distances keeps it.
                if (pd.Key != 0 && pd.Value <= range && pd.Value < bestDist) { bestDist = pd.Value; best = pd.Key; }
            }
            // For example, entries (7, 12), (9, 12) and (4, 35) with range 30 give 7, because 4 is
            // out of range and 9 only ties.
            return best;
        }

        /// <summary>
        /// Steps a cairn moves through: DrawRoute until a route exists, Raise once it does, and
        /// Raising while a raise is under way.
        /// </summary>
        public enum CairnStep { DrawRoute, Raise, Raising }
        // Route first, always. A cairn with no road raises nothing.
        public static CairnStep Step(bool routeDrawn, bool raising)
        {
            // An active raise wins over the route state, so Raising is reported even if routeDrawn
            // is false.
            if (raising) return CairnStep.Raising;
            return routeDrawn ? CairnStep.Raise : CairnStep.DrawRoute;
        }

        public enum RaiseCheck { Ok, NotBuilder, NotMortal, GolemLimit, AlreadyRaising, NotACairn }

        // Builder only and mortal only.
        public static RaiseCheck CanRaise(bool isCairn, bool senderIsBuilder, bool senderIsVampire,
            bool raising, int livingGolems, int golemLimit)
        {
            // The order fixes the reported reason: not a cairn, not the builder, a vampire sender,
            // a raise already running, then the golem limit.
            if (!isCairn) return RaiseCheck.NotACairn;
            if (!senderIsBuilder) return RaiseCheck.NotBuilder;
            if (senderIsVampire) return RaiseCheck.NotMortal;
            if (raising) return RaiseCheck.AlreadyRaising;
            // Counts living golems, unlike CanPlace, which counts golems and cairns together; a
            // limit of 0 or less allows any number.
            if (golemLimit > 0 && livingGolems >= golemLimit) return RaiseCheck.GolemLimit;
            return RaiseCheck.Ok;
        }

        // The builder only.
        public static bool MayEditRoute(bool senderIsBuilder) { return senderIsBuilder; }

        // 0 at the start, 1 once risen.
        public static float RiseFraction(double startSeconds, double nowSeconds, float riseSeconds)
        {
            // A zero or negative rise time counts as already risen, which also avoids dividing by
            // zero.
            if (riseSeconds <= 0f) return 1f;
            // For example, start 100, now 104 and rise 8 give 0.5.
            double frac = (nowSeconds - startSeconds) / riseSeconds;
            // Clamped so that a time before the start gives 0 and anything past the rise time
            // gives 1.
            return (float)Math.Max(0.0, Math.Min(1.0, frac));
        }
    }
}
