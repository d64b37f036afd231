using UnityEngine.UIElements;

/// <summary>
/// The elements the skin book swaps while it is minimized for a preview.
/// </summary>
public class SkinBookPanelMinimizeRefs
{
    public VisualElement Root;
    public VisualElement MinimizedBar;
    public Label MinimizedLabel;
}
