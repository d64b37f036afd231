// Stand-in for UnityEngine.FontStyle: plain, bold or italic text.
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }
}
