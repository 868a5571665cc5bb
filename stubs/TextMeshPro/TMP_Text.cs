// Stand-in for TextMeshPro's TMP_Text (TMPro): a plain holder of the text and its settings (the text is kept verbatim, tags
// included); sizes are estimated from the text length and font size, and ForceMeshUpdate fills textInfo with one quad per character.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        // Average glyph advance and line height, in units of the point size (a monospaced estimate of a typical font).
        const float GlyphAdvance = 0.5f;
        /// <summary>
        /// TMP takes each glyph's advance and the line spacing from the font asset's metrics. Every
        /// size here is therefore an estimate that only scales with the point size.
        /// </summary>
        const float LineHeight = 1.2f;

        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected Vector4 m_margin;

        [NonSerialized] TMP_TextInfo m_textInfo;
        [NonSerialized] object m_builtState;

        // ═══ Text ═══
        /// <summary>The string as set, rich-text tags included.</summary>
        public virtual string text
        {
            get => m_text;
            // TMP also marks the vertices and layout dirty so that the next canvas update rebuilds
            // the text. This stub only stores the string, and textInfo notices the change when it
            // is read.
            set => m_text = value;
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

        public bool richText { get => m_isRichText; set => m_isRichText = value; }

        // ═══ Colour ═══
        /// <summary>The alpha of the text colour (Graphic.color).</summary>
        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        // ═══ Font ═══
        /// <summary>Setting a font also takes its material as the shared material, as TMP does.</summary>
        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                if (value != null && value.material != null) m_sharedMaterial = value.material;
            }
        }
        public Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }

        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        /// <summary>
        /// Auto-sizing and the style flags are only stored. Layout always uses fontSize and ignores
        /// bold, case and script styles, whereas TMP fits the size between fontSizeMin and
        /// fontSizeMax and applies the styles.
        /// </summary>
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }

        // ═══ Layout settings ═══
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        /// <summary>The older switch for textWrappingMode: true is Normal, false is NoWrap.</summary>
        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin { get => m_margin; set => m_margin = value; }

        // ═══ Estimated sizes ═══
        /// <summary>Width of the text on one line per paragraph, margins included.</summary>
        public float preferredWidth => Measure(m_text, float.PositiveInfinity).x + m_margin.x + m_margin.z;
        /// <summary>Height of the text wrapped at the current width, margins included.</summary>
        public float preferredHeight => Measure(m_text, WrapWidth()).y + m_margin.y + m_margin.w;

        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = enableWordWrapping ? width - m_margin.x - m_margin.z : float.PositiveInfinity;
            var size = Measure(text, w > 0f ? w : float.PositiveInfinity);
            return new Vector2(size.x + m_margin.x + m_margin.z, size.y + m_margin.y + m_margin.w);
        }

        // ═══ Mesh ═══
        /// <summary>The per-character layout; rebuilt when the text or its settings changed since the last build, as the next render would.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null || !Equals(m_builtState, BuildState())) ForceMeshUpdate();
                return m_textInfo;
            }
        }

        /// <summary>Lays the text out now: one TMP_CharacterInfo per character (tags removed when richText is on) and 4 vertices each in meshInfo[0].</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored, and the text is laid out even on an inactive object. TMP
            // skips the update there unless ignoreActiveState is true.
            if (m_textInfo == null) m_textInfo = new TMP_TextInfo(this);
            var info = m_textInfo;
            info.textComponent = this;
            info.Clear();
            m_builtState = BuildState();

            var glyphs = Parse(m_text);
            int n = glyphs.Count;
            float wrap = WrapWidth();
            Layout(glyphs, wrap, out var lineOf, out var xOf, out var lineWidths);
            float fs = Mathf.Max(0f, m_fontSize);
            float advance = Advance(fs);
            float lineH = LineStep(fs);

            if (info.characterInfo == null || info.characterInfo.Length < n) info.characterInfo = new TMP_CharacterInfo[Mathf.Max(n, 8)];
            // Everything goes into one mesh, while TMP keeps one meshInfo entry per material used,
            // such as for sprites or fallback fonts.
            if (info.meshInfo == null || info.meshInfo.Length == 0) info.meshInfo = new TMP_MeshInfo[1];
            ref var mesh = ref info.meshInfo[0];
            if (mesh.vertices == null || mesh.vertices.Length < n * 4) mesh.vertices = new Vector3[Mathf.Max(n * 4, 32)];
            if (mesh.colors32 == null || mesh.colors32.Length < n * 4) mesh.colors32 = new Color32[Mathf.Max(n * 4, 32)];
            mesh.vertexCount = n * 4;

            // Placement inside the rect: TMP's alignment is a horizontal flag (left 0x1, center 0x2, right 0x4...) | a vertical one (top 0x100, middle 0x200, bottom 0x400...).
            var rt = transform as RectTransform;
            var r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
            float left = r.xMin + m_margin.x, top = r.yMax - m_margin.y;
            float innerW = r.width - m_margin.x - m_margin.z, innerH = r.height - m_margin.y - m_margin.w;
            int lines = lineWidths.Count;
            float blockH = lines * lineH;
            int h = (int)m_textAlignment & 0xFF, v = (int)m_textAlignment & 0xFF00;
            float y0 = (v & 0x200) != 0 ? top - (innerH - blockH) * 0.5f : (v & 0x400) != 0 ? top - (innerH - blockH) : top;

            int words = 0; bool inWord = false;
            for (int i = 0; i < n; i++)
            {
                var g = glyphs[i];
                int line = lineOf[i];
                float lw = lineWidths[line];
                // Justified, flush and geometry horizontal flags fall back to left here, and
                // baseline, midline and capline vertical flags fall back to top, where TMP places
                // them differently.
                float x0 = (h & 0x2) != 0 ? left + (innerW - lw) * 0.5f : (h & 0x4) != 0 ? left + innerW - lw : left;
                float x = x0 + xOf[i];
                // Every quad is one advance wide and one point size tall, hanging from the line
                // top. TMP sizes each quad from its glyph's bounds and sets it on the line's
                // baseline.
                float yTop = y0 - line * lineH, yBottom = yTop - fs;
                bool visible = !char.IsWhiteSpace(g.character) && !char.IsControl(g.character);
                if (char.IsWhiteSpace(g.character)) { info.spaceCount++; inWord = false; }
                else if (!inWord) { words++; inWord = true; }

                var ci = new TMP_CharacterInfo
                {
                    character = g.character,
                    index = g.index,
                    isVisible = visible,
                    lineNumber = line,
                    materialReferenceIndex = 0,
                    vertexIndex = i * 4,
                    pointSize = fs,
                    color = g.color,
                    bottomLeft = new Vector3(x, yBottom, 0f),
                    topLeft = new Vector3(x, yTop, 0f),
                    topRight = new Vector3(x + advance, yTop, 0f),
                    bottomRight = new Vector3(x + advance, yBottom, 0f),
                };
                info.characterInfo[i] = ci;
                int vi = i * 4;
                mesh.vertices[vi] = ci.bottomLeft;
                mesh.vertices[vi + 1] = ci.topLeft;
                mesh.vertices[vi + 2] = ci.topRight;
                mesh.vertices[vi + 3] = ci.bottomRight;
                for (int k = 0; k < 4; k++) mesh.colors32[vi + k] = g.color;
            }
            info.characterCount = n;
            info.wordCount = words;
            info.lineCount = lines;
        }

        /// <summary>Plain holder: the edited vertices stay in textInfo; nothing is drawn.</summary>
        public virtual void UpdateVertexData() { }
        public virtual void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

        // ═══ Estimate ═══
        struct Glyph { public char character; public int index; public Color32 color; }

        object BuildState()
        {
            var rt = transform as RectTransform;
            var size = rt != null ? rt.rect.size : Vector2.zero;
            return (m_text, m_fontSize, m_isRichText, m_TextWrappingMode, m_textAlignment, m_margin, color, size);
        }

        float Advance(float fs) => fs * GlyphAdvance;
        float LineStep(float fs) => fs * LineHeight;

        float WrapWidth()
        {
            if (!enableWordWrapping) return float.PositiveInfinity;
            var rt = transform as RectTransform;
            if (rt == null) return float.PositiveInfinity;
            float w = rt.rect.width - m_margin.x - m_margin.z;
            return w > 0f ? w : float.PositiveInfinity;
        }

        /// <summary>Size of the laid-out text without margins: widest line, and lines times line height.</summary>
        Vector2 Measure(string s, float wrapWidth)
        {
            var glyphs = Parse(s);
            Layout(glyphs, wrapWidth, out _, out _, out var widths);
            float w = 0f;
            foreach (var x in widths) w = Mathf.Max(w, x);
            return new Vector2(w, widths.Count * LineStep(Mathf.Max(0f, m_fontSize)));
        }

        /// <summary>Greedy word wrap of equal-width glyphs: the line and x of each glyph, and each line's width (trailing spaces left out).</summary>
        void Layout(List<Glyph> glyphs, float wrapWidth, out int[] lineOf, out float[] xOf, out List<float> lineWidths)
        {
            int n = glyphs.Count;
            float adv = Advance(Mathf.Max(0f, m_fontSize));
            lineOf = new int[n]; xOf = new float[n];
            lineWidths = new List<float>();
            if (n == 0) return;
            int line = 0, lastSpace = -1;
            float x = 0f;
            for (int i = 0; i < n; i++)
            {
                char c = glyphs[i].character;
                if (c == '\n') { lineOf[i] = line; xOf[i] = x; line++; x = 0f; lastSpace = -1; continue; }
                bool space = char.IsWhiteSpace(c);
                if (!space && x > 0f && x + adv > wrapWidth + 0.001f)
                {
                    line++; x = 0f;
                    if (lastSpace >= 0)
                        for (int m = lastSpace + 1; m < i; m++) { lineOf[m] = line; xOf[m] = x; x += adv; }
                    lastSpace = -1;
                }
                lineOf[i] = line; xOf[i] = x; x += adv;
                if (space) lastSpace = i;
            }
            for (int l = 0; l <= line; l++) lineWidths.Add(0f);
            for (int i = 0; i < n; i++)
            {
                char c = glyphs[i].character;
                if (!char.IsWhiteSpace(c)) lineWidths[lineOf[i]] = Mathf.Max(lineWidths[lineOf[i]], xOf[i] + adv);
            }
        }

        static readonly HashSet<string> Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "b", "i", "u", "s", "color", "alpha", "size", "sprite", "material", "font", "font-weight", "mark", "sup", "sub", "line-height",
            "line-indent", "cspace", "mspace", "voffset", "align", "nobr", "noparse", "br", "uppercase", "lowercase", "smallcaps", "allcaps",
            "indent", "margin", "margin-left", "margin-right", "pos", "space", "width", "style", "link", "gradient", "rotate", "page",
            "strikethrough", "underline", "zwsp", "zwj",
        };

        /// <summary>The characters TMP would lay out: rich-text tags removed (a sprite counts as one character, br as a line break), colours from color and alpha tags.</summary>
        List<Glyph> Parse(string s)
        {
            var list = new List<Glyph>();
            if (string.IsNullOrEmpty(s)) return list;
            Color32 baseColor = color;
            var colors = new Stack<Color32>();
            Color32 current = baseColor;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (m_isRichText && c == '<')
                {
                    int end = s.IndexOf('>', i + 1);
                    if (end > i + 1 && end - i <= 128)
                    {
                        string body = s.Substring(i + 1, end - i - 1);
                        bool closing = body.StartsWith("/");
                        string tag = closing ? body.Substring(1) : body;
                        string val = null;
                        int cut = tag.IndexOfAny(new[] { '=', ' ' });
                        if (cut >= 0) { val = tag[cut] == '=' ? tag.Substring(cut + 1).Trim('"', '\'', ' ') : null; tag = tag.Substring(0, cut); }
                        bool hexColor = !closing && tag.StartsWith("#") && ColorUtility.TryParseHtmlString(tag, out _);
                        // Tags other than color, alpha, br and sprite are only removed, so their
                        // effects (size, style, case, spacing, indent) are not applied. A noparse
                        // tag also does not make the tags after it literal, as it does in TMP.
                        if (hexColor || Tags.Contains(tag))
                        {
                            if (hexColor || string.Equals(tag, "color", StringComparison.OrdinalIgnoreCase))
                            {
                                if (closing) current = colors.Count > 0 ? colors.Pop() : baseColor;
                                else if (ColorUtility.TryParseHtmlString(hexColor ? tag : val ?? "", out var parsed))
                                {
                                    colors.Push(current);
                                    var c32 = (Color32)parsed;
                                    if (!HasAlpha(hexColor ? tag : val)) c32.a = current.a;
                                    current = c32;
                                }
                            }
                            else if (string.Equals(tag, "alpha", StringComparison.OrdinalIgnoreCase) && val != null && val.StartsWith("#") && val.Length == 3)
                                current.a = Convert.ToByte(val.Substring(1), 16);
                            else if (string.Equals(tag, "br", StringComparison.OrdinalIgnoreCase))
                                list.Add(new Glyph { character = '\n', index = i, color = current });
                            else if (string.Equals(tag, "sprite", StringComparison.OrdinalIgnoreCase) && !closing)
                                list.Add(new Glyph { character = '\uE000', index = i, color = current });
                            i = end;
                            continue;
                        }
                    }
                }
                if (c == '\r') continue;
                list.Add(new Glyph { character = c, index = i, color = current });
            }
            return list;
        }

        static bool HasAlpha(string html) => html != null && html.StartsWith("#") && (html.Length == 5 || html.Length == 9);
    }
}
