// Stand-in for Vampirizm's items: the Vampire Rune (added with its recipe through Jötunn) and the blood essence
// jars, known by their prefab names.
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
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
    }
}
