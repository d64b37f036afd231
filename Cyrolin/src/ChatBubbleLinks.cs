using TMPro;

/// <summary>
/// Distributes <see cref="ItemLinkNames"/> answers to one bubble.
///
/// While the bubble's text holds an item link it stays subscribed: an
/// answered name or a reset redraws the text, a dropped name is asked for
/// again, and once the bubble's label is gone the subscriptions are released.
/// </summary>
public sealed class ChatBubbleLinks
{
    TMP_Text text;
    string source;
    bool hooked;

    /// <param name="target">The bubble's own label.</param>
    public void Show(TMP_Text target, string chat)
    {
        text = target;
        source = chat;
        // Drawn at once with whatever names are known. Later answers redraw it.
        target.text = ItemLinkNames.ApplyPlain(chat);

        bool linked = !string.IsNullOrEmpty(chat) && chat.IndexOf("itemref@", System.StringComparison.Ordinal) >= 0;
        // The hooked flag keeps repeated Show calls on one bubble from subscribing twice.
        if (linked && !hooked)
        {
            ItemLinkNames.Answered += OnAnswered;
            ItemLinkNames.Reset += OnReset;
            ItemLinkNames.Dropped += OnDropped;
            hooked = true;
        }
        else if (!linked)
        {
            // Text without links needs no answers, so any earlier subscription is dropped.
            Release();
        }
    }

    void OnAnswered(string code)
    {
        // The label may have been destroyed or hidden; stop listening then.
        if (text == null || !text.gameObject.activeInHierarchy)
        {
            Release();
            return;
        }

        // Redraw only when this bubble's text refers to the answered code.
        if (source.IndexOf("itemref@" + code, System.StringComparison.Ordinal) >= 0)
        {
            text.text = ItemLinkNames.ApplyPlain(source);
        }
    }

    void OnReset()
    {
        if (text != null && text.gameObject.activeInHierarchy) text.text = ItemLinkNames.ApplyPlain(source);
    }

    void OnDropped(string code)
    {
        if (text == null || !text.gameObject.activeInHierarchy)
        {
            Release();
            return;
        }

        // Only codes this bubble uses are asked for again.
        if (source.IndexOf("itemref@" + code, System.StringComparison.Ordinal) >= 0) ItemLinkNames.Ask(code);
    }

    /// <summary>Unsubscribe. Safe to call again.</summary>
    public void Release()
    {
        if (!hooked) return;
        ItemLinkNames.Answered -= OnAnswered;
        ItemLinkNames.Reset -= OnReset;
        ItemLinkNames.Dropped -= OnDropped;
        hooked = false;
    }
}
