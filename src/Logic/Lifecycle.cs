/*
 * Declares VampireTransition and PathMode; both default to None, value 0.
 */
namespace ZaltaVel.Logic
{
    public enum VampireTransition
    {
        None,
        Embraced,
        Cured
    }

    public enum PathMode
    {
        None,
        Mortal,
        Seatless,
        SeatHolder,
        Founder
    }
}
