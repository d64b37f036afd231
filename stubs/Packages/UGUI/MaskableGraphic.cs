// Stand-in for UGUI's UnityEngine.UI.MaskableGraphic: a graphic that masks can clip.
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
    }
}
