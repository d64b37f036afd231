// Part of the UI Toolkit stand-in (UnityEngine.UIElements): a store of style values, used for
// VisualElement.style (unset values read as StyleKeyword.Null) and for computed style sheet values.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Keeps every inline style property in its own field and signals a change by raising the one
    /// static StyleSheetRules.version that all stores share. Unity instead keeps inline values per
    /// element and marks only the element whose style was set as needing a style update. So here,
    /// unless quiet is set, a write to any element's style looks like a change for all of them.
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        // A computed store: setting its values does not count as a style change.
        internal bool quiet;

        /// <summary>
        /// Counts a write even when the value equals what the field already holds, whereas Unity's
        /// inline style setter returns without marking anything when the new value and keyword
        /// match the current ones.
        /// </summary>
        void Set<T>(ref T field, T value)
        {
            field = value;
            if (!quiet) StyleSheetRules.version++;
        }

        StyleEnum<Align> _alignContent = StyleKeyword.Null;
        public StyleEnum<Align> alignContent { get => _alignContent; set => Set(ref _alignContent, value); }
        StyleEnum<Align> _alignItems = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get => _alignItems; set => Set(ref _alignItems, value); }
        StyleEnum<Align> _alignSelf = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get => _alignSelf; set => Set(ref _alignSelf, value); }
        StyleColor _backgroundColor = StyleKeyword.Null;
        public StyleColor backgroundColor { get => _backgroundColor; set => Set(ref _backgroundColor, value); }
        StyleBackground _backgroundImage = StyleKeyword.Null;
        public StyleBackground backgroundImage { get => _backgroundImage; set => Set(ref _backgroundImage, value); }
        StyleBackgroundPosition _backgroundPositionX = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionX { get => _backgroundPositionX; set => Set(ref _backgroundPositionX, value); }
        StyleBackgroundPosition _backgroundPositionY = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionY { get => _backgroundPositionY; set => Set(ref _backgroundPositionY, value); }
        StyleBackgroundRepeat _backgroundRepeat = StyleKeyword.Null;
        public StyleBackgroundRepeat backgroundRepeat { get => _backgroundRepeat; set => Set(ref _backgroundRepeat, value); }
        StyleBackgroundSize _backgroundSize = StyleKeyword.Null;
        public StyleBackgroundSize backgroundSize { get => _backgroundSize; set => Set(ref _backgroundSize, value); }
        StyleColor _borderBottomColor = StyleKeyword.Null;
        public StyleColor borderBottomColor { get => _borderBottomColor; set => Set(ref _borderBottomColor, value); }
        StyleLength _borderBottomLeftRadius = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get => _borderBottomLeftRadius; set => Set(ref _borderBottomLeftRadius, value); }
        StyleLength _borderBottomRightRadius = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get => _borderBottomRightRadius; set => Set(ref _borderBottomRightRadius, value); }
        StyleFloat _borderBottomWidth = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get => _borderBottomWidth; set => Set(ref _borderBottomWidth, value); }
        StyleColor _borderLeftColor = StyleKeyword.Null;
        public StyleColor borderLeftColor { get => _borderLeftColor; set => Set(ref _borderLeftColor, value); }
        StyleFloat _borderLeftWidth = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get => _borderLeftWidth; set => Set(ref _borderLeftWidth, value); }
        StyleColor _borderRightColor = StyleKeyword.Null;
        public StyleColor borderRightColor { get => _borderRightColor; set => Set(ref _borderRightColor, value); }
        StyleFloat _borderRightWidth = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get => _borderRightWidth; set => Set(ref _borderRightWidth, value); }
        StyleColor _borderTopColor = StyleKeyword.Null;
        public StyleColor borderTopColor { get => _borderTopColor; set => Set(ref _borderTopColor, value); }
        StyleLength _borderTopLeftRadius = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get => _borderTopLeftRadius; set => Set(ref _borderTopLeftRadius, value); }
        StyleLength _borderTopRightRadius = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get => _borderTopRightRadius; set => Set(ref _borderTopRightRadius, value); }
        StyleFloat _borderTopWidth = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get => _borderTopWidth; set => Set(ref _borderTopWidth, value); }
        StyleLength _bottom = StyleKeyword.Null;
        public StyleLength bottom { get => _bottom; set => Set(ref _bottom, value); }
        StyleColor _color = StyleKeyword.Null;
        public StyleColor color { get => _color; set => Set(ref _color, value); }
        StyleEnum<DisplayStyle> _display = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get => _display; set => Set(ref _display, value); }
        StyleLength _flexBasis = StyleKeyword.Null;
        public StyleLength flexBasis { get => _flexBasis; set => Set(ref _flexBasis, value); }
        StyleEnum<FlexDirection> _flexDirection = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get => _flexDirection; set => Set(ref _flexDirection, value); }
        StyleFloat _flexGrow = StyleKeyword.Null;
        public StyleFloat flexGrow { get => _flexGrow; set => Set(ref _flexGrow, value); }
        StyleFloat _flexShrink = StyleKeyword.Null;
        public StyleFloat flexShrink { get => _flexShrink; set => Set(ref _flexShrink, value); }
        StyleEnum<Wrap> _flexWrap = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get => _flexWrap; set => Set(ref _flexWrap, value); }
        StyleLength _fontSize = StyleKeyword.Null;
        public StyleLength fontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        StyleLength _height = StyleKeyword.Null;
        public StyleLength height { get => _height; set => Set(ref _height, value); }
        StyleEnum<Justify> _justifyContent = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get => _justifyContent; set => Set(ref _justifyContent, value); }
        StyleLength _left = StyleKeyword.Null;
        public StyleLength left { get => _left; set => Set(ref _left, value); }
        StyleLength _letterSpacing = StyleKeyword.Null;
        public StyleLength letterSpacing { get => _letterSpacing; set => Set(ref _letterSpacing, value); }
        StyleLength _marginBottom = StyleKeyword.Null;
        public StyleLength marginBottom { get => _marginBottom; set => Set(ref _marginBottom, value); }
        StyleLength _marginLeft = StyleKeyword.Null;
        public StyleLength marginLeft { get => _marginLeft; set => Set(ref _marginLeft, value); }
        StyleLength _marginRight = StyleKeyword.Null;
        public StyleLength marginRight { get => _marginRight; set => Set(ref _marginRight, value); }
        StyleLength _marginTop = StyleKeyword.Null;
        public StyleLength marginTop { get => _marginTop; set => Set(ref _marginTop, value); }
        StyleLength _maxHeight = StyleKeyword.Null;
        public StyleLength maxHeight { get => _maxHeight; set => Set(ref _maxHeight, value); }
        StyleLength _maxWidth = StyleKeyword.Null;
        public StyleLength maxWidth { get => _maxWidth; set => Set(ref _maxWidth, value); }
        StyleLength _minHeight = StyleKeyword.Null;
        public StyleLength minHeight { get => _minHeight; set => Set(ref _minHeight, value); }
        StyleLength _minWidth = StyleKeyword.Null;
        public StyleLength minWidth { get => _minWidth; set => Set(ref _minWidth, value); }
        StyleFloat _opacity = StyleKeyword.Null;
        public StyleFloat opacity { get => _opacity; set => Set(ref _opacity, value); }
        StyleEnum<Overflow> _overflow = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get => _overflow; set => Set(ref _overflow, value); }
        StyleLength _paddingBottom = StyleKeyword.Null;
        public StyleLength paddingBottom { get => _paddingBottom; set => Set(ref _paddingBottom, value); }
        StyleLength _paddingLeft = StyleKeyword.Null;
        public StyleLength paddingLeft { get => _paddingLeft; set => Set(ref _paddingLeft, value); }
        StyleLength _paddingRight = StyleKeyword.Null;
        public StyleLength paddingRight { get => _paddingRight; set => Set(ref _paddingRight, value); }
        StyleLength _paddingTop = StyleKeyword.Null;
        public StyleLength paddingTop { get => _paddingTop; set => Set(ref _paddingTop, value); }
        StyleEnum<Position> _position = StyleKeyword.Null;
        public StyleEnum<Position> position { get => _position; set => Set(ref _position, value); }
        StyleLength _right = StyleKeyword.Null;
        public StyleLength right { get => _right; set => Set(ref _right, value); }
        StyleRotate _rotate = StyleKeyword.Null;
        public StyleRotate rotate { get => _rotate; set => Set(ref _rotate, value); }
        StyleScale _scale = StyleKeyword.Null;
        public StyleScale scale { get => _scale; set => Set(ref _scale, value); }
        StyleEnum<TextOverflow> _textOverflow = StyleKeyword.Null;
        public StyleEnum<TextOverflow> textOverflow { get => _textOverflow; set => Set(ref _textOverflow, value); }
        StyleLength _top = StyleKeyword.Null;
        public StyleLength top { get => _top; set => Set(ref _top, value); }
        StyleTransformOrigin _transformOrigin = StyleKeyword.Null;
        public StyleTransformOrigin transformOrigin { get => _transformOrigin; set => Set(ref _transformOrigin, value); }
        StyleList<TimeValue> _transitionDuration = StyleKeyword.Null;
        public StyleList<TimeValue> transitionDuration { get => _transitionDuration; set => Set(ref _transitionDuration, value); }
        StyleList<StylePropertyName> _transitionProperty = StyleKeyword.Null;
        public StyleList<StylePropertyName> transitionProperty { get => _transitionProperty; set => Set(ref _transitionProperty, value); }
        StyleTranslate _translate = StyleKeyword.Null;
        public StyleTranslate translate { get => _translate; set => Set(ref _translate, value); }
        StyleColor _unityBackgroundImageTintColor = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get => _unityBackgroundImageTintColor; set => Set(ref _unityBackgroundImageTintColor, value); }
        StyleEnum<ScaleMode> _unityBackgroundScaleMode = StyleKeyword.Null;
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => _unityBackgroundScaleMode; set => Set(ref _unityBackgroundScaleMode, value); }
        StyleFont _unityFont = StyleKeyword.Null;
        public StyleFont unityFont { get => _unityFont; set => Set(ref _unityFont, value); }
        StyleFontDefinition _unityFontDefinition = StyleKeyword.Null;
        public StyleFontDefinition unityFontDefinition { get => _unityFontDefinition; set => Set(ref _unityFontDefinition, value); }
        StyleEnum<FontStyle> _unityFontStyleAndWeight = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => _unityFontStyleAndWeight; set => Set(ref _unityFontStyleAndWeight, value); }
        StyleLength _unityParagraphSpacing = StyleKeyword.Null;
        public StyleLength unityParagraphSpacing { get => _unityParagraphSpacing; set => Set(ref _unityParagraphSpacing, value); }
        StyleInt _unitySliceBottom = StyleKeyword.Null;
        public StyleInt unitySliceBottom { get => _unitySliceBottom; set => Set(ref _unitySliceBottom, value); }
        StyleInt _unitySliceLeft = StyleKeyword.Null;
        public StyleInt unitySliceLeft { get => _unitySliceLeft; set => Set(ref _unitySliceLeft, value); }
        StyleInt _unitySliceRight = StyleKeyword.Null;
        public StyleInt unitySliceRight { get => _unitySliceRight; set => Set(ref _unitySliceRight, value); }
        StyleFloat _unitySliceScale = StyleKeyword.Null;
        public StyleFloat unitySliceScale { get => _unitySliceScale; set => Set(ref _unitySliceScale, value); }
        StyleInt _unitySliceTop = StyleKeyword.Null;
        public StyleInt unitySliceTop { get => _unitySliceTop; set => Set(ref _unitySliceTop, value); }
        StyleEnum<TextAnchor> _unityTextAlign = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get => _unityTextAlign; set => Set(ref _unityTextAlign, value); }
        StyleColor _unityTextOutlineColor = StyleKeyword.Null;
        public StyleColor unityTextOutlineColor { get => _unityTextOutlineColor; set => Set(ref _unityTextOutlineColor, value); }
        StyleFloat _unityTextOutlineWidth = StyleKeyword.Null;
        public StyleFloat unityTextOutlineWidth { get => _unityTextOutlineWidth; set => Set(ref _unityTextOutlineWidth, value); }
        StyleEnum<Visibility> _visibility = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get => _visibility; set => Set(ref _visibility, value); }
        StyleEnum<WhiteSpace> _whiteSpace = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get => _whiteSpace; set => Set(ref _whiteSpace, value); }
        StyleLength _width = StyleKeyword.Null;
        public StyleLength width { get => _width; set => Set(ref _width, value); }
        StyleLength _wordSpacing = StyleKeyword.Null;
        public StyleLength wordSpacing { get => _wordSpacing; set => Set(ref _wordSpacing, value); }
    }
}
