// Stand-in for TextMeshPro (a Unity package): the text components keep their text and style, and
// measure the text with a plain estimate instead of font data: a glyph is 0.5 of the font size wide
// (0.55 bold) and a space 0.25, about what a proportional font gives for mixed text; a line is 1.2
// high. Rich-text tags are left out of the measure (<size> and <b> change it), words wrap at the
// rect's width, and auto-sizing picks the largest size that fits.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512
    }

    /// <summary>Horizontal part in the low byte (1 left, 2 centre, 4 right, 8 justified, 16 flush,
    /// 32 geometry), vertical part above it (256 top, 512 middle, 1024 bottom, 2048 baseline,
    /// 4096 midline, 8192 capline).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 290,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 546,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1058,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2082,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4130,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8226,
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] string m_text = "";
        [SerializeField] float m_fontSize = 36f;
        [SerializeField] float m_fontSizeMin = 18f;
        [SerializeField] float m_fontSizeMax = 72f;
        [SerializeField] bool m_enableAutoSizing;
        [SerializeField] FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] bool m_isRichText = true;
        [SerializeField] float m_lineSpacing;
        [SerializeField] float m_characterSpacing;
        [SerializeField] Vector4 m_margin;

        [NonSerialized] internal static readonly List<TMP_Text> live = new List<TMP_Text>();
        [NonSerialized] TMP_TextInfo info;
        [NonSerialized] Bounds bounds;
        [NonSerialized] bool overflowing;
        [NonSerialized] string measuredKey;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
        public float lineSpacing { get => m_lineSpacing; set => m_lineSpacing = value; }
        public float characterSpacing { get => m_characterSpacing; set => m_characterSpacing = value; }
        /// <summary>Insets from the rect: left, top, right, bottom.</summary>
        public Vector4 margin { get => m_margin; set => m_margin = value; }

        public TMP_TextInfo textInfo => info ?? (info = new TMP_TextInfo());
        /// <summary>The text block in the rect's space, placed by the alignment (as of the last mesh update).</summary>
        public Bounds textBounds => bounds;
        public bool isTextOverflowing => overflowing;
        public float renderedWidth => bounds.size.x;
        public float renderedHeight => bounds.size.y;

        protected override void OnEnable() { if (!live.Contains(this)) live.Add(this); }
        protected override void OnDisable() => live.Remove(this);

        /// <summary>Measures the text now: auto-size, lines, bounds and overflow.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => UpdateMesh(true);

        /// <summary>The layout pass brings every live text up to date after the layout.</summary>
        internal static void UpdateAll()
        {
            foreach (var t in live.ToArray())
                if (t && t.gameObject.activeInHierarchy) t.UpdateMesh(false);
        }

        /// <summary>
        /// Called with force set whatever ForceMeshUpdate is given, so an inactive text is still
        /// measured here, while TextMeshPro skips an inactive object unless ignoreActiveState is
        /// true.
        /// </summary>
        void UpdateMesh(bool force)
        {
            var r = rectTransform.rect;
            float w = r.width - m_margin.x - m_margin.z, h = r.height - m_margin.y - m_margin.w;
            if (!force && Key(r) == measuredKey) return;

            bool wrap = m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            float size = m_fontSize;
            var glyphs = Parse(m_text, m_isRichText, m_fontStyle);
            Block block;
            if (m_enableAutoSizing)
            {
                float lo = Mathf.Min(m_fontSizeMin, m_fontSizeMax), hi = m_fontSizeMax;
                if (Fits(block = Measure(glyphs, hi, wrap ? w : float.PositiveInfinity), w, h)) size = hi;
                else if (!Fits(block = Measure(glyphs, lo, wrap ? w : float.PositiveInfinity), w, h)) size = lo;
                else
                {
                    for (int i = 0; i < 14; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Fits(Measure(glyphs, mid, wrap ? w : float.PositiveInfinity), w, h)) lo = mid; else hi = mid;
                    }
                    size = Mathf.Floor(lo * 100f) / 100f;
                    block = Measure(glyphs, size, wrap ? w : float.PositiveInfinity);
                }
                m_fontSize = size;
            }
            else block = Measure(glyphs, size, wrap ? w : float.PositiveInfinity);

            overflowing = !Fits(block, w, h);
            var ti = textInfo;
            ti.lineCount = block.Lines;
            ti.characterCount = glyphs.Count;

            // Place the block in the inner rect by the alignment.
            float left = r.xMin + m_margin.x, top = r.yMax - m_margin.y;
            int a = (int)m_textAlignment, hz = a & 0xFF, vt = a & 0xFF00;
            // Justified and Flush are placed here like Left, with no spreading of the words across
            // the width as TextMeshPro does; the geometry-aligned values carry the centre bit, so
            // they are centred.
            float x0 = (hz & 2) != 0 ? left + (w - block.Width) * 0.5f : (hz & 4) != 0 ? left + w - block.Width : left;
            // Only top and bottom have a place of their own here: Baseline is placed like Bottom,
            // and Midline and Capline like the middle, since this estimate has no font lines to
            // align to, unlike TextMeshPro.
            float y1 = vt == 256 ? top : (vt == 1024 || vt == 2048) ? top - h + block.Height : top - (h - block.Height) * 0.5f;
            bounds = new Bounds(new Vector3(x0 + block.Width * 0.5f, y1 - block.Height * 0.5f, 0f), new Vector3(block.Width, block.Height, 0f));
            measuredKey = Key(r);
        }

        /// <summary>What the measure depends on: unchanged, the last measure stands.</summary>
        string Key(Rect r) => string.Join("|", m_text, m_fontSize, m_fontSizeMin, m_fontSizeMax, m_enableAutoSizing, m_fontStyle,
            m_TextWrappingMode, m_isRichText, m_lineSpacing, m_characterSpacing, m_textAlignment, r, m_margin);

        static bool Fits(Block b, float w, float h) => b.Width <= w + 0.01f && b.Height <= h + 0.01f;

        // ---- layout sizes ----
        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
        /// <summary>The width of the text on unwrapped lines (at the largest size when auto-sizing).</summary>
        public float preferredWidth
            => Measure(Parse(m_text, m_isRichText, m_fontStyle), PreferredSize, float.PositiveInfinity).Width + m_margin.x + m_margin.z;
        /// <summary>The height of the text wrapped at the rect's width.</summary>
        public float preferredHeight
        {
            get
            {
                bool wrap = m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
                float w = rectTransform.rect.width - m_margin.x - m_margin.z;
                return Measure(Parse(m_text, m_isRichText, m_fontStyle), PreferredSize, wrap ? w : float.PositiveInfinity).Height + m_margin.y + m_margin.w;
            }
        }
        float PreferredSize => m_enableAutoSizing ? m_fontSizeMax : m_fontSize;

        // ---- the estimate ----
        /// <summary>One character as measured, with its size as set by size tags: a fixed size in
        /// pixels (Abs), or the base size times Scale plus Add.</summary>
        struct Glyph
        {
            public char C; public float Scale, Abs, Add; public bool Bold;
            public float Size(float baseSize) => Abs > 0f ? Abs : Mathf.Max(1f, baseSize * Scale + Add);
        }
        struct Block { public float Width, Height; public int Lines; }

        static readonly HashSet<string> tags = new HashSet<string>
        {
            "a", "align", "allcaps", "alpha", "b", "br", "color", "cspace", "font", "font-weight", "gradient", "i", "indent",
            "line-height", "line-indent", "link", "lowercase", "margin", "mark", "material", "mspace", "nobr", "noparse",
            "page", "pos", "rotate", "s", "size", "smallcaps", "space", "sprite", "strikethrough", "style", "sub", "sup",
            "u", "underline", "uppercase", "voffset", "width"
        };

        static List<Glyph> Parse(string s, bool rich, FontStyles style)
        {
            var list = new List<Glyph>(s.Length);
            var stack = new Stack<Glyph>();
            var cur = new Glyph { Scale = 1f };
            int bold = (style & FontStyles.Bold) != 0 ? 1 : 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (rich && c == '<')
                {
                    int end = s.IndexOf('>', i + 1);
                    string tag = end > i + 1 ? s.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant() : "";
                    string name = tag.TrimStart('/').Split('=', ' ')[0];
                    if (tag.Length > 0 && (tags.Contains(name) || tag[0] == '#'))
                    {
                        // The noparse tag is only dropped here, so the tags after it are still
                        // read, while TextMeshPro shows them as plain text up to its closing tag.
                        if (tag == "b") bold++;
                        else if (tag == "/b") bold = Math.Max(0, bold - 1);
                        else if (tag == "br") list.Add(new Glyph { C = '\n', Scale = cur.Scale, Abs = cur.Abs, Add = cur.Add });
                        else if (name == "size" && tag[0] != '/') { stack.Push(cur); SizeTag(tag.Substring(tag.IndexOf('=') + 1), ref cur); }
                        else if (tag == "/size") { if (stack.Count > 0) cur = stack.Pop(); }
                        else if (name == "sprite") list.Add(new Glyph { C = 'M', Scale = cur.Scale, Abs = cur.Abs, Add = cur.Add });
                        i = end;
                        continue;
                    }
                }
                if (c == '\r') continue;
                list.Add(new Glyph { C = c, Scale = cur.Scale, Abs = cur.Abs, Add = cur.Add, Bold = bold > 0 });
            }
            return list;
        }

        /// <summary>A size tag: pixels (plain or px), a percentage, em, or a step up or down.</summary>
        static void SizeTag(string v, ref Glyph g)
        {
            v = v.Trim('"', ' ');
            float mul = 0f;
            if (v.EndsWith("%")) { v = v.TrimEnd('%'); mul = 0.01f; }
            else if (v.EndsWith("em")) { v = v.Substring(0, v.Length - 2); mul = 1f; }
            else if (v.EndsWith("px")) v = v.Substring(0, v.Length - 2);
            bool step = v.StartsWith("+") || v.StartsWith("-");
            if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float n)) return;
            if (mul > 0f) { g.Scale *= n * mul; g.Add *= n * mul; g.Abs *= n * mul; }
            else if (step) { if (g.Abs > 0f) g.Abs += n; else g.Add += n; }
            else g.Abs = n;
        }

        float Advance(Glyph g, float baseSize)
        {
            float size = g.Size(baseSize);
            return (g.C == ' ' || g.C == '\t' ? 0.25f : g.Bold ? 0.55f : 0.5f) * size + m_characterSpacing * 0.01f * size;
        }

        /// <summary>Lines broken at newlines and, when a width is given, between words (a word longer
        /// than the line is broken between characters).</summary>
        Block Measure(List<Glyph> glyphs, float baseSize, float wrapWidth)
        {
            if (!(wrapWidth > 0f)) wrapWidth = float.PositiveInfinity;
            var b = new Block();
            float lineW = 0f, lineMax = 0f, pendingSpace = 0f;
            bool lineHasWord = false;
            float gap = m_lineSpacing * 0.01f * baseSize;
            void EndLine()
            {
                b.Width = Mathf.Max(b.Width, lineW);
                b.Height += 1.2f * (lineMax > 0f ? lineMax : baseSize) + (b.Lines > 0 ? gap : 0f);
                b.Lines++;
                lineW = 0f; lineMax = 0f; pendingSpace = 0f; lineHasWord = false;
            }
            if (glyphs.Count == 0) return b;
            int i = 0;
            while (i < glyphs.Count)
            {
                var g = glyphs[i];
                if (g.C == '\n') { lineMax = Mathf.Max(lineMax, g.Size(baseSize)); EndLine(); i++; continue; }
                if (g.C == ' ' || g.C == '\t')
                {
                    pendingSpace += Advance(g, baseSize);
                    lineMax = Mathf.Max(lineMax, g.Size(baseSize));
                    i++;
                    continue;
                }
                // a word: up to the next space or newline
                int j = i; float wordW = 0f, wordMax = 0f;
                while (j < glyphs.Count && glyphs[j].C != ' ' && glyphs[j].C != '\t' && glyphs[j].C != '\n')
                {
                    wordW += Advance(glyphs[j], baseSize);
                    wordMax = Mathf.Max(wordMax, glyphs[j].Size(baseSize));
                    j++;
                }
                if (lineHasWord && lineW + pendingSpace + wordW > wrapWidth) EndLine();
                if (!lineHasWord && wordW > wrapWidth)
                {
                    // too long for any line: break it between characters
                    for (int k = i; k < j; k++)
                    {
                        float adv = Advance(glyphs[k], baseSize);
                        if (lineW + pendingSpace + adv > wrapWidth && (lineW > 0f)) EndLine();
                        lineW += pendingSpace + adv; pendingSpace = 0f;
                        lineMax = Mathf.Max(lineMax, glyphs[k].Size(baseSize));
                        lineHasWord = true;
                    }
                }
                else
                {
                    lineW += (lineHasWord ? pendingSpace : 0f) + wordW;
                    pendingSpace = 0f;
                    lineMax = Mathf.Max(lineMax, wordMax);
                    lineHasWord = true;
                }
                i = j;
            }
            EndLine();
            return b;
        }
    }

    /// <summary>The UI text.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>The text drawn in the world.</summary>
    public class TextMeshPro : TMP_Text
    {
        [SerializeField] int m_sortingOrder;
        public int sortingOrder { get => m_sortingOrder; set => m_sortingOrder = value; }
    }

    /// <summary>A text field: it keeps the text (cut at the character limit) and shows it in its text
    /// component, with the placeholder up while it is empty. Focused while it is the selected object.</summary>
    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [SerializeField] string m_Text = "";
        [SerializeField] TMP_Text m_TextComponent;
        [SerializeField] RectTransform m_TextViewport;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] int m_CaretWidth = 1;
        [SerializeField] Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        [SerializeField] bool m_RichText = true;
        [SerializeField] float m_GlobalPointSize = 14f;

        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
                m_Text = v;
                UpdateLabel();
            }
        }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public int characterLimit
        {
            get => m_CharacterLimit;
            set { m_CharacterLimit = Math.Max(0, value); text = m_Text; }
        }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public Color caretColor { get => m_CaretColor; set => m_CaretColor = value; }
        public int caretWidth { get => m_CaretWidth; set => m_CaretWidth = value; }
        public Color selectionColor { get => m_SelectionColor; set => m_SelectionColor = value; }
        public bool richText
        {
            get => m_RichText;
            set { m_RichText = value; if (m_TextComponent) m_TextComponent.richText = value; }
        }
        /// <summary>The font size of the text and the placeholder.</summary>
        public float pointSize
        {
            get => m_GlobalPointSize;
            set
            {
                m_GlobalPointSize = Mathf.Max(0f, value);
                if (m_TextComponent) m_TextComponent.fontSize = m_GlobalPointSize;
                if (m_Placeholder is TMP_Text p) p.fontSize = m_GlobalPointSize;
            }
        }
        public bool isFocused => EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject;

        protected override void OnEnable() => UpdateLabel();

        void UpdateLabel()
        {
            if (m_TextComponent) m_TextComponent.text = m_Text;
            if (m_Placeholder) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }
    }
}
