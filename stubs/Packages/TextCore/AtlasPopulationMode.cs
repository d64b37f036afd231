// Stand-in for the text engine's UnityEngine.TextCore.Text.AtlasPopulationMode: whether a font atlas grows on demand.
namespace UnityEngine.TextCore.Text
{
    public enum AtlasPopulationMode
    {
        Static,
        Dynamic,
    }
}
