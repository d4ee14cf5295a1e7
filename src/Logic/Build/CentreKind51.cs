/*
 * Lists seven centre kinds; Green, value 0, is the default.
 */
namespace ZaltaVel.Logic.Build
{
    public enum CentreKind51
    {
        Green,
        Square,
        Market,
        Core,
        Wild,
        Empty,
        Hall
    }
}
