// Stand-in for TextMeshPro's TMPro.ShaderUtilities: ids of the text shader's properties.
using UnityEngine;

namespace TMPro
{
    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
    }
}
