// Stand-in for TextMeshPro's TMPro.TextAlignmentOptions: where lines sit in the text box.
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        Left,
        Center,
        BaselineLeft,
    }
}
