// Stand-in for UnityEngine.GeometryUtility: a camera's frustum planes and box tests against them.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; normals point inside.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            float n = camera.nearClipPlane, f = camera.farClipPlane;
            Vector3 nbl = camera.ViewportToWorldPoint(new Vector3(0f, 0f, n)), ntl = camera.ViewportToWorldPoint(new Vector3(0f, 1f, n));
            Vector3 ntr = camera.ViewportToWorldPoint(new Vector3(1f, 1f, n)), nbr = camera.ViewportToWorldPoint(new Vector3(1f, 0f, n));
            Vector3 fbl = camera.ViewportToWorldPoint(new Vector3(0f, 0f, f)), ftl = camera.ViewportToWorldPoint(new Vector3(0f, 1f, f));
            Vector3 ftr = camera.ViewportToWorldPoint(new Vector3(1f, 1f, f)), fbr = camera.ViewportToWorldPoint(new Vector3(1f, 0f, f));
            return new[]
            {
                new Plane(nbl, ntl, fbl),
                new Plane(nbr, fbr, ntr),
                new Plane(nbl, fbl, nbr),
                new Plane(ntl, ntr, ftl),
                new Plane(nbl, nbr, ntl),
                new Plane(fbl, ftl, fbr)
            };
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Plane[] p = CalculateFrustumPlanes(camera);
            // An array of any length other than six is filled as far as it goes in this stub,
            // unlike Unity, which throws an ArgumentException unless it holds exactly six.
            for (int i = 0; i < 6 && i < planes.Length; i++) planes[i] = p[i];
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal, min = bounds.min, max = bounds.max;
                var positive = new Vector3(n.x >= 0f ? max.x : min.x, n.y >= 0f ? max.y : min.y, n.z >= 0f ? max.z : min.z);
                if (p.GetDistanceToPoint(positive) < 0f) return false;
            }
            return true;
        }
    }
}
