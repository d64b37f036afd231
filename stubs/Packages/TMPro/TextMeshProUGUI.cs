// Stand-in for TextMeshPro's TMPro.TextMeshProUGUI: a text shown on a UI canvas.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
