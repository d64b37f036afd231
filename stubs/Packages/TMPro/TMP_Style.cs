// Stand-in for TextMeshPro's TMPro.TMP_Style: a named text style.
namespace TMPro
{
    public class TMP_Style
    {
        public string name { get; set; }
    }
}
