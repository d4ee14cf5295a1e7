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
        Direct3D11 = 2,
        Null = 4,
        Metal = 16,
        Vulkan = 21
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    /// <summary>
    /// Unity's CompareFunction has more members; Always keeps Unity's value.
    /// </summary>
    public enum CompareFunction
    {
        Always = 8
    }
}
