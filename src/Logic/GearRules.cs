using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic
{
    /// <summary>Pure gear rules.</summary>
    public static class GearRules
    {
        /// <summary>Default per-tier generation gates.</summary>
        public const string DefaultGates = "Mistlands=10, Ashlands=9, DeepNorth=8";

        /// <summary>The older default gates.</summary>
        public const string OldDefaultGates19 = "Mistlands=11, Ashlands=10, DeepNorth=9";

        /// <summary>Default list of weapons that shine under Vampirizm's Silver Strike.</summary>
        public const string DefaultSilverStrikeWeapons =
            "SwordSilver, MaceSilver, KnifeSilver, SpearWolfFang, FistFenrirClaw, BowDraugrFang, BattleaxeCrystal, AtgeirHimminAfl";

        /// <summary>The vanilla material of a silver recipe.</summary>
        public const string SilverMaterial = "Silver";

        /// <summary>What Silver Strike covers by default.</summary>
        public const string DefaultVampirizmCover = "Vanilla";

        /// <summary>Default list of hunter gear that burns a vampire wearing it.</summary>
        public const string DefaultSilverPieces =
            "HunterArmor, VG_HuntSilverSword_Mistlands, VG_HuntCrossbow_BlackForest";

        /// <summary>The per-tier generation gates of the shipped defaults.</summary>
        public static int[] DefaultGateTable()
        {
            // Indexed by the GearTier value and sized to GearIds.Tiers. Any tier not set here
            // stays 0, which GenerationAllows treats as ungated. The numbers match DefaultGates,
            // so parsing that text gives the same table.
            int[] g = new int[GearIds.Tiers.Length];
            g[(int)GearTier.Mistlands] = 10;
            g[(int)GearTier.Ashlands] = 9;
            g[(int)GearTier.DeepNorth] = 8;
            return g;
        }

        /// <summary>
        /// Parse "Tier=generation" pairs. Names unknown to GearIds and bad numbers go into
        /// <paramref name="errors"/> instead of throwing, so a bad config can be fixed in place.
        /// </summary>
        public static int[] ParseGates(string text, List<string> errors = null)
        {
            // The table starts all zero, so a tier missing from the text is ungated. Blank or null
            // text turns every gate off rather than falling back to the defaults.
            int[] g = new int[GearIds.Tiers.Length];
            if (string.IsNullOrWhiteSpace(text))
            {
                return g;
            }

            // Pairs may be separated by ',' or ';', and doubled separators are dropped. A tier
            // listed twice keeps its last valid value, because a later bad entry is skipped
            // without overwriting.
            foreach (string part in text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // RemoveEmptyEntries keeps whitespace-only pieces. Trimming turns them into "",
                // which has no '=' and so lands in errors.
                string p = part.Trim();
                int eq = p.IndexOf('=');
                // eq <= 0 rejects both a missing '=' (-1) and an empty tier name such as "=10".
                // Bad entries go into errors when a list is given, and parsing goes on with the
                // next pair.
                if (eq <= 0)
                {
                    errors?.Add("'" + p + "' is not Tier=generation");
                    continue;
                }

                // Tier names match case-insensitively, so "mistlands=10" sets the Mistlands gate.
                int tier = TierIndex(p.Substring(0, eq).Trim());
                if (tier < 0)
                {
                    errors?.Add("'" + p + "' names no tier (" + string.Join("/", GearIds.Tiers) + ")");
                    continue;
                }

                // Invariant culture makes the number parse the same in every locale. 0 is accepted
                // and turns the gate off. Anything outside 0..13 leaves the tier as it was.
                if (!int.TryParse(
                        p.Substring(eq + 1).Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int gen) || gen < 0 || gen > 13)
                {
                    errors?.Add("'" + p + "' needs a generation 0-13");
                    continue;
                }

                g[tier] = gen;
            }

            return g;
        }

        /// <summary>Tier index of a name, or -1.</summary>
        public static int TierIndex(string name)
        {
            for (int i = 0; i < GearIds.Tiers.Length; i++)
            {
                if (string.Equals(GearIds.Tiers[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// True when a player of this generation may open the tier, for crafting and for the
        /// bonus alike. <c>true</c> when the gate is off (0).
        /// </summary>
        public static bool GenerationAllows(GearTier tier, int generation, int[] gates)
        {
            // A null table, or a tier index past the end of the table, counts as gate 0, i.e.
            // open.
            int gate = gates != null && (int)tier < gates.Length ? gates[(int)tier] : 0;
            if (gate <= 0)
            {
                return true;
            }

            // A lower generation number passes more gates: with gate 10, generations up to 10 pass
            // and 11 fails. A generation that GenerationRules.IsValid rejects is refused whenever
            // the gate is on.
            return GenerationRules.IsValid(generation) && generation <= gate;
        }

        /// <summary>Can this player craft the piece at its own station at all?</summary>
        public static GearCraftCheck CraftCheck(GearDef d, bool isVampire, int generation, int[] gates)
        {
            if (d == null)
            {
                return GearCraftCheck.NotGear;
            }

            // Only vampire-side pieces are generation gated.
            if (d.Side == GearSide.Vampire)
            {
                if (!isVampire)
                {
                    return GearCraftCheck.VampiresOnly;
                }

                return GenerationAllows(d.Tier, generation, gates)
                    ? GearCraftCheck.Ok
                    : GearCraftCheck.GenerationTooWeak;
            }

            // Every side other than Vampire is treated as human gear and only needs a non-vampire.
            return isVampire ? GearCraftCheck.HumansOnly : GearCraftCheck.Ok;
        }

        /// <summary>
        /// Whether the piece's passive applies right now: the same rule as crafting.
        /// </summary>
        public static bool BonusActive(GearDef d, bool isVampire, int generation, int[] gates)
        {
            // The passive shares CraftCheck. Wearing a piece you could not craft gives nothing,
            // e.g. a human in vampire armor, or a vampire whose generation is above the gate.
            return CraftCheck(d, isVampire, generation, gates) == GearCraftCheck.Ok;
        }

        /// <summary>The station building each side crafts at.</summary>
        public static string StationPrefab(GearSide side)
        {
            // Every side other than Vampire maps to the hunter bench.
            return side == GearSide.Vampire ? "VG_BloodForge" : "VG_HunterBench";
        }

        /// <summary>Gear recipes can only register once their station prefab and station name are both known.</summary>
        public static bool RecipeEnabled(bool stationPrefabFound, bool stationHasCraftingStation)
        {
            return stationPrefabFound && stationHasCraftingStation;
        }

        /// <summary>A found station whose name is not one of the vanilla station names.</summary>
        public static bool VampireStationUsable(bool prefabFound, string stationName, IEnumerable<string> vanillaStationNames)
        {
            // A blank station name makes the station unusable even when the prefab was found.
            if (!prefabFound || string.IsNullOrWhiteSpace(stationName))
            {
                return false;
            }

            if (vanillaStationNames != null)
            {
                foreach (string vanilla in vanillaStationNames)
                {
                    // Trimmed, case-insensitive compare, so " Forge " collides with "forge". Null
                    // or empty vanilla entries are skipped.
                    if (!string.IsNullOrEmpty(vanilla) && string.Equals(vanilla.Trim(), stationName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Are hunter and vampire kept off each other's bench? <c>true</c> when the player
        /// may build the bench, or <paramref name="prefab"/> is not one of ours at all.
        /// The menu uses the same rule inverted to hide what one side may not touch.
        /// </summary>
        public static bool MayBuildBench(string prefab, bool isVampire)
        {
            // Exact ordinal match with the StationPrefab names. A prefab spelled in other case
            // falls through to true.
            if (prefab == "VG_HunterBench")
            {
                return !isVampire;
            }

            if (prefab == "VG_BloodForge")
            {
                return isVampire;
            }

            return true;
        }

        /// <summary>The benches each side has no business building, so its menu never lists them.</summary>
        public static bool HideBenchFromMenu(string prefab, bool isVampire)
        {
            return !MayBuildBench(prefab, isVampire);
        }

        /// <summary>May this player use the hunter bench? Only humans may.</summary>
        public static bool MayUseBench(bool isVampire)
        {
            return !isVampire;
        }

        /// <summary>May this player use the forge? Humans are refused; vampires need an altar in range.</summary>
        public static ForgeUse MayUseForge(bool isVampire, bool altarInRange)
        {
            if (!isVampire)
            {
                return ForgeUse.HumansRefused;
            }

            // The altar only matters for vampires; humans are refused first.
            return altarInRange ? ForgeUse.Ok : ForgeUse.NoAltar;
        }

        /// <summary>Is any of the altar distances within the vampire radius? A negative radius is off.</summary>
        public static bool AltarInRange(IEnumerable<float> altarDistances, float radius)
        {
            // A null list or a negative radius never finds an altar. A radius of 0 still matches a
            // distance of exactly 0.
            if (altarDistances == null || radius < 0f)
            {
                return false;
            }

            foreach (float d in altarDistances)
            {
                // Negative distances are ignored, not treated as in range.
                if (d >= 0f && d <= radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Does this hovered piece identify itself as the Vampirism Blood Altar?</summary>
        public static bool IsBloodAltar(string piecePrefab, string altarPrefab)
        {
            // Both names must be non-blank. They match trimmed and case-insensitively.
            return !string.IsNullOrWhiteSpace(piecePrefab)
                && !string.IsNullOrWhiteSpace(altarPrefab)
                && string.Equals(piecePrefab.Trim(), altarPrefab.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>1.0, or the side's armor factor while the piece is active.</summary>
        public static float ArmorFactor(GearDef d, bool active, GearSettings s)
        {
            if (d == null || !active || !d.IsArmor || s == null)
            {
                return 1f;
            }

            // The armor factor applies only to armor, and WeaponFactor only to non-armor. Each
            // returns 1 for the other kind, so callers can multiply both in. A negative setting is
            // floored to 0 instead of flipping the sign.
            return Math.Max(0f, d.Side == GearSide.Vampire ? s.VampireArmorFactor : s.HunterArmorFactor);
        }

        /// <summary>1.0, or the side's weapon factor while the piece is active.</summary>
        public static float WeaponFactor(GearDef d, bool active, GearSettings s)
        {
            if (d == null || !active || d.IsArmor || s == null)
            {
                return 1f;
            }

            // A negative setting is floored to 0, as with the armor factor.
            return Math.Max(0f, d.Side == GearSide.Vampire ? s.VampireWeaponFactor : s.HunterWeaponFactor);
        }

        /// <summary>Vampire kit: helmet Sun, chest Silver, legs Garlic, cape Holy.</summary>
        public static Ratings VampireGearResist(IEnumerable<GearDef> equipped, bool isVampire, int generation, GearSettings s)
        {
            var r = new Ratings();
            // Humans, a null list and missing settings all get empty ratings.
            if (equipped == null || s == null || !isVampire)
            {
                return r;
            }

            foreach (GearDef d in equipped)
            {
                if (d == null || d.Side != GearSide.Vampire || !d.IsArmor)
                {
                    continue;
                }

                // Checked against s.Gates, so a vampire above the piece's tier gate gets no resist
                // from it.
                if (!BonusActive(d, isVampire, generation, s.Gates))
                {
                    continue;
                }

                // Each matching piece adds its value, so two pieces reported in one slot both
                // count. Slots other than these four add nothing.
                switch (d.Slot)
                {
                    case GearSlot.Helmet:
                        r.Sun += s.HelmetSun;
                        break;
                    case GearSlot.Chest:
                        r.Silver += s.ChestSilver;
                        break;
                    case GearSlot.Legs:
                        r.Garlic += s.LegsGarlic;
                        break;
                    case GearSlot.Cape:
                        r.Holy += s.CapeHoly;
                        break;
                }
            }

            return r;
        }

        /// <summary>EpicLoot resist values for sun/garlic/silver/holy, floored at zero. Humans forfeit all.</summary>
        public static Ratings EpicLootResist(bool isVampire, float sun, float garlic, float silver, float holy)
        {
            // Humans get all zeros, whatever EpicLoot values they carry.
            if (!isVampire)
            {
                return new Ratings();
            }

            return new Ratings
            {
                Sun = Math.Max(0f, sun),
                Garlic = Math.Max(0f, garlic),
                Silver = Math.Max(0f, silver),
                Holy = Math.Max(0f, holy)
            };
        }

        /// <summary>The sum of generation, brews, config gear, vampire gear and EpicLoot ratings.</summary>
        public static Ratings TotalResist(Ratings generation, Ratings brews, Ratings configGear, Ratings vampireGear, Ratings epicLoot)
        {
            // Relies on the Ratings + operator, one term per source.
            return generation + brews + configGear + vampireGear + epicLoot;
        }

        /// <summary>Vampires and missing settings get nothing. The cap clamps every reduction.</summary>
        public static HunterBonuses Hunter(
            IEnumerable<GearDef> equipped,
            bool isVampire,
            GearSettings s,
            float elHolyWardPercent,
            float elVsVampirePercent,
            float elSilverStrikePercent)
        {
            var h = new HunterBonuses();
            if (isVampire || s == null)
            {
                return h;
            }

            // Only whether a slot holds hunter gear matters; a second piece in the same slot adds
            // nothing. Hunter pieces need no generation check here, only a non-vampire wearer.
            bool helmet = false, chest = false, legs = false, cape = false;
            if (equipped != null)
            {
                foreach (GearDef d in equipped)
                {
                    if (d != null && d.Side == GearSide.Hunter)
                    {
                        if (d.Slot == GearSlot.Helmet) { helmet = true; }
                        else if (d.Slot == GearSlot.Chest) { chest = true; }
                        else if (d.Slot == GearSlot.Legs) { legs = true; }
                        else if (d.Slot == GearSlot.Cape) { cape = true; }
                    }
                }
            }

            // The cap is clamped to 0..1 before it bounds the drain and chest reductions.
            float cap = Clamp01(s.HunterReductionCap);

            // helmet plus holy ward, each floored at zero, then capped together
            float drain =
                (helmet ? Math.Max(0f, s.HunterHelmetDrainReduction) : 0f) +
                Math.Max(0f, elHolyWardPercent) / 100f;
            // Example: helmet 0.3 plus holy ward 50% gives 0.8; with a cap of 0.6 the result is
            // 0.6.
            h.DrainReduction = Math.Min(cap, drain);

            // The chest reduction is floored at 0, then capped. Without a chest piece it is 0.
            h.VampireDamageReduction = chest ? Math.Min(cap, Math.Max(0f, s.HunterChestDamageReduction)) : 0f;
            // The garlic boost is floored at 0 but not capped.
            h.GarlicBoost = legs ? Math.Max(0f, s.HunterLegsGarlicBoost) : 0f;
            h.MistWard = cape;
            // An EpicLoot percent becomes a fraction, uncapped: 25 gives 0.25.
            h.VsVampireBonus = Math.Max(0f, elVsVampirePercent) / 100f;
            // Clamped to at most 1: 150% gives 1.
            h.SilverStrike = Clamp01(Math.Max(0f, elSilverStrikePercent) / 100f);
            return h;
        }

        /// <summary>The drained amount after the reduction, clamped to 0..1.</summary>
        public static float DrainAmount(float baseAmount, float reduction)
        {
            // Example: base 10 with reduction 0.4 gives 6. A reduction of 1.5 clamps to 1 and
            // gives 0. A negative base gives 0.
            return Math.Max(0f, baseAmount) * (1f - Clamp01(reduction));
        }

        /// <summary>Only a human victim of a vampire player is guarded. The reduction is clamped to 0..1.</summary>
        public static float DamageFromVampire(bool victimIsVampire, bool attackerIsVampirePlayer, float reduction)
        {
            // Vampire victims, and attacks not made by a vampire player, keep the full 1.
            if (victimIsVampire || !attackerIsVampirePlayer)
            {
                return 1f;
            }

            return 1f - Clamp01(reduction);
        }

        /// <summary>The garlic bonus raised by the boost.</summary>
        public static float GarlicBonus(float baseBonus, float boost)
        {
            // Example: base 0.2 with boost 0.5 gives 0.3. Negative inputs count as 0.
            return Math.Max(0f, baseBonus) * (1f + Math.Max(0f, boost));
        }

        /// <summary>Only a human hurting a vampire gains the bonus; a negative bonus counts as none.</summary>
        public static float VsVampireMultiplier(bool targetIsVampire, bool attackerIsVampire, float bonusFraction)
        {
            if (!targetIsVampire || attackerIsVampire)
            {
                return 1f;
            }

            return 1f + Math.Max(0f, bonusFraction);
        }

        /// <summary>Weakness blended by the strike fraction first, then softened by the Silver rating.</summary>
        public static float SilverStrikeMultiplier(
            bool targetIsVampire,
            bool attackerIsVampire,
            float weakness,
            float strikeFraction,
            float silverRating,
            float maxReduction)
        {
            // A weakness of 1 or less has nothing to amplify, so the result stays 1 before any
            // rating applies.
            if (!targetIsVampire || attackerIsVampire || strikeFraction <= 0f || weakness <= 1f)
            {
                return 1f;
            }

            // Example: weakness 2 with strike 0.5 gives 1.5 before the Silver rating. A strike
            // above 1 counts as 1.
            float blended = 1f + (weakness - 1f) * Clamp01(strikeFraction);
            return ResistRules.SilverMultiplier(blended, silverRating, maxReduction);
        }

        /// <summary>
        /// True for a listed silver piece or silver weapon, or, with the recipe rule on,
        /// for a weapon whose recipe uses silver.
        /// </summary>
        public static bool IsSilverWeapon(string weaponPrefab, HashSet<string> silverPieces, HashSet<string> silverWeapons, bool recipeRuleOn, bool recipeUsesSilver)
        {
            // A null or empty prefab is never silver.
            if (string.IsNullOrEmpty(weaponPrefab))
            {
                return false;
            }

            if (silverPieces != null && silverPieces.Contains(weaponPrefab))
            {
                return true;
            }

            if (silverWeapons != null && silverWeapons.Contains(weaponPrefab))
            {
                return true;
            }

            // The recipe flag counts only while the rule is on; the two lists always count.
            return recipeRuleOn && recipeUsesSilver;
        }

        /// <summary>The material list of a recipe names Silver. Blank entries count as nothing.</summary>
        public static bool RecipeUsesSilver(IEnumerable<string> requirementItems)
        {
            if (requirementItems == null)
            {
                return false;
            }

            foreach (string item in requirementItems)
            {
                // Null entries are skipped. The rest match "Silver" trimmed and
                // case-insensitively.
                if (item != null && string.Equals(item.Trim(), SilverMaterial, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Which silver weapons Silver Strike scales.</summary>
        public enum VampirizmSilverCover
        {
            None,
            Vanilla,
            All
        }

        /// <summary>Unknown, blank or empty text falls back to the shipped default, Vanilla.</summary>
        public static VampirizmSilverCover ParseVampirizmCover(string text)
        {
            // Null counts as blank. "none" and "ALL" match case-insensitively.
            string t = (text ?? "").Trim();
            if (string.Equals(t, "None", StringComparison.OrdinalIgnoreCase))
            {
                return VampirizmSilverCover.None;
            }

            if (string.Equals(t, "All", StringComparison.OrdinalIgnoreCase))
            {
                return VampirizmSilverCover.All;
            }

            return VampirizmSilverCover.Vanilla;
        }

        /// <summary>
        /// Whether a weapon that Vampirism's scan marks silver really scales on a vampire victim,
        /// given whether it is our gear and the player's cover choice.
        /// </summary>
        public static bool VampirizmScales(bool silverWeapon, bool isOurGear, VampirizmSilverCover cover)
        {
            // None never scales. Vanilla scales only silver weapons that are not our gear. All
            // scales every silver weapon.
            return silverWeapon && (cover == VampirizmSilverCover.All
                || (cover == VampirizmSilverCover.Vanilla && !isOurGear));
        }

        /// <summary>1.0, or the factor that tops the whole blow up to the Silver Strike figure.</summary>
        public static float SilverStrikeOnTop(
            bool targetIsVampire,
            bool attackerIsVampire,
            bool silverWeapon,
            float weakness,
            float strikeFraction,
            float vampirizmFactor,
            float silverRating,
            float maxReduction)
        {
            // Non-silver weapons never get the top-up.
            if (!silverWeapon)
            {
                return 1f;
            }

            float target = SilverStrikeMultiplier(
                targetIsVampire, attackerIsVampire, weakness, strikeFraction, silverRating, maxReduction);
            if (target <= 1f)
            {
                return 1f;
            }

            // What Vampirism's own factor already pays after the Silver rating.
            float paid = vampirizmFactor > 1f
                ? ResistRules.SilverMultiplier(vampirizmFactor, silverRating, maxReduction)
                : 1f;
            // No top-up when Vampirism already pays the target or more. A paid factor of 0 or less
            // is skipped so it is never a divisor.
            if (paid <= 0f || paid >= target)
            {
                return 1f;
            }

            // Example: target 1.5 and paid 1.2 give 1.25, so paid times this factor equals the
            // target.
            return target / paid;
        }

        /// <summary>The weapon an attack uses: the right hand, else a non-shield left item.</summary>
        public static string AttackWeapon(string rightItem, string leftItem, bool leftIsShield)
        {
            // The right hand wins even when the left also holds an item.
            if (!string.IsNullOrEmpty(rightItem))
            {
                return rightItem;
            }

            // With an empty right hand, a shield or empty left hand means no weapon (null).
            return string.IsNullOrEmpty(leftItem) || leftIsShield ? null : leftItem;
        }

        /// <summary>Any active human ward within the radius. A vampire's ward counts for nothing.</summary>
        public static bool MistWarded(IEnumerable<WardCandidate> others, float radius)
        {
            // A radius of 0 or less turns the ward off.
            if (others == null || radius <= 0f)
            {
                return false;
            }

            foreach (WardCandidate c in others)
            {
                // Distance exactly equal to the radius still counts.
                if (c.WardActive && !c.IsVampire && c.Distance <= radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Split the config text. The "HunterArmor" token stands for every hunter prefab.</summary>
        public static HashSet<string> ParseSilverPieces(string text)
        {
            // Ordinal, so listed prefab names are case-sensitive. Only the "HunterArmor" token
            // matches in any case.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text))
            {
                return set;
            }

            foreach (string raw in text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = raw.Trim();
                // RemoveEmptyEntries keeps whitespace-only pieces; once trimmed they are skipped
                // here.
                if (t.Length == 0)
                {
                    continue;
                }

                if (string.Equals(t, "HunterArmor", StringComparison.OrdinalIgnoreCase))
                {
                    // The token expands to both GearIds.HunterArmor and GearIds.HunterRootArmor.
                    // Duplicates collapse in the set.
                    foreach (string p in GearIds.HunterArmor)
                    {
                        set.Add(p);
                    }

                    foreach (string p in GearIds.HunterRootArmor)
                    {
                        set.Add(p);
                    }
                }
                else
                {
                    set.Add(t);
                }
            }

            return set;
        }

        /// <summary>How many of the equipped armor prefabs are silver pieces.</summary>
        public static int SilverPieceCount(IEnumerable<string> equippedPrefabs, HashSet<string> silver)
        {
            if (equippedPrefabs == null || silver == null)
            {
                return 0;
            }

            // Null entries are skipped. The same prefab listed twice counts twice.
            return equippedPrefabs.Count(p => p != null && silver.Contains(p));
        }

        /// <summary>The burn only touches a vampire, and only with a silver piece on.</summary>
        public static bool Burns(bool isVampire, int silverPieces)
        {
            return isVampire && silverPieces > 0;
        }

        /// <summary>Per-piece damage through the Silver rating, or nothing without a silver piece.</summary>
        public static float SilverBurnDamage(float damagePerPiece, int silverPieces, float silverRating, float maxReduction)
        {
            if (silverPieces <= 0)
            {
                return 0f;
            }

            // Per-piece damage times piece count, then ResistRules.Reduce. Example: 5 per piece
            // with 3 pieces gives 15 before the Silver rating. A negative per-piece value counts
            // as 0.
            return ResistRules.Reduce(Math.Max(0f, damagePerPiece) * silverPieces, silverRating, maxReduction);
        }

        /// <summary>Split '|'-separated text into exactly <paramref name="count"/> trimmed entries.</summary>
        public static string[] SplitPieces(string text, int count)
        {
            // The result always has count entries. Missing ones are "" and extras past count are
            // dropped, e.g. "a|b" with 3 gives "a", "b", "".
            var res = new string[count];
            string[] parts = (text ?? "").Split('|');
            for (int i = 0; i < count; i++)
            {
                res[i] = i < parts.Length ? parts[i].Trim() : "";
            }

            return res;
        }

        /// <summary>Optional per-tier addition source. Empty slots are missing sources, not item names.</summary>
        public static string[] SplitSources(string text, int count)
        {
            var res = new string[count];
            // Comma-separated, unlike SplitPieces. '/' is not split here because it separates
            // alternatives inside one slot.
            string[] parts = (text ?? "").Split(',');
            for (int i = 0; i < count; i++)
            {
                res[i] = i < parts.Length ? parts[i].Trim() : "";
            }

            return res;
        }

        /// <summary>One optional source, with slash-separated alternatives in priority order.</summary>
        public static string[] Alternatives(string source)
        {
            // Empty alternatives are dropped: "A / /B" gives A, B. Null or blank gives an empty
            // array.
            return (source ?? "")
                .Split('/')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToArray();
        }

        /// <summary>First existing source in order, or null so an optional upgrade can be absent cleanly.</summary>
        public static string PickSource(string source, Func<string, bool> exists)
        {
            // A null exists check finds nothing, so the result is null.
            foreach (string alternative in Alternatives(source))
            {
                if (exists != null && exists(alternative))
                {
                    return alternative;
                }
            }

            return null;
        }

        /// <summary>Normalize a user-editable multiplier or fraction to 0..1.</summary>
        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        /// <summary>
        /// The vanilla crafting station prefabs.
        /// </summary>
        public static readonly string[] VanillaStationPrefabs =
        {
            "piece_workbench",
            "forge",
            "piece_cauldron",
            "piece_artisanstation",
            "blackforge",
            "piece_magetable",
            "piece_stonecutter",
            "piece_preptable"
        };
    }
}
