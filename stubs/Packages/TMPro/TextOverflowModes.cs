// Stand-in for TextMeshPro's TMPro.TextOverflowModes: what happens to text beyond the box.
namespace TMPro
{
    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }
}
