/*
 * Bundles an action's id, fixed label, enabled check and callback; CurrentLabel uses the
 * ResolveLabel delegate's text when set, otherwise Label.
 */
using System;

public sealed class ItemAction
{
    public readonly string Id, Label;
    public readonly Func<bool> IsEnabled;
    public readonly Action Invoke;
    public Func<string> ResolveLabel;
    internal bool OpensConfirmation;
    public string CurrentLabel => ResolveLabel?.Invoke() ?? Label;
    public ItemAction(string id, string label, Func<bool> isEnabled, Action invoke)
    { Id = id; Label = label; IsEnabled = isEnabled; Invoke = invoke; }
}
