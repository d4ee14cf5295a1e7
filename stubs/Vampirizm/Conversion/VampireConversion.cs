// Stand-in for Vampirizm's ways into the blood: the rune ritual and the bite a human accepts.
using System.Runtime.CompilerServices;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Items;

namespace Vampirizm.Conversion
{
    public enum BiteConversionResult
    {
        Converted,
        Fail,
        Disabled,
    }

    public static class VampireConversion
    {
        // The ritual with a rune: the rune is used up and the player turns. False when the item is no rune or
        // the player cannot turn.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryRitual(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !VampireRune.IsRune(item)) return false;
            VampireController c = VampireController.Ensure(player);
            if (c.State.IsVampire || !c.CanChange) return false;
            Inventory inv = player.GetInventory();
            if (inv != null) inv.RemoveOneItem(item);
            return c.Convert();
        }

        // A bite on a human: with bite conversion on and accepted, the victim turns.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BiteConversionResult AcceptBite(Player victim, ZDOID biter, string biterName)
        {
            if (victim == null) return BiteConversionResult.Fail;
            if (!VampireConfig.Get(c => c.BiteConversion, true) || !VampireConfig.Get(c => c.AcceptBiteConversion, true))
                return BiteConversionResult.Disabled;
            VampireController controller = VampireController.Ensure(victim);
            if (controller.State.IsVampire || !controller.Convert()) return BiteConversionResult.Fail;
            victim.Message(MessageHud.MessageType.Center, "Bitten by " + biterName);
            return BiteConversionResult.Converted;
        }
    }
}
