// Stand-in for TextMeshPro's TMPro.TMP_StyleSheet: a set of text styles.
namespace TMPro
{
    public class TMP_StyleSheet : UnityEngine.ScriptableObject
    {
    }
}
