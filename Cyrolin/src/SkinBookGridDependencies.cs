using System;
using UnityEngine.UIElements;

/// <summary>
/// What the skin book grid controller is built from.
/// </summary>
public class SkinBookGridDependencies
{
    public VisualElement SkinbookGrid;
    public SkinBookTabManager TabManager;
    public SkinBookFilterManager FilterManager;
    public SkinBookCardBuilder CardBuilder;
    public SkinBookPreviewController PreviewController;
    public Func<PlayerGeneral> FindLocalPlayer;
    public Func<PlayerSkinBookData> GetPlayerSkinData;
}
