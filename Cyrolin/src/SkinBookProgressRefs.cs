using UnityEngine.UIElements;

/// <summary>
/// The elements that show how much of the skin book is collected.
/// </summary>
public class SkinBookProgressRefs
{
    public Label GlobalProgressLabel;
    public VisualElement GlobalProgressFill;
    public VisualElement ClassProgressContainer;
}
