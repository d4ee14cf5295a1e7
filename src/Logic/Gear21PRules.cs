using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// Pure rules for the faction forge set, game-free for the unit tests:
    /// faction gating by piece name, the seal machine (break the upgrader with
    /// the key item, consuming it; a broken seal refuses a second break with a
    /// message), and the plain-text recipe grammar shared by every recipe config
    /// (comma-separated "Item:amount").
    public static class Gear21PRules
    {
        /// The value written when the seal is broken.
        public const bool StoredValueOnUnseal = true;

        /// Whose side a forge piece belongs to, by name. The vampire name is
        /// checked first.
        public static ForgeOfPotentialSide SideOf(string name, string vampireName, string hunterName)
        {
            // An empty name is None even when a configured side name is also empty, so a blank
            // piece never counts as a faction piece.
            if (string.IsNullOrEmpty(name)) return ForgeOfPotentialSide.None;
            if (name == vampireName) return ForgeOfPotentialSide.Vampire;
            if (name == hunterName) return ForgeOfPotentialSide.Hunter;
            return ForgeOfPotentialSide.None;
        }

        /// <summary>
        /// A piece with no side may be built by everyone. Hunter pieces are for anyone who is not a
        /// vampire.
        /// </summary>
        public static bool MayBuild(ForgeOfPotentialSide side, bool isVampire)
        {
            switch (side)
            {
                case ForgeOfPotentialSide.Hunter: return !isVampire;
                case ForgeOfPotentialSide.Vampire: return isVampire;
                default: return true;
            }
        }

        /// <summary>
        /// Hidden from the build menu exactly when building it is refused.
        /// </summary>
        public static bool HideFromMenu(ForgeOfPotentialSide side, bool isVampire)
            => !MayBuild(side, isVampire);

        public static bool MayUse(ForgeOfPotentialSide side, bool isVampire)
            => MayBuild(side, isVampire);

        /// <summary>
        /// Returns null for a piece with no side, which means no message to show.
        /// </summary>
        public static string BuildRefusal(ForgeOfPotentialSide side)
            => side == ForgeOfPotentialSide.Hunter ? "$vg_msg_forge_pot_hunterrefusedbuild"
             : side == ForgeOfPotentialSide.Vampire ? "$vg_msg_forge_pot_bloodrefusedbuild" : null;

        public static string UseRefusal(ForgeOfPotentialSide side)
            => side == ForgeOfPotentialSide.Hunter ? "$vg_msg_forge_pot_hunterrefuseduse"
             : side == ForgeOfPotentialSide.Vampire ? "$vg_msg_forge_pot_bloodrefuseduse" : null;

        /// The seal can be broken with the key item by its prefab name or its
        /// localized token.
        public static bool IsSealbreaker(string prefabName, string sharedName, string keyPrefab, string keyToken)
            => (!string.IsNullOrEmpty(prefabName) && prefabName == keyPrefab)
                || (!string.IsNullOrEmpty(sharedName) && sharedName == keyToken);

        /// A write that was never made reads as not-yet-broken.
        public static bool ReadUnsealed(bool hasZdo, bool storedValue) => hasZdo && storedValue;

        public static SealDecision DecideSeal(bool isUpgrader, bool itemIsSealbreaker, bool unsealed,
                                              ForgeOfPotentialSide side, bool isVampire)
        {
            // Runs first, so every other item and every other piece passes through untouched. The
            // side check comes before the seal state, so a wrong-side player gets the refusal even
            // at an already broken seal.
            if (!isUpgrader || !itemIsSealbreaker)
                return new SealDecision { Action = SealAction.PassThrough };

            if (!MayUse(side, isVampire))
                return new SealDecision { Action = SealAction.WrongSide, Handled = true,
                    Message = UseRefusal(side) };

            if (unsealed)
                return new SealDecision { Action = SealAction.AlreadyBroken, Handled = true,
                    Message = "$vg_msg_forge_sealalreadybroken" };

            // Exactly one key item is taken, and only on this branch.
            return new SealDecision { Action = SealAction.Unseal, Handled = true,
                Consume = 1, WriteUnsealed = true,
                Message = "$vg_msg_forge_sealbroken" };
        }

        public static string HoverLine(bool isUpgrader, bool unsealed)
        {
            if (!isUpgrader) return null;
            return unsealed ? "$vg_hover_forge_unsealed" : "$vg_hover_forge_sealed";
        }

        public static List<RecipePart> ParseRecipe(string text, List<string> errors = null)
        {
            var parts = new List<RecipePart>();
            // Null or blank text gives an empty list and no errors.
            if (string.IsNullOrWhiteSpace(text)) return parts;
            // A semicolon also separates entries. Entries are not merged, so "Wood:2, Wood:3"
            // yields two parts.
            foreach (string piece in text.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string p = piece.Trim();
                if (p.Length == 0) continue;
                // The last colon splits the entry, so "A:B:3" reads as item "A:B" with amount 3.
                int colon = p.LastIndexOf(':');
                string name = (colon > 0 ? p.Substring(0, colon) : p).Trim();
                // An entry without a colon costs 1, so "Wood" becomes Wood x1.
                int amount = 1;
                // "Wood:" and "Wood:x" fail here. ":5" skips the parse and is reported as having
                // no item. Zero or negative amounts are reported. A bad entry is dropped while the
                // rest are kept.
                if (colon > 0 && !int.TryParse(p.Substring(colon + 1).Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                    errors?.Add($"bad amount in '{p}'");
                else if (name.Length == 0 || colon == 0)
                    errors?.Add($"no item in '{p}'");
                else if (amount <= 0)
                    errors?.Add($"amount must be positive in '{p}'");
                else
                    parts.Add(new RecipePart(name, amount));
            }
            return parts;
        }
    }
}
