// Stand-in for UI Toolkit's UnityEngine.UIElements.PanelScaleMode: how a panel's scale follows the screen.
namespace UnityEngine.UIElements
{
    public enum PanelScaleMode
    {
        ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize
    }
}
