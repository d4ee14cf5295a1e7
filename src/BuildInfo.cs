/*
 * Holds the source-control commit the build was made from, as one constant.
 */
namespace ZaltaVel;

internal static class BuildInfo
{
    internal const string Commit = "4ed117e3ab-dirty";
}
