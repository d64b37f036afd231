// Stand-in for UnityEngine.Renderer: what makes an object visible: material, sorting and bounds; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material m_Instance;
        MaterialPropertyBlock m_Block;
        string m_SortingLayerName = "Default";

        public bool enabled { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        /// <summary>
        /// Unity reports whether any camera sees the renderer; this stub only checks enabled,
        /// forceRenderingOff and whether the GameObject is active.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public int sortingOrder { get; set; }

        public string sortingLayerName
        {
            get => m_SortingLayerName;
            set => m_SortingLayerName = string.IsNullOrEmpty(value) ? "Default" : value;
        }

        public int sortingLayerID
        {
            get => SortingLayer.NameToID(m_SortingLayerName);
            set => m_SortingLayerName = SortingLayer.IDToName(value);
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial { get; set; }

        public Material[] sharedMaterials
        {
            get => sharedMaterial == null ? new Material[0] : new[] { sharedMaterial };
            // Only the first material is kept, so setting several gives back one, unlike Unity,
            // which keeps every material.
            set => sharedMaterial = value != null && value.Length > 0 ? value[0] : null;
        }

        // Reading material gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (sharedMaterial != null && sharedMaterial != m_Instance)
                {
                    m_Instance = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    sharedMaterial = m_Instance;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get => material == null ? new Material[0] : new[] { material };
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) m_Block = null;
            else
            {
                m_Block ??= new MaterialPropertyBlock();
                m_Block.CopyFrom(properties);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_Block != null) properties.CopyFrom(m_Block);
        }

        public bool HasPropertyBlock() => m_Block != null;

        // Size of what is drawn, in the object's own space.
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds localBounds => LocalBounds;

        // The local box carried into world space (a box around its eight corners).
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Transform t = transform;
                Vector3 min = local.min, max = local.max;
                var b = new Bounds(t.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return b;
            }
        }
    }
}
