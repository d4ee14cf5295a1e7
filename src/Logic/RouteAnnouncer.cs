/*
 * Route check and add outcomes; shared names differ in value, so TooManyPoints is 1 in RouteCheck
 * but 2 in RouteAdd.
 */
namespace ZaltaVel.Logic
{
    public enum RouteCheck
    {
        Ok,
        TooManyPoints,
        TooLong,
        TooFarFromStart,
        NotAPoint
    }

    public enum RouteAdd
    {
        Added,
        ClosedLoop,
        TooManyPoints,
        TooLong,
        TooFarFromStart,
        AlreadyClosed
    }
}
