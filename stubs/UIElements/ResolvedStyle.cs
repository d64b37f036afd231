// Part of the UI Toolkit stand-in (UnityEngine.UIElements): computes an element's resolved style from its
// inline style, its style sheets' rules, the inherited values of its parent and the defaults.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement e;

        public ResolvedStyle(VisualElement element) { e = element; }

        IStyle s => e.computedStyle;
        IResolvedStyle P => e.hierarchy.parent?.resolvedStyle;

        static T E<T>(StyleEnum<T> v, T fallback) where T : struct, System.IConvertible =>
            v.keyword == StyleKeyword.Undefined ? v.value : fallback;
        static Color Col(StyleColor v, Color fallback) => v.keyword == StyleKeyword.Undefined ? v.value : fallback;
        static float Fl(StyleFloat v, float fallback) => v.keyword == StyleKeyword.Undefined ? v.value : fallback;
        float Px(StyleLength v, float fallback) => v.keyword == StyleKeyword.Undefined ? Px(v.value, fallback) : fallback;
        /// <summary>
        /// Percentages resolve against the parent's layout width for every property, or give the
        /// fallback when there is no parent or its width is NaN. Unity instead reads resolved
        /// margins, paddings, borders and the left and top offsets from its computed layout, so an
        /// unset left or top gives NaN only here.
        /// </summary>
        float Px(Length v, float fallback)
        {
            if (v.unit != LengthUnit.Percent) return v.value;
            var parent = e.hierarchy.parent;
            return parent == null || float.IsNaN(parent.layout.width) ? fallback : parent.layout.width * v.value / 100f;
        }
        StyleFloat Opt(StyleLength v) => v.keyword == StyleKeyword.Undefined ? new StyleFloat(Px(v.value, 0f)) : new StyleFloat(v.keyword);

        public Align alignContent => E(s.alignContent, Align.FlexStart);
        public Align alignItems => E(s.alignItems, Align.Stretch);
        public Align alignSelf => E(s.alignSelf, Align.Auto);
        public Color backgroundColor => Col(s.backgroundColor, Color.clear);
        public Background backgroundImage => s.backgroundImage.keyword == StyleKeyword.Undefined ? s.backgroundImage.value : default;
        public BackgroundPosition backgroundPositionX => s.backgroundPositionX.value;
        public BackgroundPosition backgroundPositionY => s.backgroundPositionY.value;
        public BackgroundRepeat backgroundRepeat => s.backgroundRepeat.value;
        public BackgroundSize backgroundSize => s.backgroundSize.value;
        public Color borderBottomColor => Col(s.borderBottomColor, Color.clear);
        public float borderBottomLeftRadius => Px(s.borderBottomLeftRadius, 0f);
        public float borderBottomRightRadius => Px(s.borderBottomRightRadius, 0f);
        public float borderBottomWidth => Fl(s.borderBottomWidth, 0f);
        public Color borderLeftColor => Col(s.borderLeftColor, Color.clear);
        public float borderLeftWidth => Fl(s.borderLeftWidth, 0f);
        public Color borderRightColor => Col(s.borderRightColor, Color.clear);
        public float borderRightWidth => Fl(s.borderRightWidth, 0f);
        public Color borderTopColor => Col(s.borderTopColor, Color.clear);
        public float borderTopLeftRadius => Px(s.borderTopLeftRadius, 0f);
        public float borderTopRightRadius => Px(s.borderTopRightRadius, 0f);
        public float borderTopWidth => Fl(s.borderTopWidth, 0f);
        public float bottom => Px(s.bottom, float.NaN);
        public Color color => s.color.keyword == StyleKeyword.Undefined ? s.color.value : P != null ? P.color : Color.black;
        public DisplayStyle display => E(s.display, DisplayStyle.Flex);
        public StyleFloat flexBasis => Opt(s.flexBasis);
        public FlexDirection flexDirection => E(s.flexDirection, FlexDirection.Column);
        public float flexGrow => Fl(s.flexGrow, 0f);
        public float flexShrink => Fl(s.flexShrink, 1f);
        public Wrap flexWrap => E(s.flexWrap, Wrap.NoWrap);
        public float fontSize => s.fontSize.keyword == StyleKeyword.Undefined ? s.fontSize.value.value : P != null ? P.fontSize : 12f;
        public float height => e.layout.height;
        public Justify justifyContent => E(s.justifyContent, Justify.FlexStart);
        public float left => Px(s.left, float.NaN);
        public float letterSpacing => s.letterSpacing.keyword == StyleKeyword.Undefined ? s.letterSpacing.value.value : P != null ? P.letterSpacing : 0f;
        public float marginBottom => Px(s.marginBottom, 0f);
        public float marginLeft => Px(s.marginLeft, 0f);
        public float marginRight => Px(s.marginRight, 0f);
        public float marginTop => Px(s.marginTop, 0f);
        public StyleFloat maxHeight => Opt(s.maxHeight);
        public StyleFloat maxWidth => Opt(s.maxWidth);
        public StyleFloat minHeight => Opt(s.minHeight);
        public StyleFloat minWidth => Opt(s.minWidth);
        public float opacity => Fl(s.opacity, 1f);
        public Overflow overflow => E(s.overflow, Overflow.Visible);
        public float paddingBottom => Px(s.paddingBottom, 0f);
        public float paddingLeft => Px(s.paddingLeft, 0f);
        public float paddingRight => Px(s.paddingRight, 0f);
        public float paddingTop => Px(s.paddingTop, 0f);
        public Position position => E(s.position, Position.Relative);
        public float right => Px(s.right, float.NaN);
        public Rotate rotate => s.rotate.keyword == StyleKeyword.Undefined ? s.rotate.value : Rotate.None();
        public Scale scale => s.scale.keyword == StyleKeyword.Undefined ? s.scale.value : Scale.None();
        public TextOverflow textOverflow => E(s.textOverflow, TextOverflow.Clip);
        public float top => Px(s.top, float.NaN);
        /// <summary>
        /// A percentage origin is taken of the parent's width on both axes, and translate below
        /// does the same, whereas Unity takes transform-origin and translate percentages of the
        /// element's own width and height.
        /// </summary>
        public Vector3 transformOrigin => s.transformOrigin.keyword == StyleKeyword.Undefined ? new Vector3(Px(s.transformOrigin.value.x, e.layout.width), Px(s.transformOrigin.value.y, e.layout.height), s.transformOrigin.value.z) : new Vector3(e.layout.width / 2, e.layout.height / 2, 0);
        /// <summary>
        /// Unset transitions give empty lists here, whereas Unity's initial values are a single 0s
        /// duration and a single all property.
        /// </summary>
        public IEnumerable<TimeValue> transitionDuration => s.transitionDuration.value ?? new List<TimeValue>();
        public IEnumerable<StylePropertyName> transitionProperty => s.transitionProperty.value ?? new List<StylePropertyName>();
        public Vector3 translate => s.translate.keyword == StyleKeyword.Undefined ? new Vector3(Px(s.translate.value.x, 0f), Px(s.translate.value.y, 0f), s.translate.value.z) : new Vector3(0, 0, 0);
        public Color unityBackgroundImageTintColor => Col(s.unityBackgroundImageTintColor, Color.white);
        public ScaleMode unityBackgroundScaleMode => E(s.unityBackgroundScaleMode, ScaleMode.StretchToFill);
        public Font unityFont => s.unityFont.keyword == StyleKeyword.Undefined ? s.unityFont.value : P?.unityFont;
        public FontDefinition unityFontDefinition => s.unityFontDefinition.keyword == StyleKeyword.Undefined ? s.unityFontDefinition.value : P != null ? P.unityFontDefinition : default;
        public FontStyle unityFontStyleAndWeight => s.unityFontStyleAndWeight.keyword == StyleKeyword.Undefined ? s.unityFontStyleAndWeight.value : P != null ? P.unityFontStyleAndWeight : FontStyle.Normal;
        public float unityParagraphSpacing => s.unityParagraphSpacing.keyword == StyleKeyword.Undefined ? s.unityParagraphSpacing.value.value : P != null ? P.unityParagraphSpacing : 0f;
        public int unitySliceBottom => s.unitySliceBottom.value;
        public int unitySliceLeft => s.unitySliceLeft.value;
        public int unitySliceRight => s.unitySliceRight.value;
        public float unitySliceScale => Fl(s.unitySliceScale, 1f);
        public int unitySliceTop => s.unitySliceTop.value;
        public TextAnchor unityTextAlign => s.unityTextAlign.keyword == StyleKeyword.Undefined ? s.unityTextAlign.value : P != null ? P.unityTextAlign : TextAnchor.UpperLeft;
        public Color unityTextOutlineColor => s.unityTextOutlineColor.keyword == StyleKeyword.Undefined ? s.unityTextOutlineColor.value : P != null ? P.unityTextOutlineColor : Color.clear;
        public float unityTextOutlineWidth => s.unityTextOutlineWidth.keyword == StyleKeyword.Undefined ? s.unityTextOutlineWidth.value : P != null ? P.unityTextOutlineWidth : 0f;
        public Visibility visibility => s.visibility.keyword == StyleKeyword.Undefined ? s.visibility.value : P != null ? P.visibility : Visibility.Visible;
        public WhiteSpace whiteSpace => s.whiteSpace.keyword == StyleKeyword.Undefined ? s.whiteSpace.value : P != null ? P.whiteSpace : WhiteSpace.Normal;
        public float width => e.layout.width;
        public float wordSpacing => s.wordSpacing.keyword == StyleKeyword.Undefined ? s.wordSpacing.value.value : P != null ? P.wordSpacing : 0f;
    }
}
