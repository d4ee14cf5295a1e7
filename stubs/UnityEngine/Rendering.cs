// Stand-in for the Unity engine: what draws (renderers, meshes, cameras, lights, level-of-detail groups,
// render textures); they hold the values set on them and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];

        MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties;
        public Bounds bounds { get; set; }

        public Material material
        {
            // The getter returns the stored material itself, and sharedMaterial reads the same
            // slot. Unity's material getter makes and returns this renderer's own copy of the
            // shared material.
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }

        public Material sharedMaterial
        {
            get => material;
            set => material = value;
        }

        public Material[] materials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])value.Clone();
        }

        public Material[] sharedMaterials
        {
            get => materials;
            set => materials = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class TrailRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i];
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Here mesh and sharedMesh are one slot. Unity's mesh getter gives this filter its own
        /// copy of the shared mesh the first time it is read.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    // No animation controller is loaded: the animator has the parameters set on it.
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                foreach (string n in m_bools.Keys)
                    list.Add(new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Bool });
                return list.ToArray();
            }
        }

        /// <summary>
        /// SetBool adds any name it is given, so parameters lists exactly the names that have been
        /// set. Unity takes its parameters from the controller and only warns about a name the
        /// controller lacks.
        /// </summary>
        public void SetBool(string name, bool value) => m_bools[name] = value;
        public bool GetBool(string name) => m_bools.TryGetValue(name, out bool v) && v;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
        /// <summary>
        /// The body is empty, so size keeps whatever was set. Unity recomputes the group's size and
        /// reference point from its renderers' bounds.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public sealed class Light : Behaviour
    {
        public LightShadows shadows { get; set; }
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// The aspect is fixed here. Unity computes it from the camera's pixel width over height
        /// unless a value has been set.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public Color backgroundColor { get; set; }

        /// <summary>A world point on the screen: x and y in pixels from the bottom left, z the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float pixelWidth = Screen.width * rect.width, pixelHeight = Screen.height * rect.height;
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = local.z == 0f ? 1e-6f : local.z;
            float nx = local.x / (depth * halfHeight * aspect);
            float ny = local.y / (depth * halfHeight);
            return new Vector3((nx + 1f) * 0.5f * pixelWidth + rect.x * Screen.width,
                (ny + 1f) * 0.5f * pixelHeight + rect.y * Screen.height, local.z);
        }

        public void CopyFrom(Camera other)
        {
            cullingMask = other.cullingMask;
            rect = other.rect;
            fieldOfView = other.fieldOfView;
            aspect = other.aspect;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            allowHDR = other.allowHDR;
            backgroundColor = other.backgroundColor;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        // Nothing is drawn; the callbacks still run around the (blank) picture.
        public void Render()
        {
            onPreCull?.Invoke(this);
            onPostRender?.Invoke(this);
        }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The depth, format and readWrite arguments are dropped here, while Unity keeps them
            // on the texture.
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        // Nothing to allocate on a graphics device; the texture is ready.
        public bool Create() => true;

        public void Release() { }
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }

    public static class SystemInfo
    {
        // The start runs a local player, whose view is drawn (to nothing here): it has the platform's graphics device.
        public static GraphicsDeviceType graphicsDeviceType =>
            OperatingSystem.IsWindows() ? GraphicsDeviceType.Direct3D11 : OperatingSystem.IsMacOS() ? GraphicsDeviceType.Metal : GraphicsDeviceType.Vulkan;
    }
}
