// Stand-in for the Unity engine: UnityEngine.Rendering enums.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum GraphicsDeviceType
    {
        Null = 4
    }
}
