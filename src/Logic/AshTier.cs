/*
 * Declares three ash tiers in the order Body, Ash, Dust, valued 0 to 2.
 */
namespace ZaltaVel.Logic {
    public enum AshTier { Body, Ash, Dust }
}
