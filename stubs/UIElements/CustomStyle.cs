// Part of the UI Toolkit stand-in (UnityEngine.UIElements): an element's custom (--name) style properties,
// as the matching style sheet rules set them.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    internal sealed class CustomStyle : ICustomStyle
    {
        readonly VisualElement e;

        public CustomStyle(VisualElement element) { e = element; }

        bool Raw(string name, out string text)
        {
            text = null;
            _ = e.computedStyle;
            return name != null && e.customProperties != null && e.customProperties.TryGetValue(name, out text);
        }

        public bool TryGetValue(CustomStyleProperty<float> property, out float value)
        {
            value = 0;
            return Raw(property.name, out var t) && StyleText.TryNumber(t, out value);
        }

        public bool TryGetValue(CustomStyleProperty<int> property, out int value)
        {
            value = 0;
            return Raw(property.name, out var t) && int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool TryGetValue(CustomStyleProperty<bool> property, out bool value)
        {
            value = false;
            return Raw(property.name, out var t) && bool.TryParse(t, out value);
        }

        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value)
        {
            value = default;
            return Raw(property.name, out var t) && StyleText.TryColor(t, out value);
        }

        public bool TryGetValue(CustomStyleProperty<string> property, out string value)
        {
            value = null;
            if (!Raw(property.name, out var t)) return false;
            value = t.Trim('"', '\'');
            return true;
        }
    }
}
