// Part of the UI Toolkit stand-in (UnityEngine.UIElements): a store of style values, used for
// VisualElement.style (unset values read as StyleKeyword.Null) and for computed style sheet values.
namespace UnityEngine.UIElements
{
    internal sealed class InlineStyle : IStyle
    {
        // A computed store: setting its values does not count as a style change.
        internal bool quiet;

        StyleEnum<Align> _alignContent = StyleKeyword.Null;
        public StyleEnum<Align> alignContent { get => _alignContent; set { _alignContent = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<Align> _alignItems = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get => _alignItems; set { _alignItems = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<Align> _alignSelf = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get => _alignSelf; set { _alignSelf = value; if (!quiet) StyleSheetRules.version++; } }
        StyleColor _backgroundColor = StyleKeyword.Null;
        public StyleColor backgroundColor { get => _backgroundColor; set { _backgroundColor = value; if (!quiet) StyleSheetRules.version++; } }
        StyleBackground _backgroundImage = StyleKeyword.Null;
        public StyleBackground backgroundImage { get => _backgroundImage; set { _backgroundImage = value; if (!quiet) StyleSheetRules.version++; } }
        StyleBackgroundPosition _backgroundPositionX = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionX { get => _backgroundPositionX; set { _backgroundPositionX = value; if (!quiet) StyleSheetRules.version++; } }
        StyleBackgroundPosition _backgroundPositionY = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionY { get => _backgroundPositionY; set { _backgroundPositionY = value; if (!quiet) StyleSheetRules.version++; } }
        StyleBackgroundRepeat _backgroundRepeat = StyleKeyword.Null;
        public StyleBackgroundRepeat backgroundRepeat { get => _backgroundRepeat; set { _backgroundRepeat = value; if (!quiet) StyleSheetRules.version++; } }
        StyleBackgroundSize _backgroundSize = StyleKeyword.Null;
        public StyleBackgroundSize backgroundSize { get => _backgroundSize; set { _backgroundSize = value; if (!quiet) StyleSheetRules.version++; } }
        StyleColor _borderBottomColor = StyleKeyword.Null;
        public StyleColor borderBottomColor { get => _borderBottomColor; set { _borderBottomColor = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _borderBottomLeftRadius = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get => _borderBottomLeftRadius; set { _borderBottomLeftRadius = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _borderBottomRightRadius = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get => _borderBottomRightRadius; set { _borderBottomRightRadius = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFloat _borderBottomWidth = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get => _borderBottomWidth; set { _borderBottomWidth = value; if (!quiet) StyleSheetRules.version++; } }
        StyleColor _borderLeftColor = StyleKeyword.Null;
        public StyleColor borderLeftColor { get => _borderLeftColor; set { _borderLeftColor = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFloat _borderLeftWidth = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get => _borderLeftWidth; set { _borderLeftWidth = value; if (!quiet) StyleSheetRules.version++; } }
        StyleColor _borderRightColor = StyleKeyword.Null;
        public StyleColor borderRightColor { get => _borderRightColor; set { _borderRightColor = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFloat _borderRightWidth = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get => _borderRightWidth; set { _borderRightWidth = value; if (!quiet) StyleSheetRules.version++; } }
        StyleColor _borderTopColor = StyleKeyword.Null;
        public StyleColor borderTopColor { get => _borderTopColor; set { _borderTopColor = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _borderTopLeftRadius = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get => _borderTopLeftRadius; set { _borderTopLeftRadius = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _borderTopRightRadius = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get => _borderTopRightRadius; set { _borderTopRightRadius = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFloat _borderTopWidth = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get => _borderTopWidth; set { _borderTopWidth = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _bottom = StyleKeyword.Null;
        public StyleLength bottom { get => _bottom; set { _bottom = value; if (!quiet) StyleSheetRules.version++; } }
        StyleColor _color = StyleKeyword.Null;
        public StyleColor color { get => _color; set { _color = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<DisplayStyle> _display = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get => _display; set { _display = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _flexBasis = StyleKeyword.Null;
        public StyleLength flexBasis { get => _flexBasis; set { _flexBasis = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<FlexDirection> _flexDirection = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get => _flexDirection; set { _flexDirection = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFloat _flexGrow = StyleKeyword.Null;
        public StyleFloat flexGrow { get => _flexGrow; set { _flexGrow = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFloat _flexShrink = StyleKeyword.Null;
        public StyleFloat flexShrink { get => _flexShrink; set { _flexShrink = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<Wrap> _flexWrap = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get => _flexWrap; set { _flexWrap = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _fontSize = StyleKeyword.Null;
        public StyleLength fontSize { get => _fontSize; set { _fontSize = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _height = StyleKeyword.Null;
        public StyleLength height { get => _height; set { _height = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<Justify> _justifyContent = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get => _justifyContent; set { _justifyContent = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _left = StyleKeyword.Null;
        public StyleLength left { get => _left; set { _left = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _letterSpacing = StyleKeyword.Null;
        public StyleLength letterSpacing { get => _letterSpacing; set { _letterSpacing = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _marginBottom = StyleKeyword.Null;
        public StyleLength marginBottom { get => _marginBottom; set { _marginBottom = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _marginLeft = StyleKeyword.Null;
        public StyleLength marginLeft { get => _marginLeft; set { _marginLeft = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _marginRight = StyleKeyword.Null;
        public StyleLength marginRight { get => _marginRight; set { _marginRight = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _marginTop = StyleKeyword.Null;
        public StyleLength marginTop { get => _marginTop; set { _marginTop = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _maxHeight = StyleKeyword.Null;
        public StyleLength maxHeight { get => _maxHeight; set { _maxHeight = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _maxWidth = StyleKeyword.Null;
        public StyleLength maxWidth { get => _maxWidth; set { _maxWidth = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _minHeight = StyleKeyword.Null;
        public StyleLength minHeight { get => _minHeight; set { _minHeight = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _minWidth = StyleKeyword.Null;
        public StyleLength minWidth { get => _minWidth; set { _minWidth = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFloat _opacity = StyleKeyword.Null;
        public StyleFloat opacity { get => _opacity; set { _opacity = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<Overflow> _overflow = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get => _overflow; set { _overflow = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _paddingBottom = StyleKeyword.Null;
        public StyleLength paddingBottom { get => _paddingBottom; set { _paddingBottom = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _paddingLeft = StyleKeyword.Null;
        public StyleLength paddingLeft { get => _paddingLeft; set { _paddingLeft = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _paddingRight = StyleKeyword.Null;
        public StyleLength paddingRight { get => _paddingRight; set { _paddingRight = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _paddingTop = StyleKeyword.Null;
        public StyleLength paddingTop { get => _paddingTop; set { _paddingTop = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<Position> _position = StyleKeyword.Null;
        public StyleEnum<Position> position { get => _position; set { _position = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _right = StyleKeyword.Null;
        public StyleLength right { get => _right; set { _right = value; if (!quiet) StyleSheetRules.version++; } }
        StyleRotate _rotate = StyleKeyword.Null;
        public StyleRotate rotate { get => _rotate; set { _rotate = value; if (!quiet) StyleSheetRules.version++; } }
        StyleScale _scale = StyleKeyword.Null;
        public StyleScale scale { get => _scale; set { _scale = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<TextOverflow> _textOverflow = StyleKeyword.Null;
        public StyleEnum<TextOverflow> textOverflow { get => _textOverflow; set { _textOverflow = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _top = StyleKeyword.Null;
        public StyleLength top { get => _top; set { _top = value; if (!quiet) StyleSheetRules.version++; } }
        StyleTransformOrigin _transformOrigin = StyleKeyword.Null;
        public StyleTransformOrigin transformOrigin { get => _transformOrigin; set { _transformOrigin = value; if (!quiet) StyleSheetRules.version++; } }
        StyleList<TimeValue> _transitionDuration = StyleKeyword.Null;
        public StyleList<TimeValue> transitionDuration { get => _transitionDuration; set { _transitionDuration = value; if (!quiet) StyleSheetRules.version++; } }
        StyleList<StylePropertyName> _transitionProperty = StyleKeyword.Null;
        public StyleList<StylePropertyName> transitionProperty { get => _transitionProperty; set { _transitionProperty = value; if (!quiet) StyleSheetRules.version++; } }
        StyleTranslate _translate = StyleKeyword.Null;
        public StyleTranslate translate { get => _translate; set { _translate = value; if (!quiet) StyleSheetRules.version++; } }
        StyleColor _unityBackgroundImageTintColor = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get => _unityBackgroundImageTintColor; set { _unityBackgroundImageTintColor = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<ScaleMode> _unityBackgroundScaleMode = StyleKeyword.Null;
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => _unityBackgroundScaleMode; set { _unityBackgroundScaleMode = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFont _unityFont = StyleKeyword.Null;
        public StyleFont unityFont { get => _unityFont; set { _unityFont = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFontDefinition _unityFontDefinition = StyleKeyword.Null;
        public StyleFontDefinition unityFontDefinition { get => _unityFontDefinition; set { _unityFontDefinition = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<FontStyle> _unityFontStyleAndWeight = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => _unityFontStyleAndWeight; set { _unityFontStyleAndWeight = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _unityParagraphSpacing = StyleKeyword.Null;
        public StyleLength unityParagraphSpacing { get => _unityParagraphSpacing; set { _unityParagraphSpacing = value; if (!quiet) StyleSheetRules.version++; } }
        StyleInt _unitySliceBottom = StyleKeyword.Null;
        public StyleInt unitySliceBottom { get => _unitySliceBottom; set { _unitySliceBottom = value; if (!quiet) StyleSheetRules.version++; } }
        StyleInt _unitySliceLeft = StyleKeyword.Null;
        public StyleInt unitySliceLeft { get => _unitySliceLeft; set { _unitySliceLeft = value; if (!quiet) StyleSheetRules.version++; } }
        StyleInt _unitySliceRight = StyleKeyword.Null;
        public StyleInt unitySliceRight { get => _unitySliceRight; set { _unitySliceRight = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFloat _unitySliceScale = StyleKeyword.Null;
        public StyleFloat unitySliceScale { get => _unitySliceScale; set { _unitySliceScale = value; if (!quiet) StyleSheetRules.version++; } }
        StyleInt _unitySliceTop = StyleKeyword.Null;
        public StyleInt unitySliceTop { get => _unitySliceTop; set { _unitySliceTop = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<TextAnchor> _unityTextAlign = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get => _unityTextAlign; set { _unityTextAlign = value; if (!quiet) StyleSheetRules.version++; } }
        StyleColor _unityTextOutlineColor = StyleKeyword.Null;
        public StyleColor unityTextOutlineColor { get => _unityTextOutlineColor; set { _unityTextOutlineColor = value; if (!quiet) StyleSheetRules.version++; } }
        StyleFloat _unityTextOutlineWidth = StyleKeyword.Null;
        public StyleFloat unityTextOutlineWidth { get => _unityTextOutlineWidth; set { _unityTextOutlineWidth = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<Visibility> _visibility = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get => _visibility; set { _visibility = value; if (!quiet) StyleSheetRules.version++; } }
        StyleEnum<WhiteSpace> _whiteSpace = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get => _whiteSpace; set { _whiteSpace = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _width = StyleKeyword.Null;
        public StyleLength width { get => _width; set { _width = value; if (!quiet) StyleSheetRules.version++; } }
        StyleLength _wordSpacing = StyleKeyword.Null;
        public StyleLength wordSpacing { get => _wordSpacing; set { _wordSpacing = value; if (!quiet) StyleSheetRules.version++; } }
    }
}
