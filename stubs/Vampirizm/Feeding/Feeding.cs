// Stand-in for Vampirizm's feeding rules: whom a vampire may feed on, and which consumables a vampire refuses.
using System.Runtime.CompilerServices;
using Vampirizm.Core;
using Vampirizm.Items;
using Vampirizm.Networking;

namespace Vampirizm.Feeding
{
    public static class DonorRegistry
    {
        // Any living creature or mortal player gives blood; another vampire does not.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanFeed(Character character)
        {
            if (character == null || character.IsDead()) return false;
            ZNetView view = character.m_nview;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return !(character is Player) || zdo == null || !zdo.GetBool(VampireNetwork.VampireKey, false);
        }
    }

    public static class BloodItemRegistry
    {
        // A vampire lives on blood: food other than essence jars is forbidden.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsForbiddenConsumable(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_food <= 0f) return false;
            BloodEssenceKind kind = default(BloodEssenceKind);
            return !BloodEssences.TryGetKind(item, ref kind);
        }
    }
}
