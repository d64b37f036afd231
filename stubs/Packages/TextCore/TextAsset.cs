// Stand-in for the text engine's UnityEngine.TextCore.Text.TextAsset: the base of font and sprite assets.
namespace UnityEngine.TextCore.Text
{
    public class TextAsset : ScriptableObject
    {
        public Material material { get; set; }
    }
}
