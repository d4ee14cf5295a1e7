// Stand-in for the Unity engine: textures, sprites, shaders and materials are blank placeholders that hold
// the values set on them.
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
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public sealed class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public HideFlags hideFlags { get; set; }
    }
}
