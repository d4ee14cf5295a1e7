// Stand-in for Vampirizm's items: the Vampire Rune (added with its recipe through Jötunn) and the blood essence
// jars (a jar of each kind, drunk as a mead is), known by their prefab names; the rune used from the hotbar starts
// its ritual, a jar drunk counts for its kind.
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Vampirizm.Conversion;
using Vampirizm.Core;

namespace Vampirizm.Items
{
    public static class VampireRune
    {
        internal const string Prefab = "VampirizmRune";

        public static bool IsRune(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab;
        }

        internal static void Add()
        {
            ItemManager.Instance.AddItem(new CustomItem(Prefab, "Obsidian",
                new ItemConfig { Requirements = new[] { new RequirementConfig("Bloodbag", 5) } }));
        }
    }

    public static class BloodEssences
    {
        // A jar's prefab is this prefix and the kind's name, e.g. VampirizmEssenceBear.
        internal const string Prefix = "VampirizmEssence";

        public static bool TryGetKind(ItemDrop.ItemData item, ref BloodEssenceKind kind)
        {
            string name = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            BloodEssenceKind found;
            if (!Enum.TryParse(name.Substring(Prefix.Length), false, out found) || !Enum.IsDefined(typeof(BloodEssenceKind), found))
                return false;
            kind = found;
            return true;
        }

        internal static void Add()
        {
            foreach (BloodEssenceKind kind in Enum.GetValues(typeof(BloodEssenceKind)))
                ItemManager.Instance.AddItem(new CustomItem(Prefix + kind, "MeadTasty", new ItemConfig { Name = "Blood essence (" + kind + ")" }));
        }
    }

    // The game's item use, as the mod patches it.
    internal static class ItemUse
    {
        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem)), new HarmonyMethod(typeof(ItemUse), nameof(UseItem)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.ConsumeItem)), postfix: new HarmonyMethod(typeof(ItemUse), nameof(ConsumeItem)));
        }

        private static bool UseItem(Humanoid __instance, ItemDrop.ItemData item, bool __runOriginal)
        {
            if (!__runOriginal || !VampireRune.IsRune(item) || !(__instance is Player player)) return __runOriginal;
            VampireConversion.TryRitual(player, item);
            return false;
        }

        private static void ConsumeItem(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            BloodEssenceKind kind = default(BloodEssenceKind);
            if (__result && BloodEssences.TryGetKind(item, ref kind)) VampireController.Ensure(__instance).DrinkEssence(kind);
        }
    }
}
