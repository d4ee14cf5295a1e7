/*
 * Computes and checks anvil upgrades for gear pieces without touching game state. Cost turns a
 * target quality and a base recipe into cost rows: a scaled tier idol first, then scaled and
 * merged materials. Check reuses the crafting rule from GearRules, then adds the quality floor and
 * the forge seal. CheckWithCost layers affordability on top through Missing, which reports
 * shortfalls against a caller-supplied inventory count. The text helpers fill localization keys
 * through VgLang, and DurabilityAfter carries the durability fraction over to the upgraded
 * maximum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic
{
    /// <summary>One base recipe row.</summary>
    public struct ForgeRecipeItem
    {
        public string Prefab;
        public int Amount;
        /// <summary>
        /// When set, Cost drops the row, so upgrader rows never reach the cost list.
        /// </summary>
        public bool Upgrader;

        /// <summary>
        /// The upgrader flag defaults to false, so a row built with two arguments is charged by
        /// Cost.
        /// </summary>
        public ForgeRecipeItem(string prefab, int amount, bool upgrader = false)
        {
            Prefab = prefab;
            Amount = amount;
            Upgrader = upgrader;
        }
    }

    /// <summary>One resolved anvil-upgrade cost row.</summary>
    public struct ForgeCostLine
    {
        public string Prefab;
        public int Amount;
        /// <summary>
        /// Set only on the row Cost builds from the tier idol; Missing copies it onto shortfall
        /// rows.
        /// </summary>
        public bool Idol;
        /// <summary>
        /// Set by Cost when the prefab is listed in BloodItems.
        /// </summary>
        public bool Blood;

        public ForgeCostLine(string prefab, int amount, bool idol, bool blood)
        {
            Prefab = prefab;
            Amount = amount;
            Idol = idol;
            Blood = blood;
        }

        public override string ToString()
        {
            // Invariant formatting keeps the text the same in every locale. For example, Bloodbag
            // with 12 gives Bloodbag:12.
            return Prefab + ":" + Amount.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The upgrade cost policy.</summary>
    public sealed class ForgeUpgradeSettings
    {
        /// <summary>
        /// Base idol count before scaling. Cost treats a negative value as 0, which produces no
        /// idol row.
        /// </summary>
        public int BaseIdols = 3;
        /// <summary>
        /// Power applied to (target - MinQuality). Multiplier treats a negative value as 0, which
        /// makes every multiplier above MinQuality equal to 1.
        /// </summary>
        public float Exponent = 2f;
    }

    /// <summary>Pure upgrade policy: scaled cost rows, checks and durability-percentage preservation.</summary>
    public static class ForgeUpgradeRules
    {
        /// <summary>Upgrades start at this quality.</summary>
        public const int MinQuality = 4;

        /// <summary>The idol recipe amount.</summary>
        public const int IdolRecipeAmount = 0;

        /// <summary>
        /// Localization keys that the refusal, missing and text helpers below pass to VgLang, some
        /// with arguments.
        /// </summary>
        public const string TextNotOurGear = "$vg_msg_upgrade_notourgear";
        public const string TextVampiresOnly = "$vg_msg_upgrade_vampiresonly";
        public const string TextHumansOnly = "$vg_msg_upgrade_humansonly";
        public const string TextGenerationTooWeak = "$vg_msg_upgrade_generationtooweak";
        public const string TextBelowQuality = "$vg_msg_upgrade_belowquality";
        public const string TextSealed = "$vg_msg_forge_sealed";
        public const string TextMissing = "$vg_msg_upgrade_missing";
        public const string TextSuccess = "$vg_msg_upgrade_refined";
        public const string TextReady = "$vg_ui_upgrade_ready";
        public const string TextCostLine = "$vg_ui_upgrade_costline";

        /// <summary>Battle idol prefabs by target tier.</summary>
        public static readonly string[] BattleIdols =
        {
            "Upgrader0Weapon", "Upgrader1Weapon", "Upgrader2Weapon", "Upgrader3Weapon",
            "Upgrader4Weapon", "Upgrader5Weapon", "Upgrader6Weapon", "Upgrader7Weapon"
        };

        /// <summary>Protection idol prefabs by target tier.</summary>
        public static readonly string[] ProtectionIdols =
        {
            "Upgrader0Armor", "Upgrader1Armor", "Upgrader2Armor", "Upgrader3Armor",
            "Upgrader4Armor", "Upgrader5Armor", "Upgrader6Armor", "Upgrader7Armor"
        };

        /// <summary>English idol material names for idol display/refusal context.</summary>
        public static readonly string[] IdolMaterialWords =
        {
            "Wooden", "Bronze", "Iron", "Silver", "Black Metal", "Black Marble", "Flametal", "Bloodgold"
        };

        /// <summary>Blood item prefabs, flagged on their cost lines.</summary>
        public static readonly string[] BloodItems = { "Bloodbag", "GiantBloodSack", "VG_Garlic" };

        /// <summary>Whether a cached frame/station/player triple is still current.</summary>
        public static bool CacheStillValid(
            int frame,
            int station,
            int player,
            int cachedFrame,
            int cachedStation,
            int cachedPlayer)
        {
            // If any one of the three values differs, the cached result is stale.
            return frame == cachedFrame && station == cachedStation && player == cachedPlayer;
        }

        /// <summary>
        /// Rows with no positive amount are skipped.
        /// </summary>
        public static bool LineSkippedByDiscovery(int lineAmount)
        {
            // Zero and negative amounts both count as skipped.
            return lineAmount <= 0;
        }
        /// <summary>(target - MinQuality) to the exponent; 0 at or below MinQuality.</summary>
        public static double Multiplier(int targetLevel, float exponent)
        {
            // At or below MinQuality there is no upgrade, so every scaled amount becomes 0.
            if (targetLevel <= MinQuality)
            {
                return 0d;
            }

            double e = Math.Max(0f, exponent);
            // Target 6 with exponent 2 gives (6-4)^2 = 4. Target 5 gives 1 for any exponent, so
            // the first upgrade costs exactly the base amount.
            return Math.Pow(targetLevel - MinQuality, e);
        }

        /// <summary>One scaled amount, rounded up after a small tolerance.</summary>
        public static int Scale(int baseAmount, int targetLevel, float exponent)
        {
            if (baseAmount <= 0)
            {
                return 0;
            }

            // Computed in double so a large product can't overflow int before the clamp below.
            double raw = baseAmount * Multiplier(targetLevel, exponent);
            if (raw <= 0)
            {
                return 0;
            }

            // Subtracting 1e-9 keeps a product that should be whole, but lands slightly above it,
            // from rounding up one extra. Base 3 at target 6 with exponent 1.5 gives 3 * 2.83 =
            // 8.49, which rounds to 9; exponent 2 gives exactly 12.
            return raw >= int.MaxValue
                ? int.MaxValue
                : (int)Math.Ceiling(raw - 1e-9);
        }

        /// <summary>
        /// Upgrade-specific idol, then the item's own base recipe.
        /// </summary>
        public static List<ForgeCostLine> Cost(
            GearDef d,
            int targetLevel,
            IEnumerable<ForgeRecipeItem> baseRecipe,
            ForgeUpgradeSettings s)
        {
            var result = new List<ForgeCostLine>();
            // A missing gear definition, missing settings or a target not above MinQuality is
            // charged nothing.
            if (d == null || s == null || targetLevel <= MinQuality)
            {
                return result;
            }

            // The idol row comes first in the list and is built from settings, not from the
            // recipe.
            int idols = Scale(Math.Max(0, s.BaseIdols), targetLevel, s.Exponent);
            if (idols > 0)
            {
                result.Add(new ForgeCostLine(IdolPrefab(d), idols, true, false));
            }

            // A null recipe still yields the idol row on its own.
            if (baseRecipe == null)
            {
                return result;
            }

            foreach (ForgeRecipeItem r in baseRecipe)
            {
                // Upgrader-flagged rows and any idol prefab are dropped, so the idol is charged
                // only through the scaled row above. Empty names and non-positive amounts are
                // dropped too.
                if (string.IsNullOrEmpty(r.Prefab) || r.Upgrader || IsIdol(r.Prefab) || r.Amount <= 0)
                {
                    continue;
                }

                int amount = Scale(r.Amount, targetLevel, s.Exponent);
                if (amount <= 0)
                {
                    continue;
                }

                // A prefab listed twice is merged into one line, and the sum saturates through
                // SafeAdd.
                int existing = result.FindIndex(l => l.Prefab == r.Prefab);
                if (existing >= 0)
                {
                    ForgeCostLine line = result[existing];
                    line.Amount = SafeAdd(line.Amount, amount);
                    result[existing] = line;
                }
                else
                {
                    result.Add(new ForgeCostLine(r.Prefab, amount, false, IsBloodItem(r.Prefab)));
                }
            }

            return result;
        }

        /// <summary>The tier idol for this piece: protection for armor, battle for weapons.</summary>
        public static string IdolPrefab(GearDef d)
        {
            if (d == null)
            {
                return null;
            }

            // Armor draws from ProtectionIdols and weapons from BattleIdols, both indexed by the
            // clamped tier.
            string[] set = d.IsArmor ? ProtectionIdols : BattleIdols;
            return set[IdolTier(d.Tier)];
        }

        /// <summary>The idol index for a gear tier, clamped to 0..7.</summary>
        public static int IdolTier(GearTier tier)
        {
            // Clamping keeps the index inside the eight-entry idol arrays, so any tier above 7
            // reuses the last idol.
            int t = (int)tier;
            if (t < 0)
            {
                t = 0;
            }

            return t > 7 ? 7 : t;
        }

        /// <summary>True when a runtime recipe prefab is one of the existing Vanilla upgrade idols.</summary>
        public static bool IsIdol(string prefab)
        {
            // Ordinal match against both idol arrays.
            return !string.IsNullOrEmpty(prefab)
                && (Array.IndexOf(BattleIdols, prefab) >= 0 || Array.IndexOf(ProtectionIdols, prefab) >= 0);
        }

        /// <summary>True for one of the Blood item prefabs.</summary>
        public static bool IsBloodItem(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && Array.IndexOf(BloodItems, prefab) >= 0;
        }

        /// <summary>
        /// Returns one row per cost line the inventory can't cover, holding the shortfall rather
        /// than the full amount: cost 12 with have returning 5 gives a row of 7. A null counter
        /// counts everything as 0, negative counts are raised to 0, and duplicate prefabs are each
        /// checked against the same count.
        /// </summary>
        public static List<ForgeCostLine> Missing(
            IEnumerable<ForgeCostLine> cost,
            Func<string, int> have)
        {
            var missing = new List<ForgeCostLine>();
            if (cost == null)
            {
                return missing;
            }

            foreach (ForgeCostLine line in cost)
            {
                int available = have != null ? Math.Max(0, have(line.Prefab)) : 0;
                if (available < line.Amount)
                {
                    // The shortfall row keeps the Idol and Blood flags so callers can still tell
                    // the rows apart.
                    missing.Add(new ForgeCostLine(line.Prefab, line.Amount - available, line.Idol, line.Blood));
                }
            }

            return missing;
        }

        /// <summary>
        /// Joins cost lines with commas, each formatted through TextCostLine. A null list is
        /// treated as empty, and a null displayName, or a null name returned by it, falls back to
        /// the prefab.
        /// </summary>
        public static string ListText(IEnumerable<ForgeCostLine> lines, Func<string, string> displayName)
        {
            return VgLang.Join(", ", (lines ?? Enumerable.Empty<ForgeCostLine>()).Select(l =>
                VgLang.T(TextCostLine, l.Amount.ToString(CultureInfo.InvariantCulture),
                    displayName != null ? displayName(l.Prefab) ?? l.Prefab : l.Prefab)));
        }
        /// <summary>
        /// English label made of the clamped tier's material word plus the armor or weapon suffix.
        /// A null definition gives an empty string.
        /// </summary>
        public static string IdolEnglishName(GearDef d)
        {
            if (d == null)
            {
                return "";
            }

            int tier = IdolTier(d.Tier);
            return IdolMaterialWords[tier] + (d.IsArmor ? " Protection Idol" : " Battle Idol");
        }

        /// <summary>Whether this piece may be upgraded by this player at this quality.</summary>
        public static ForgeUpgradeCheck Check(
            GearDef d,
            bool isVampire,
            int generation,
            int[] gates,
            int currentQuality,
            bool forgeUnsealed)
        {
            if (d == null)
            {
                return ForgeUpgradeCheck.NotOurGear;
            }

            // Only the listed refusals of the crafting rule are mapped; any other result falls
            // through to the upgrade checks below.
            switch (GearRules.CraftCheck(d, isVampire, generation, gates))
            {
                case GearCraftCheck.VampiresOnly:
                    return ForgeUpgradeCheck.VampiresOnly;
                case GearCraftCheck.HumansOnly:
                    return ForgeUpgradeCheck.HumansOnly;
                case GearCraftCheck.GenerationTooWeak:
                    return ForgeUpgradeCheck.GenerationTooWeak;
                case GearCraftCheck.NotGear:
                    return ForgeUpgradeCheck.NotOurGear;
            }

            // A piece below MinQuality can't be upgraded here at all.
            if (currentQuality < MinQuality)
            {
                return ForgeUpgradeCheck.BelowQuality;
            }

            // Here currentQuality is at least MinQuality, so TargetLevel is at least MinQuality +
            // 1. This therefore refuses whenever the forge is still sealed.
            if (TargetLevel(currentQuality) > MinQuality && !forgeUnsealed)
            {
                return ForgeUpgradeCheck.Sealed;
            }

            return ForgeUpgradeCheck.Ok;
        }

        /// <summary>Upgrade Check plus idol/material affordability in one step.</summary>
        public static ForgeUpgradeCheck CheckWithCost(
            GearDef d,
            bool isVampire,
            int generation,
            int[] gates,
            int currentQuality,
            bool forgeUnsealed,
            IEnumerable<ForgeCostLine> cost,
            Func<string, int> have,
            bool noCost)
        {
            ForgeUpgradeCheck c = Check(d, isVampire, generation, gates, currentQuality, forgeUnsealed);
            if (c != ForgeUpgradeCheck.Ok)
            {
                return c;
            }

            // With noCost set, neither cost nor have is consulted.
            if (noCost)
            {
                return ForgeUpgradeCheck.Ok;
            }

            // Any shortfall row, idol or material, refuses the upgrade.
            return Missing(cost, have).Count > 0 ? ForgeUpgradeCheck.MissingCost : ForgeUpgradeCheck.Ok;
        }
        public static int TargetLevel(int currentQuality)
        {
            // Qualities below 1 are treated as 1, so 0 or a negative targets 2. int.MaxValue stays
            // put instead of overflowing.
            return currentQuality >= int.MaxValue ? int.MaxValue : Math.Max(1, currentQuality) + 1;
        }

        /// <summary>Upgraded durability preserves the existing percentage, then clamps. An unknown old max gives full durability.</summary>
        public static float DurabilityAfter(float durability, float oldMax, float newMax)
        {
            // A non-positive new maximum leaves nothing to keep.
            if (newMax <= 0f)
            {
                return 0f;
            }

            if (oldMax <= 0f)
            {
                return newMax;
            }

            // The fraction is clamped to 0..1 before scaling. 50 of 100 onto a new max of 150
            // gives 0.5 * 150 = 75, while 120 of 100 is clamped to the full 150.
            float percent = durability / oldMax;
            if (percent < 0f)
            {
                percent = 0f;
            }

            if (percent > 1f)
            {
                percent = 1f;
            }

            return percent * newMax;
        }

        public static string RefusalText(
            ForgeUpgradeCheck c,
            GearDef d,
            int currentQuality,
            int[] gates)
        {
            switch (c)
            {
                case ForgeUpgradeCheck.NotOurGear:
                    return TextNotOurGear;
                case ForgeUpgradeCheck.VampiresOnly:
                    return TextVampiresOnly;
                case ForgeUpgradeCheck.HumansOnly:
                    return TextHumansOnly;
                case ForgeUpgradeCheck.GenerationTooWeak:
                    // Looks up the tier's gate for the message. A null piece, a null table or a
                    // tier beyond the table shows 0.
                    int gate = d != null && gates != null && (int)d.Tier < gates.Length ? gates[(int)d.Tier] : 0;
                    return VgLang.T(TextGenerationTooWeak, gate.ToString(CultureInfo.InvariantCulture));
                case ForgeUpgradeCheck.BelowQuality:
                    // The message names MinQuality, the lowest quality an upgrade accepts.
                    return VgLang.T(TextBelowQuality, MinQuality.ToString(CultureInfo.InvariantCulture));
                case ForgeUpgradeCheck.Sealed:
                    return TextSealed;
                // Ok and MissingCost get no refusal text here; shortfalls are reported through
                // MissingText.
                default:
                    return null;
            }
        }

        public static string MissingText(
            int targetLevel,
            IEnumerable<ForgeCostLine> missing,
            Func<string, string> displayName)
        {
            // Fills the missing key with the target level and the shortfall list built by
            // ListText.
            return VgLang.T(
                TextMissing,
                targetLevel.ToString(CultureInfo.InvariantCulture),
                ListText(missing, displayName));
        }

        public static string ReadyText(int targetLevel)
        {
            // Passes the target level to VgLang as an int, whereas MissingText formats it itself.
            return VgLang.T(TextReady, targetLevel);
        }

        public static string SuccessText(string name, int targetLevel)
        {
            return VgLang.T(TextSuccess, name, targetLevel);
        }

        /// <summary>
        /// Widens to long so the sum can't wrap, and saturates at int.MaxValue.
        /// </summary>
        private static int SafeAdd(int a, int b)
        {
            long sum = (long)a + b;
            return sum >= int.MaxValue ? int.MaxValue : (int)sum;
        }
    }
}
