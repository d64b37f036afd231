// Stand-in for TextMeshPro's TMPro.TextWrappingModes: whether lines break at the box width.
namespace TMPro
{
    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
    }
}
