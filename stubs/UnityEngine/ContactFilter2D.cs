// Stand-in for UnityEngine.ContactFilter2D: which colliders a 2D query returns.
namespace UnityEngine
{
    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public bool useDepth;
        public LayerMask layerMask;
        public float minDepth;
        public float maxDepth;

        public void SetLayerMask(LayerMask layerMask)
        {
            this.layerMask = layerMask;
            useLayerMask = true;
        }

        public void SetDepth(float minDepth, float maxDepth)
        {
            this.minDepth = minDepth;
            this.maxDepth = maxDepth;
            useDepth = true;
        }

        public bool IsFilteringTrigger(Collider2D collider) => !useTriggers && collider.isTrigger;

        public bool IsFilteringLayerMask(GameObject obj) => useLayerMask && (layerMask & (1 << obj.layer)) == 0;

        internal bool Accepts(Collider2D c)
        {
            if (IsFilteringTrigger(c) || IsFilteringLayerMask(c.gameObject)) return false;
            if (useDepth)
            {
                float z = c.transform.position.z;
                if (z < minDepth || z > maxDepth) return false;
            }
            return true;
        }
    }
}
