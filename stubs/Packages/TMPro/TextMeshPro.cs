// Stand-in for TextMeshPro's TMPro.TextMeshPro: a text shown in the world through its mesh renderer.
using UnityEngine;

namespace TMPro
{
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        // In the world an em is a tenth of the font size in units.
        protected override float unitsPerPoint => 0.1f;

        public int sortingLayerID
        {
            get => GetComponent<MeshRenderer>().sortingLayerID;
            set => GetComponent<MeshRenderer>().sortingLayerID = value;
        }

        public int sortingOrder
        {
            get => GetComponent<MeshRenderer>().sortingOrder;
            set => GetComponent<MeshRenderer>().sortingOrder = value;
        }
    }
}
