/*
 * Declares village kinds and VillagePick outcomes, whose default is Ok.
 */
namespace ZaltaVel.Logic
{
    public enum VillageKind
    {
        Hamlet,
        Fishing,
        Market
    }

    public enum VillagePick
    {
        Ok,
        NoneKnown,
        NotFound,
        Ambiguous
    }
}
