// Stand-in for TextMeshPro's TMPro.TMP_CharacterInfo: one laid-out character and its box in the text's local space.
namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        public int lineNumber;
        public UnityEngine.Vector3 bottomLeft;
        public UnityEngine.Vector3 topRight;
    }
}
