using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// One piece of gear: its prefab, side, tier, slot, weapon index and
    /// armor set.
    /// </summary>
    public sealed class GearDef
    {
        public string Prefab = "";
        public GearSide Side;
        public GearTier Tier;
        public GearSlot Slot;
        /// <summary>
        /// Stays -1 for armor. For a weapon it is the position in its side's GearIds weapon array.
        /// </summary>
        public int WeaponIndex = -1;
        // Which set a piece belongs to, normal or root.
        public GearArmorSet Set;

        /// <summary>
        /// Every slot other than Weapon counts as armor.
        /// </summary>
        public bool IsArmor { get { return Slot != GearSlot.Weapon; } }
        public bool IsRootSet { get { return Set == GearArmorSet.Root; } }

        // Localization tokens: the prefab name without its three-letter prefix,
        // in lowercase.
        public string NameToken { get { return "$vg_item_" + Prefab.Substring(3).ToLowerInvariant(); } }
        public string DescToken { get { return NameToken + "_desc"; } }
    }

    /// <summary>
    /// The catalog of vampire and hunter gear: armor by tier and slot, the
    /// root armor sets of the Swamp tier, and the weapons, with their English
    /// names and descriptions.
    /// </summary>
    public static class GearCatalog
    {
        /// <summary>
        /// The catalog is built on first read, and Build also fills _byPrefab.
        /// </summary>
        public static IReadOnlyList<GearDef> All { get { return _all ?? (_all = Build()); } }

        static List<GearDef> _all;
        static Dictionary<string, GearDef> _byPrefab;

        // The weapon tiers in the order of GearIds's weapon arrays.
        public static readonly GearTier[] WeaponTiers = { GearTier.BlackForest, GearTier.Mountain, GearTier.Mistlands, GearTier.DeepNorth };

        // English words for the armor slots, in GearSlot order.
        static readonly string[] SlotWords = { "helmet", "chest", "legs", "cape" };

        // English words for the tiers, in GearTier order.
        static readonly string[] TierWords = { "Meadows", "Black Forest", "Swamp",
            "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North" };
        static readonly string[] VampireWeaponWords = { "Fang dagger", "Bloodedge", "Night pike", "Rime claws" };
        static readonly string[] HunterWeaponWords = { "Silver-tipped crossbow", "Stake-spear", "Silvered sword", "Dawn mace" };
        // The armor set words per tier on each side.
        static readonly string[] VampireSetWords = { "Fledgling", "Nightstalker", "Bogshade",
            "Frostfang", "Duskreaver", "Mistshroud", "Embersire", "Rimeblood" };
        static readonly string[] HunterSetWords = { "Watchman", "Torchbearer", "Fenwarden",
            "Frostwarden", "Sunwarden", "Lanternwarden", "Ashwarden", "Dawnwarden" };

        /// <summary>
        /// The set words of the root armor sets on each side.
        /// </summary>
        public const string VampireRootSetWord = "Rootblood";
        public const string HunterRootSetWord = "Rootwarden";
        /// <summary>
        /// TierWords and BiomeWords are indexed by (int)Tier, so each needs an entry for every tier
        /// a piece can have.
        /// </summary>
        static readonly string[] BiomeWords = { "the Meadows", "the Black Forest", "the Swamp",
            "the Mountains", "the Plains", "the Mistlands", "the Ashlands", "the Deep North" };
        // The threat each vampire armor slot protects against, in GearSlot order.
        static readonly string[] VampireSlotResist = { "sun", "silver", "garlic", "holy light" };

        // English descriptions for the weapons, in GearIds's order.
        static readonly string[] VampireWeaponDescs = {
            "A fast vampire dagger.",
            "A vampire sword.",
            "A vampire spear with long reach.",
            "Vampire claws from the Deep North." };
        static readonly string[] HunterWeaponDescs = {
            "Silver bolts that burn vampires.",
            "A hunting spear with a wooden point.",
            "Silver burns vampires.",
            "A holy mace. Its blows burn vampires." };

        static List<GearDef> Build()
        {
            var all = new List<GearDef>();
            // Armor arrays hold four pieces per tier in GearSlot order, so index 9 is tier 2, slot
            // 1.
            for (int i = 0; i < GearIds.VampireArmor.Length; i++)
                all.Add(new GearDef { Prefab = GearIds.VampireArmor[i], Side = GearSide.Vampire, Tier = (GearTier)(i / 4), Slot = (GearSlot)(i % 4) });
            // Weapon i takes WeaponTiers[i], so a weapon array longer than WeaponTiers throws
            // here.
            for (int i = 0; i < GearIds.VampireWeapons.Length; i++)
                all.Add(new GearDef { Prefab = GearIds.VampireWeapons[i], Side = GearSide.Vampire, Tier = WeaponTiers[i], Slot = GearSlot.Weapon, WeaponIndex = i });
            for (int i = 0; i < GearIds.HunterArmor.Length; i++)
                all.Add(new GearDef { Prefab = GearIds.HunterArmor[i], Side = GearSide.Hunter, Tier = (GearTier)(i / 4), Slot = (GearSlot)(i % 4) });
            for (int i = 0; i < GearIds.HunterWeapons.Length; i++)
                all.Add(new GearDef { Prefab = GearIds.HunterWeapons[i], Side = GearSide.Hunter, Tier = WeaponTiers[i], Slot = GearSlot.Weapon, WeaponIndex = i });
            // Root pieces are all Swamp tier, one per slot in GearSlot order. Marking them Root is
            // what lets SetKey keep them apart from the normal Swamp set.
            for (int i = 0; i < GearIds.VampireRootArmor.Length; i++)
                all.Add(new GearDef { Prefab = GearIds.VampireRootArmor[i], Side = GearSide.Vampire, Tier = GearTier.Swamp, Slot = (GearSlot)i, Set = GearArmorSet.Root });
            for (int i = 0; i < GearIds.HunterRootArmor.Length; i++)
                all.Add(new GearDef { Prefab = GearIds.HunterRootArmor[i], Side = GearSide.Hunter, Tier = GearTier.Swamp, Slot = (GearSlot)i, Set = GearArmorSet.Root });
            // ToDictionary throws on a repeated prefab, so every prefab across both sides and both
            // sets must be distinct. Lookups are case-sensitive.
            _byPrefab = all.ToDictionary(d => d.Prefab, d => d, StringComparer.Ordinal);
            _all = all;
            return _all;
        }

        public static GearDef Find(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // Reading All forces Build, which fills _byPrefab before it is used.
            var a = All;
            GearDef d;
            return _byPrefab.TryGetValue(prefab, out d) ? d : null;
        }

        public static GearDef Armor(GearSide side, GearTier tier, GearSlot slot)
        {
            if (slot == GearSlot.Weapon) return null;
            var ids = side == GearSide.Vampire ? GearIds.VampireArmor : GearIds.HunterArmor;
            // The same tier * 4 + slot layout that Build uses.
            return Find(ids[(int)tier * 4 + (int)slot]);
        }

        public static GearDef RootArmor(GearSide side, GearSlot slot)
        {
            if (slot == GearSlot.Weapon) return null;
            var ids = side == GearSide.Vampire ? GearIds.VampireRootArmor : GearIds.HunterRootArmor;
            return Find(ids[(int)slot]);
        }

        /// <summary>
        /// The carried-set key of a piece: the tier's GearIds prefix, plus
        /// "Root" for the root set's pieces, so the two armor sets of a tier
        /// count toward different keys. No piece gives "".
        /// </summary>
        public static string SetKey(GearDef d)
        {
            return d == null ? "" : GearIds.Tiers[(int)d.Tier] + (d.IsRootSet ? "Root" : "");
        }

        public static string EnglishName(GearDef d)
        {
            if (d == null) return "";
            // Weapons are named by WeaponIndex alone, and tier plays no part.
            if (d.Slot == GearSlot.Weapon) return (d.Side == GearSide.Vampire ? VampireWeaponWords : HunterWeaponWords)[d.WeaponIndex];
            // Root pieces share one set word whatever the tier. A vampire Swamp chest is "Bogshade
            // chest", and its root counterpart is "Rootblood chest".
            string set = d.IsRootSet ? (d.Side == GearSide.Vampire ? VampireRootSetWord : HunterRootSetWord)
                : (d.Side == GearSide.Vampire ? VampireSetWords : HunterSetWords)[(int)d.Tier];
            return set + " " + SlotWords[(int)d.Slot];
        }

        public static string EnglishDesc(GearDef d, int[] gates)
        {
            if (d == null) return "";
            if (d.Slot == GearSlot.Weapon) return (d.Side == GearSide.Vampire ? VampireWeaponDescs : HunterWeaponDescs)[d.WeaponIndex];
            string biome = BiomeWords[(int)d.Tier];
            // Hunter text depends only on the tier; slot and gates are not used.
            if (d.Side == GearSide.Hunter)
                return "Hunter gear from " + biome + ". Made for fighting vampires. Only works when a mortal wears it.";
            // A null or short gate table, or a gate of 0, adds no generation sentence. A gate of 3
            // adds " Needs generation 3 or stronger."
            int gate = gates != null && (int)d.Tier < gates.Length ? gates[(int)d.Tier] : 0;
            return "Vampire gear from " + biome + ". Protects against " + VampireSlotResist[(int)d.Slot]
                + ". Only works when a vampire wears it."
                + (gate > 0 ? " Needs generation " + gate.ToString(System.Globalization.CultureInfo.InvariantCulture) + " or stronger." : "");
        }

        /// <summary>
        /// The English tier name.
        /// </summary>
        public static string TierWord(GearTier t) { return TierWords[(int)t]; }
    }

    /// <summary>
    /// Gear factors and ward tuning.
    /// </summary>
    public sealed class GearSettings
    {
        public float VampireArmorFactor = 1.1f;
        public float VampireWeaponFactor = 1.1f;
        public float HunterArmorFactor = 1.1f;
        public float HunterWeaponFactor = 1.1f;
        public int[] Gates = GearRules.DefaultGateTable();
        public float HelmetSun = 10f;
        public float ChestSilver = 10f;
        public float LegsGarlic = 10f;
        public float CapeHoly = 10f;
        public float HunterHelmetDrainReduction = 0.25f;
        public float HunterChestDamageReduction = 0.15f;
        public float HunterLegsGarlicBoost = 0.5f;
        public float HunterCapeWardRadius = 20f;
        public float HunterReductionCap = 0.75f;
    }

    /// <summary>
    /// One candidate for the hunter cape ward: its distance, whether its ward
    /// is active and whether it is a vampire.
    /// </summary>
    public struct WardCandidate
    {
        public float Distance;
        public bool WardActive;
        public bool IsVampire;

        public WardCandidate(float distance, bool wardActive, bool isVampire)
        {
            Distance = distance;
            WardActive = wardActive;
            IsVampire = isVampire;
        }
    }
}
