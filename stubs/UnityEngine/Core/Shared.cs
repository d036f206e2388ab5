// Stand-in for Unity: the shells of types that several parts of the stand-in use. Each part adds its
// members in its own file (these classes are partial); Texture2D keeps its pixels here.
using System;

namespace UnityEngine
{
    public partial class Renderer : Component { }
    public partial class Mesh : Object { }
    public partial class Material : Object { }
    public partial class Camera : Behaviour { }
    public partial class AudioClip : Object { }
    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public partial class RenderTexture : Texture { }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20, BGRA32 = 14 }

    /// <summary>Pixels are kept as Color32, row 0 at the bottom, as Unity lays them out.</summary>
    public partial class Texture2D : Texture
    {
        internal Color32[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height);
        }

        internal void Reinitialize(int width, int height)
        {
            base.width = width; base.height = height;
            m_pixels = new Color32[Math.Max(0, width * height)];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < m_pixels.Length && i < colors.Length; i++) m_pixels[i] = colors[i];
        }
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c;
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        internal override Object CloneObject()
        {
            var t = (Texture2D)base.CloneObject();
            t.m_pixels = (Color32[])m_pixels.Clone();
            return t;
        }
    }
}
