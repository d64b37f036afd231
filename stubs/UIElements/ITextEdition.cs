// Stand-in for UI Toolkit's UnityEngine.UIElements.ITextEdition: the editing settings of a text field.
namespace UnityEngine.UIElements
{
    public interface ITextEdition
    {
        bool isReadOnly { get; set; }
        int maxLength { get; set; }
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
        TouchScreenKeyboard touchScreenKeyboard { get; }
        TouchScreenKeyboardType keyboardType { get; set; }
        bool hideMobileInput { get; set; }
        bool isDelayed { get; set; }
    }
}
