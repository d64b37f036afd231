// Stand-in for the text engine's UnityEngine.TextCore.OTL_FeatureTag: OpenType layout features a text may turn on.
namespace UnityEngine.TextCore
{
    public enum OTL_FeatureTag
    {
        kern,
        liga,
        mark,
        mkmk,
    }
}
