// Stand-in for TextMeshPro's TMPro.FontWeight: the weight of a text's font.
namespace TMPro
{
    public enum FontWeight
    {
        Regular = 400,
    }
}
