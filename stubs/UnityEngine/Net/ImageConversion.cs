// Stand-in for Unity's ImageConversion (Texture2D.LoadImage / EncodeToPNG): PNG/JPEG and more through
// StbImageSharp, PNG out through StbImageWriteSharp. Rows are flipped: Unity's row 0 is the bottom.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            var img = Decode(data);
            if (img == null) return false;
            tex.LoadDecoded(img);
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var px = tex.m_pixels;
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px[(h - 1 - y) * w + x];
                    int o = (y * w + x) * 4;
                    rgba[o] = c.r; rgba[o + 1] = c.g; rgba[o + 2] = c.b; rgba[o + 3] = c.a;
                }
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(rgba, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        /// <summary>Decodes an image file's bytes to RGBA rows (top row first); null when they are no image. Safe off the main thread.</summary>
        internal static ImageResult Decode(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            try { return ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception e) when (!(e is System.OutOfMemoryException)) { return null; }
        }
    }

    public partial class Texture2D
    {
        /// <summary>Takes a decoded image: its size, rows flipped.</summary>
        internal void LoadDecoded(ImageResult img)
        {
            int w = img.Width, h = img.Height;
            Reinitialize(w, h);
            var d = img.Data;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = ((h - 1 - y) * w + x) * 4;
                    m_pixels[y * w + x] = new Color32(d[o], d[o + 1], d[o + 2], d[o + 3]);
                }
        }

        /// <summary>A Resources image file as a texture; a blank placeholder (an empty file) is one white pixel; null when it cannot be decoded.</summary>
        internal static Texture2D Import(string file)
        {
            var bytes = File.ReadAllBytes(file);
            var t = new Texture2D(1, 1);
            if (bytes.Length == 0) t.SetPixel(0, 0, Color.white);
            else if (!t.LoadImage(bytes)) { Debug.LogError("Could not decode image file " + file); return null; }
            return t;
        }
    }
}
