using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Guild text fields submit on plain Enter. In multiline fields Shift+Enter
/// inserts a newline instead, and other line-break characters are swallowed.
/// Enter with any other modifier held is left alone.
/// </summary>
public static class GuildEnterKey
{
    private const EventModifiers Held =
        EventModifiers.Control | EventModifiers.Alt | EventModifiers.Command | EventModifiers.Shift;

    public const int None = 0;
    public const int Submit = 1;
    public const int Swallow = 2;
    public const int InsertNewLine = 3;

    public static int Classify(KeyCode key, char character, EventModifiers modifiers, bool multiline)
    {
        // Only these four modifiers count, so flags such as Numeric on keypad Enter or CapsLock do
        // not block submitting.
        EventModifiers held = modifiers & Held;
        bool shiftedNewLine = multiline && held == EventModifiers.Shift;
        if (held != EventModifiers.None && !shiftedNewLine)
        {
            return None;
        }
        if (key == KeyCode.Return || key == KeyCode.KeypadEnter)
        {
            return shiftedNewLine ? InsertNewLine : Submit;
        }
        // A line-break character that arrives without Enter's key code would otherwise be inserted
        // as text, so it is dropped.
        if (multiline && (character == '\n' || character == '\r'))
        {
            return Swallow;
        }
        return None;
    }

    /// <summary>Swallows the event for multiline fields. Returns true on Enter.</summary>
    public static bool Handle(KeyDownEvent evt, bool multiline)
    {
        EventModifiers modifiers = evt.modifiers;
        int action = Classify(evt.keyCode, evt.character, modifiers, multiline);
        if (action == None)
        {
            return false;
        }
        if (multiline)
        {
            // Stopped so the field's own handling neither inserts a newline nor moves focus.
            evt.StopImmediatePropagation();
            TextField field = evt.currentTarget as TextField;
            if (field != null)
            {
                field.focusController?.IgnoreEvent(evt);
            }
            if (action == InsertNewLine && field != null && !field.isReadOnly)
            {
                ReplaceSelectionWithNewLine(field);
            }
        }
        return action == Submit;
    }

    /// <summary>
    /// Replaces the selection with a newline, since the swallowed event no longer
    /// inserts one itself.
    /// </summary>
    private static void ReplaceSelectionWithNewLine(TextField field)
    {
        string value = field.value ?? string.Empty;
        // Selection indices are clamped to the text length before Substring.
        int first = Mathf.Clamp(field.textSelection.cursorIndex, 0, value.Length);
        int second = Mathf.Clamp(field.textSelection.selectIndex, 0, value.Length);
        int start = Mathf.Min(first, second);
        int end = Mathf.Max(first, second);

        string inserted = value.Substring(0, start) + "\n" + value.Substring(end);
        field.value = inserted;
        // Puts the caret just after the newline. For "ab" with "b" selected, the result is "a\n"
        // with the caret at 2.
        field.SelectRange(start + 1, start + 1);
    }
}
