// Stand-in for TextMeshPro's TMPro.TMP_LinkInfo: a <link> in a text, its id and the characters it spans.
namespace TMPro
{
    public struct TMP_LinkInfo
    {
        internal string linkId;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() => linkId ?? string.Empty;
    }
}
