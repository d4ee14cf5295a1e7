// Stand-in for the Unity engine: textures, sprites, shaders and materials are blank placeholders that hold
// the values set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        static Texture2D s_white;
        Color32[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white != null) return s_white;
                s_white = new Texture2D(4, 4);
                for (int i = 0; i < s_white.m_pixels.Length; i++) s_white.m_pixels[i] = new Color32(255, 255, 255, 255);
                return s_white;
            }
        }

        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();

        /// <summary>
        /// Unity clamps or repeats an out-of-range x or y by the wrap mode; here the index is used
        /// as computed, so an x past the width lands in the next row and other overflow throws.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length && i < m_pixels.Length; i++) m_pixels[i] = colors[i];
        }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        /// <summary>
        /// In Unity, Apply uploads the pixels to the GPU; here it does nothing, and the pixels set
        /// are already what GetPixels32 returns.
        /// </summary>
        public void Apply() { }

        // Nothing is drawn, so what is read from the active render texture is blank.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int px = destX + x, py = destY + y;
                    if (px < width && py < height) m_pixels[py * width + px] = new Color32(0, 0, 0, 0);
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        /// <summary>
        /// pixelsPerUnit is dropped, so the sprite keeps only its texture, rect and pivot, while
        /// Unity's sprite also keeps pixelsPerUnit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Unity returns null for a shader name it does not find; here every name gives a new
        /// Shader of that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        // There is no graphics device, so no shader can run.
        public bool isSupported => false;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<string, object> p in source.m_properties) m_properties[p.Key] = p.Value;
            m_keywords.UnionWith(source.m_keywords);
        }

        public Shader shader { get; set; }
        public HideFlags hideFlags { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        // A placeholder shader declares nothing: the material has the properties set on it (or its source).
        public bool HasProperty(string name) => m_properties.ContainsKey(name);
        public void SetColor(string name, Color value) => m_properties[name] = value;
        public Color GetColor(string name) => m_properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetInt(string name, int value) => m_properties[name] = value;
        public Texture GetTexture(string name) => m_properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => m_properties[name] = value;
    }
}
