// Stand-in for uGUI's graphics: Graphic, Image, RawImage, Text, Shadow/Outline and RectMask2D. Nothing is drawn;
// they keep their state, answer raycasts by their rect (respecting CanvasGroups and masks) and report preferred sizes.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>What a layout group asks of its children's components.</summary>
    internal interface ILayoutSource
    {
        float preferredWidth { get; }
        float preferredHeight { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        Color m_color = Color.white;
        public virtual Color color { get => m_color; set => m_color = value; }
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>The nearest active and enabled canvas up the hierarchy.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null && c.isActiveAndEnabled) return c; }
                return null;
            }
        }

        /// <summary>False when a CanvasGroup up the hierarchy blocks no raycasts or a RectMask2D clips the point away.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var mask = t.GetComponent<RectMask2D>();
                if (mask != null && mask.isActiveAndEnabled && t != transform
                    && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, sp, eventCamera)) return false;
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.blocksRaycasts) return false;
            }
            return true;
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic, ILayoutSource
    {
        public Sprite sprite { get; set; }
        public float preferredWidth => sprite == null ? 0f : sprite.rect.width;
        public float preferredHeight => sprite == null ? 0f : sprite.rect.height;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic, ILayoutSource
    {
        readonly TextGenerator m_gen = new TextGenerator();
        readonly List<Glyph> m_g = new List<Glyph>();
        readonly List<TextLine> m_l = new List<TextLine>();
        string m_text = "";

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;

        public TextGenerator cachedTextGenerator => m_gen;

        /// <summary>Canvas pixels per rect unit: the canvas scale factor (1 outside a canvas).</summary>
        public float pixelsPerUnit { get { var c = canvas; return c == null ? 1f : c.scaleFactor; } }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            fontSize = fontSize, lineSpacing = lineSpacing, richText = supportRichText,
            scaleFactor = pixelsPerUnit, textAnchor = alignment, verticalOverflow = verticalOverflow,
            horizontalOverflow = horizontalOverflow, generationExtents = extents, pivot = rectTransform.pivot,
        };

        /// <summary>The widest line without wrapping.</summary>
        public virtual float preferredWidth
        {
            get
            {
                var s = GetGenerationSettings(Vector2.zero);
                s.horizontalOverflow = HorizontalWrapMode.Overflow;
                TextGenerator.Layout(m_text, s, new Rect(0f, 0f, 0f, 0f), m_g, m_l);
                return TextLayout.Width(m_l);
            }
        }
        /// <summary>The height of all lines, wrapped at the current rect width.</summary>
        public virtual float preferredHeight
        {
            get
            {
                var r = rectTransform.rect;
                float lh = TextGenerator.Layout(m_text, GetGenerationSettings(r.size), r, m_g, m_l);
                return m_l.Count * lh;
            }
        }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }

    /// <summary>Clips raycasts of the graphics below it to its rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }
}
