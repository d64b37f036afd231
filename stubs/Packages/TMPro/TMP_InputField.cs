// Stand-in for TextMeshPro's TMPro.TMP_InputField: an editable text box.
namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
    }
}
