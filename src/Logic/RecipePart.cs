/*
 * Pairs one requirement item name with an amount. ToString prints the pair as the item, a colon
 * and the amount.
 */
namespace ZaltaVel.Logic
{
    /// <summary>One requirement item and its amount.</summary>
    public struct RecipePart
    {
        public string Item;
        public int Amount;

        public RecipePart(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        public override string ToString()
        {
            return Item + ":" + Amount;
        }
    }
}
