/*
 * Procedurally builds app icon textures and caches them by name. Get takes a tile's two gradient
 * colours and, for each pixel of a 256×256 grid, evaluates signed distances. A rounded square sets
 * the tile's alpha, and a per-name glyph blends in white. Cover turns each distance into coverage.
 * Glyph builds its shapes from RoundBox and Seg, joining them by taking the minimum distance. Only
 * names listed in Tiles yield a texture; any other name returns null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Ixmero
{
    /// Simple, legible procedural icons for the built-in apps — no artwork files.
    /// Each is a rounded-square tile (vertical gradient + gloss) with a single
    /// bold, anti-aliased white glyph, sized to read at home-screen scale.
    public static class AppIcons
    {
        const int Size = 256;

        /// <summary>
        /// Holds one texture per name once it has been built. The null test in Get makes a texture
        /// that Unity has destroyed count as missing, so it is rebuilt.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();

        static readonly Dictionary<string, (Color top, Color bottom)> Tiles = new Dictionary<string, (Color, Color)>
        {
            { "calendar", (new Color(1.00f, 0.47f, 0.40f), new Color(0.93f, 0.20f, 0.38f)) },
            { "mail",     (new Color(0.33f, 0.76f, 1.00f), new Color(0.18f, 0.40f, 0.98f)) },
            { "calls",    (new Color(0.36f, 0.94f, 0.58f), new Color(0.08f, 0.68f, 0.42f)) },
        };

        public static bool Has(string name) => name != null && Tiles.ContainsKey(name);

        public static Texture2D Get(string name)
        {
            if (!Has(name)) return null;
            if (Cache.TryGetValue(name, out var cached) && cached != null) return cached;

            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "icon_" + name;

            var (top, bottom) = Tiles[name];
            var px = new Color[Size * Size];
            // At 256 pixels this is about 0.0059 in unit space, so edges fade over roughly 1.5
            // pixels.
            float aa = 1.5f / Size;

            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Samples at pixel centres in 0..1. Row 0 is the bottom row for SetPixels, so p.y
                // grows upward and the gradient runs from bottom to top.
                Vector2 p = new Vector2((x + 0.5f) / Size, (y + 0.5f) / Size);

                float tileAlpha = Cover(RoundBox(p, new Vector2(0.5f, 0.5f), new Vector2(0.48f, 0.48f), 0.22f), aa);
                Color c = Color.Lerp(bottom, top, p.y);
                // Gloss adds white only above p.y = 0.55, ramping up to about 10% at the top. For
                // example, p.y = 0.8 gives 0.1 × (0.25 × 2.2) = 5.5% white.
                c = Color.Lerp(c, Color.white, 0.10f * Mathf.Clamp01((p.y - 0.55f) * 2.2f));
                float g = Cover(Glyph(name, p), aa);
                c = Color.Lerp(c, Color.white, g);
                // Alpha comes only from the tile shape; the glyph whitens the colour but never
                // changes transparency.
                c.a = tileAlpha;
                px[y * Size + x] = c;
            }

            tex.SetPixels(px);
            // The CPU copy is released, so the pixels cannot be read back afterwards.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            Cache[name] = tex;
            return tex;
        }

        /// <summary>
        /// Returns a signed distance that is negative inside the glyph. The fallback of 1 lies far
        /// outside, so unknown names get zero coverage.
        /// </summary>
        static float Glyph(string name, Vector2 p)
        {
            switch (name)
            {
                case "calendar":
                {
                    Vector2 c = new Vector2(0.5f, 0.46f), half = new Vector2(0.27f, 0.25f);
                    float outer = RoundBox(p, c, half, 0.07f);
                    // Taking the absolute value minus a thickness turns the filled box into a ring
                    // of half-width 0.032.
                    float sheet = Mathf.Abs(outer) - 0.032f;              // outline
                    // Max intersects the box with the region p.y ≥ 0.6, giving a solid header
                    // band.
                    float top = Mathf.Max(outer, 0.6f - p.y);             // filled header band
                    float d = Mathf.Min(sheet, top);
                    // The binding strokes run from 0.66 to 0.79 and poke above the sheet's top
                    // edge at 0.71.
                    d = Mathf.Min(d, Seg(p, new Vector2(0.39f, 0.66f), new Vector2(0.39f, 0.79f)) - 0.032f);
                    d = Mathf.Min(d, Seg(p, new Vector2(0.61f, 0.66f), new Vector2(0.61f, 0.79f)) - 0.032f);
                    for (int r = 0; r < 2; r++)                           // two rows of day dots
                    {
                        // This places dots at x = 0.37, 0.50 and 0.63 on rows y = 0.45 and 0.33,
                        // each with radius 0.03.
                        for (int i = 0; i < 3; i++)
                            d = Mathf.Min(d, (p - new Vector2(0.37f + i * 0.13f, 0.45f - r * 0.12f)).magnitude - 0.03f);
                    }
                    return d;
                }
                case "mail":
                {
                    Vector2 c = new Vector2(0.5f, 0.50f), half = new Vector2(0.29f, 0.21f);
                    float sheet = Mathf.Abs(RoundBox(p, c, half, 0.06f)) - 0.032f;
                    Vector2 a = new Vector2(0.50f, 0.47f);
                    // The flap is two strokes meeting in a V at (0.50, 0.47).
                    float flap = Mathf.Min(Seg(p, new Vector2(0.27f, 0.65f), a), Seg(p, a, new Vector2(0.73f, 0.65f))) - 0.032f;
                    return Mathf.Min(sheet, flap);
                }
                case "calls":
                {
                    // handset = one arc stroke around the upper-right centre,
                    // with a receiver bulb at each end.
                    Vector2 center = new Vector2(0.66f, 0.66f);
                    Vector2 q = p - center;
                    float ang = Mathf.Atan2(q.y, q.x) * Mathf.Rad2Deg;
                    // Folding the angle into 0..360 keeps the lower-left range of 172–278°
                    // contiguous.
                    if (ang < 0) ang += 360f;
                    // The arc has radius 0.31 and half-width 0.055. Outside the angle range, a
                    // distance of 1 means no arc.
                    float d = (ang >= 172f && ang <= 278f) ? Mathf.Abs(q.magnitude - 0.31f) - 0.055f : 1f;
                    float[] bulbs = { 172f, 278f };
                    for (int i = 0; i < 2; i++)
                    {
                        float a = bulbs[i] * Mathf.Deg2Rad;
                        Vector2 u = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        Vector2 bc = u * 0.31f;
                        // Each bulb is a short radial segment centred on one arc end, with
                        // half-width 0.08, so it is thicker than the arc.
                        d = Mathf.Min(d, Seg(q, bc - u * 0.05f, bc + u * 0.05f) - 0.08f);
                    }
                    return d;
                }
            }
            return 1f;
        }

        // ------- distance-field helpers (coverage = 1 inside, 0 outside) -------

        /// Maps a signed distance to coverage over an anti-aliasing band of width aa.
        static float Cover(float d, float aa) => Mathf.Clamp01(0.5f - d / aa);

        static float RoundBox(Vector2 p, Vector2 c, Vector2 half, float r)
        {
            // The point is folded into one quadrant and the box shrunk by r, so that adding r back
            // at the end rounds the corners.
            Vector2 q = new Vector2(Mathf.Abs(p.x - c.x), Mathf.Abs(p.y - c.y)) - half + new Vector2(r, r);
            Vector2 m = new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f));
            return m.magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - r;
        }

        static float Seg(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 pa = p - a, ba = b - a;
            // h is the projection fraction clamped to the segment. The Max guard avoids dividing
            // by zero when a and b coincide.
            float h = Mathf.Clamp01(Vector2.Dot(pa, ba) / Mathf.Max(1e-6f, ba.sqrMagnitude));
            return (pa - ba * h).magnitude;
        }
    }
}
