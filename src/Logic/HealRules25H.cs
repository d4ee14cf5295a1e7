namespace ZaltaVel.Logic
{
    /// <summary>
    /// Heals on or by characters that are not players.
    /// </summary>
    public static class HealRules25H
    {
        /// <summary>
        /// The mod's default NPC damage rate, per second.
        /// </summary>
        public const float DefaultNpcDamagePerSecond = 300f;

        /// <summary>
        /// A non-player that is a villager or a hunter.
        /// </summary>
        public static bool IsHumanNpc(bool isPlayer, bool villager, bool hunter)
        {
            return !isPlayer && (villager || hunter);
        }

        /// <summary>
        /// The server may vouch for a reported NPC heal only when every fact agrees:
        /// the sender is a vampire, the target still exists, is a character and not a player,
        /// it has an owner who will be told, and the heal was cast near it.
        /// </summary>
        public static bool NpcServerOk(bool senderVampire, bool targetExists, bool targetIsPlayer,
                                       bool targetIsCharacter, long targetOwner,
                                       float senderDistance, float maxDistance)
        {
            // A NaN distance fails the last comparison, so the report is refused. An owner of 0
            // means there is nobody to notify.
            return senderVampire && targetExists && !targetIsPlayer && targetIsCharacter
                && targetOwner != 0 && senderDistance <= maxDistance;
        }

        /// <summary>
        /// Only a rate from 1 to 1500 passes; anything else gets the default.
        /// </summary>
        public static float NpcDamagePerSecond(float configured)
        {
            // NaN fails both comparisons and falls back to 300.
            return configured >= 1f && configured <= 1500f ? configured : DefaultNpcDamagePerSecond;
        }

        /// <summary>
        /// Whether a damage the server ordered lands: the target is still a person, is not a
        /// vampire, and is not already down.
        /// </summary>
        public static bool NpcVictimApplies(bool humanNpc, bool vampireNpc, bool dead)
        {
            return humanNpc && !vampireNpc && !dead;
        }

        /// <summary>
        /// The key a per-NPC budget is kept under, so one sender's bucket cannot be emptied,
        /// refilled or raced by another's.
        /// </summary>
        public static long NpcBudgetKey(long userId, uint id)
        {
            // The multiplier is larger than uint.MaxValue, so adding any id cannot reach the next
            // user's key while the product stays within long.
            return userId * 4294967311L + id;
        }
    }
}
