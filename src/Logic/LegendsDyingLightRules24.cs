/*
 * A raise is needed when the given priority doesn't exceed ours.
 */
namespace ZaltaVel.Logic
{
public static class LegendsDyingLightRules24
{
    public const int Priority = 1000;

    public static bool NeedsRaise(int legendsPriority, int highestOurs) =>
        legendsPriority <= highestOurs;
}

}
