// Stand-in for TextMeshPro's TMPro.TMP_Asset: the base of TextMeshPro font and sprite assets.
namespace TMPro
{
    public class TMP_Asset : UnityEngine.ScriptableObject
    {
        public UnityEngine.Material material { get; set; }
    }
}
