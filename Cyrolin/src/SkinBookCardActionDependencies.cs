using System;

/// <summary>
/// What a skin card's action row needs from the skin book. CanInteract is set per card: only
/// skins of the player's own class can be equipped.
/// </summary>
public struct SkinBookCardActionDependencies
{
    public SkinCardCallbacks Callbacks;
    public Func<SkinBookClass, string> ClassNameResolver;
    public SkinBookPreviewController PreviewController;
    public bool CanInteract;
}
