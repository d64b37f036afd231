// Stand-in for TextMeshPro's TMPro.FontStyles: style flags of a text.
using System;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }
}
