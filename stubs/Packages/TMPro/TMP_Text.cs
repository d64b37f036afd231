// Stand-in for TextMeshPro's TMPro.TMP_Text: the base of TextMeshPro texts. It keeps its text and settings and
// lays the text out plainly (each character half an em wide, lines 1.2 em apart) for sizes, bounds and links.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Unlike TextMeshPro, which shapes glyphs from its font and builds a mesh, this stub builds no
    /// mesh. It lays each changed text out once, after late update.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        const float Advance = 0.5f, LineHeight = 1.2f;

        // Texts whose text changed this frame; they are laid out again at the end of the frame, as
        // the engine would when it draws them.
        static readonly HashSet<TMP_Text> s_Changed = new HashSet<TMP_Text>();

        static TMP_Text()
        {
            StandIn.Loop.PostLateUpdate += () =>
            {
                var changed = new List<TMP_Text>(s_Changed);
                s_Changed.Clear();
                foreach (TMP_Text t in changed)
                    if (t != null && t.isActiveAndEnabled) t.Generate();
            };
        }

        string m_Text = string.Empty;
        TMP_TextInfo m_TextInfo = new TMP_TextInfo();
        Bounds m_TextBounds;

        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                s_Changed.Add(this);
            }
        }

        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        /// <summary>
        /// The font, material, sprite asset, style sheet, style, font features, font style and
        /// weight are only stored here. They never change this stub's layout, which gives every
        /// character the same width.
        /// </summary>
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public TMP_StyleSheet styleSheet { get; set; }
        public TMP_Style textStyle { get; set; }
        public List<OTL_FeatureTag> fontFeatures { get; set; } = new List<OTL_FeatureTag>();
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        /// <summary>
        /// Stored only: text beyond the box is never cut or ended with an ellipsis here, as
        /// TextMeshPro's Ellipsis mode does.
        /// </summary>
        public TextOverflowModes overflowMode { get; set; }
        // Left, top, right and bottom insets of the text box.
        public Vector4 margin { get; set; }
        // Spacings are in hundredths of an em, added to each character and each line.
        public float characterSpacing { get; set; }
        /// <summary>
        /// wordSpacing and paragraphSpacing are only stored and do not change this layout, unlike
        /// in TextMeshPro.
        /// </summary>
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public float characterWidthAdjustment { get; set; }
        public float characterHorizontalScale { get; set; } = 1f;
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool isOrthographic { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        // The layout of the last regeneration.
        public TMP_TextInfo textInfo => m_TextInfo;
        public Bounds textBounds => m_TextBounds;
        public float renderedWidth => m_TextBounds.size.x;

        // One em in the text's local units: the font size on a canvas.
        protected virtual float unitsPerPoint => 1f;

        /// <summary>
        /// forceTextReparsing is ignored, since Generate here always lays the text out again from
        /// its source.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !isActiveAndEnabled) return;
            s_Changed.Remove(this);
            Generate();
        }

        // The size the text needs: its widest line unwrapped, and its height wrapped to the box.
        public Vector2 GetPreferredValues(string source)
        {
            float left = margin.x + margin.z, vertical = margin.y + margin.w;
            Layout(source, fontSize, 0f, out Bounds wide);
            TMP_TextInfo wrapped = Layout(source, fontSize, WrapWidth(), out _);
            return new Vector2(wide.size.x + left, wrapped.lineCount * LineUnits(fontSize) + vertical);
        }

        void Generate()
        {
            float size = fontSize;
            if (enableAutoSizing)
            {
                // The largest size from fontSizeMax down, in whole points, whose layout fits the box.
                Rect box = Box();
                for (size = fontSizeMax; size > fontSizeMin; size -= 1f)
                {
                    TMP_TextInfo trial = Layout(m_Text, size, WrapWidth(), out Bounds used);
                    bool fitsWidth = box.width <= 0f || used.size.x <= box.width + 0.001f;
                    bool fitsHeight = box.height <= 0f || trial.lineCount * LineUnits(size) <= box.height + 0.001f;
                    if (fitsWidth && fitsHeight) break;
                }
                size = Mathf.Max(size, fontSizeMin);
                fontSize = size;
            }
            m_TextInfo = Layout(m_Text, size, WrapWidth(), out m_TextBounds);
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        Rect Box()
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect();
            return new Rect(r.x + margin.x, r.y + margin.w, r.width - margin.x - margin.z, r.height - margin.y - margin.w);
        }

        float WrapWidth() => textWrappingMode == TextWrappingModes.Normal ? Mathf.Max(0f, Box().width) : 0f;

        float AdvanceUnits(float size) => size * unitsPerPoint * (Advance + characterSpacing / 100f);

        float LineUnits(float size) => size * unitsPerPoint * (LineHeight + lineSpacing / 100f);

        // Lays the text out in the box: rich-text tags are dropped (a <sprite> is one character), <link> spans
        // are recorded, and lines break at spaces when a wrap width is given.
        TMP_TextInfo Layout(string source, float size, float wrapWidth, out Bounds bounds)
        {
            var chars = new StringBuilder();
            var links = new List<TMP_LinkInfo>();
            int linkStart = -1;
            string linkId = null;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // Any text from a < to a later > is dropped as a tag, even one TextMeshPro does
                // not recognise and would show as written. Only link, sprite and br have an
                // effect.
                int close = c == '<' && richText ? source.IndexOf('>', i) : -1;
                if (close > i)
                {
                    string tag = source.Substring(i + 1, close - i - 1);
                    if (tag.StartsWith("link=")) { linkId = tag.Substring(5).Trim('"', '\''); linkStart = chars.Length; }
                    else if (tag == "/link" && linkStart >= 0)
                    {
                        links.Add(new TMP_LinkInfo { linkId = linkId, linkTextfirstCharacterIndex = linkStart, linkTextLength = chars.Length - linkStart });
                        linkStart = -1;
                    }
                    else if (tag.StartsWith("sprite")) chars.Append('\uFFFC');
                    else if (tag == "br") chars.Append('\n');
                    i = close;
                }
                else if (parseCtrlCharacters && c == '\\' && i + 1 < source.Length && source[i + 1] == 'n') { chars.Append('\n'); i++; }
                else if (c != '\r') chars.Append(c);
            }

            float advance = AdvanceUnits(size);
            var lines = new List<List<int>>();
            var line = new List<int>();
            int lastSpace = -1;
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (c == '\n')
                {
                    lines.Add(line);
                    line = new List<int>();
                    lastSpace = -1;
                    continue;
                }
                if (wrapWidth > 0f && c != ' ' && line.Count > 0 && (line.Count + 1) * advance > wrapWidth + 0.001f)
                {
                    var rest = new List<int>();
                    if (lastSpace >= 0)
                    {
                        rest.AddRange(line.GetRange(lastSpace + 1, line.Count - lastSpace - 1));
                        line.RemoveRange(lastSpace, line.Count - lastSpace);
                    }
                    lines.Add(line);
                    line = rest;
                    lastSpace = -1;
                }
                if (c == ' ') lastSpace = line.Count;
                line.Add(i);
            }
            lines.Add(line);

            Rect box = Box();
            float lineUnits = LineUnits(size);
            // Only Top, TopLeft and Center are told apart. BaselineLeft is laid out just like
            // Left, centred vertically at the left edge, whereas TextMeshPro places it by its
            // baseline.
            bool centreX = alignment == TextAlignmentOptions.Center || alignment == TextAlignmentOptions.Top;
            bool top = alignment == TextAlignmentOptions.Top || alignment == TextAlignmentOptions.TopLeft;
            float y = top ? box.yMax : box.center.y + lines.Count * lineUnits / 2f;
            var info = new TMP_TextInfo { characterInfo = new TMP_CharacterInfo[chars.Length], characterCount = chars.Length };
            Vector3 min = Vector3.zero, max = Vector3.zero;
            bool any = false;
            for (int l = 0; l < lines.Count; l++, y -= lineUnits)
            {
                int shown = lines[l].Count;
                while (shown > 0 && chars[lines[l][shown - 1]] == ' ') shown--;
                float x = centreX ? box.center.x - shown * advance / 2f : box.xMin;
                foreach (int i in lines[l])
                {
                    var ci = new TMP_CharacterInfo
                    {
                        character = chars[i],
                        lineNumber = l,
                        bottomLeft = new Vector3(x, y - lineUnits, 0f),
                        topRight = new Vector3(x + advance, y, 0f),
                    };
                    info.characterInfo[i] = ci;
                    x += advance;
                    if (ci.character == ' ') continue;
                    min = any ? Vector3.Min(min, ci.bottomLeft) : ci.bottomLeft;
                    max = any ? Vector3.Max(max, ci.topRight) : ci.topRight;
                    any = true;
                }
            }
            // Newlines take no place; they sit at the start of the next line.
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] == '\n') info.characterInfo[i] = new TMP_CharacterInfo { character = '\n' };
            info.lineCount = chars.Length == 0 ? 0 : lines.Count;
            info.linkInfo = links.ToArray();
            info.linkCount = links.Count;
            bounds = new Bounds((min + max) / 2f, max - min);
            return info;
        }
    }
}
