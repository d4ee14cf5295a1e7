// Stand-in for Jotunn's extension methods namespace (Jotunn.Extensions): the plug-in imports it and
// calls none of its methods, so only the namespace stands here.
namespace Jotunn.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
