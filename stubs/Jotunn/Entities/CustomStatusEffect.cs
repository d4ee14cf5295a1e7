// Stand-in for Jotunn's custom status effect: a game StatusEffect the ItemManager adds to ObjectDB
// when items are registered.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>The GUID of the mod that added it (set when added).</summary>
        internal string ModGuid { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }
}
