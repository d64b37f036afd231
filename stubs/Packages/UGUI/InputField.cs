// Stand-in for UGUI's UnityEngine.UI.InputField: an editable text box.
namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
    }
}
