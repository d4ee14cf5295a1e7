// Stand-in for the Unity engine: Screen, the size of a (headless) screen; the host may set it.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
