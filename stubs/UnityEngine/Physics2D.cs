// Stand-in for UnityEngine.Physics2D: 2D queries over the live colliders, and the physics step: bodies
// move by their velocity, and trigger overlaps send OnTriggerEnter2D/Stay2D/Exit2D.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public static class Physics2D
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        static readonly HashSet<(Collider2D, Collider2D)> s_Touching = new HashSet<(Collider2D, Collider2D)>();

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        public static bool queriesHitTriggers { get; set; } = true;

        public static bool queriesStartInColliders { get; set; } = true;

        public static bool autoSyncTransforms { get; set; }

        // Every layer collides with every layer.
        public static int GetLayerCollisionMask(int layer) => -1;

        // Transforms are read when asked: nothing to sync.
        public static void SyncTransforms()
        {
        }

        static ContactFilter2D MaskFilter(int layerMask) =>
            new ContactFilter2D { useTriggers = queriesHitTriggers, useLayerMask = true, layerMask = layerMask };

        // Filter and hit run no script code, so s_All can't change while it is read.
        static List<Collider2D> Query(ContactFilter2D filter, Func<Collider2D, bool> hit)
        {
            var found = new List<Collider2D>();
            foreach (Collider2D c in Collider2D.s_All)
                if (c.Live && filter.Accepts(c) && hit(c)) found.Add(c);
            return found;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        static int Fill<T>(List<T> found, List<T> results)
        {
            results.Clear();
            results.AddRange(found);
            return found.Count;
        }

        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask = DefaultRaycastLayers)
            => Query(MaskFilter(layerMask), c => c.OverlapPoint(point)).ToArray();

        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers)
        {
            Collider2D[] all = OverlapPointAll(point, layerMask);
            return all.Length > 0 ? all[0] : null;
        }

        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, Collider2D[] results)
            => Fill(Query(contactFilter, c => c.OverlapPoint(point)), results);

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers)
            => Query(MaskFilter(layerMask), c => c.OverlapsCircle(point, radius)).ToArray();

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers)
        {
            Collider2D[] all = OverlapCircleAll(point, radius, layerMask);
            return all.Length > 0 ? all[0] : null;
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results)
            => Fill(Query(contactFilter, c => c.OverlapsCircle(point, radius)), results);

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, List<Collider2D> results)
            => Fill(Query(contactFilter, c => c.OverlapsCircle(point, radius)), results);

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers)
            => Fill(Query(MaskFilter(layerMask), c => c.OverlapsCircle(point, radius)), results);

        // Boxes are taken axis-aligned.
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers)
            => Query(MaskFilter(layerMask), c => c.OverlapsBox(point, size)).ToArray();

        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers)
        {
            Collider2D[] all = OverlapBoxAll(point, size, angle, layerMask);
            return all.Length > 0 ? all[0] : null;
        }

        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, Collider2D[] results)
            => Fill(Query(contactFilter, c => c.OverlapsBox(point, size)), results);

        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, List<Collider2D> results)
            => Fill(Query(contactFilter, c => c.OverlapsBox(point, size)), results);

        // Hits along the ray (grown by radius for circle casts), nearest first.
        static List<RaycastHit2D> Cast(Vector2 origin, float radius, Vector2 direction, float distance, ContactFilter2D filter)
        {
            var hits = new List<RaycastHit2D>();
            Vector2 dir = direction.normalized;
            if (float.IsInfinity(distance) || distance > 1e6f) distance = 1e6f;
            foreach (Collider2D c in Query(filter, _ => true))
            {
                float t = dir == Vector2.zero
                    ? (radius > 0f ? (c.OverlapsCircle(origin, radius) ? 0f : -1f) : (c.OverlapPoint(origin) ? 0f : -1f))
                    : c.RayDistance(origin, dir, distance, radius);
                if (t < 0f) continue;
                if (t == 0f && !queriesStartInColliders) continue;
                Vector2 centroid = origin + dir * t;
                Vector2 point = c.ClosestPoint(centroid);
                Vector2 normal = (centroid - point).sqrMagnitude > 1e-10f ? (centroid - point).normalized : -dir;
                hits.Add(new RaycastHit2D
                {
                    collider = c, distance = t, fraction = distance > 0f ? t / distance : 0f, centroid = centroid,
                    point = radius > 0f ? point : centroid, normal = normal
                });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => Raycast(origin, direction, float.PositiveInfinity);

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit2D> hits = Cast(origin, 0f, direction, distance, MaskFilter(layerMask));
            return hits.Count > 0 ? hits[0] : default;
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask, float minDepth, float maxDepth)
        {
            ContactFilter2D f = MaskFilter(layerMask);
            f.SetDepth(minDepth, maxDepth);
            List<RaycastHit2D> hits = Cast(origin, 0f, direction, distance, f);
            return hits.Count > 0 ? hits[0] : default;
        }

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
            => Fill(Cast(origin, 0f, direction, distance, contactFilter), results);

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity)
            => Fill(Cast(origin, 0f, direction, distance, contactFilter), results);

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Cast(origin, 0f, direction, distance, MaskFilter(layerMask)).ToArray();

        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit2D> hits = Cast(origin, radius, direction, distance, MaskFilter(layerMask));
            return hits.Count > 0 ? hits[0] : default;
        }

        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity)
            => Fill(Cast(origin, radius, direction, distance, contactFilter), results);

        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity)
            => Fill(Cast(origin, radius, direction, distance, contactFilter), results);

        // One physics step, run by the frame loop after FixedUpdate.
        internal static void Step(float dt)
        {
            Rigidbody2D.s_All.RemoveAll(b => b.m_Destroyed);
            Collider2D.s_All.RemoveAll(c => c.m_Destroyed);
            foreach (Rigidbody2D body in Rigidbody2D.s_All.ToArray()) body.Step(dt);
            UpdateTriggers();
        }

        // Trigger pairs need a Rigidbody2D on one side, as in the engine.
        static void UpdateTriggers()
        {
            var now = new HashSet<(Collider2D, Collider2D)>();
            var live = new List<(Collider2D c, Rigidbody2D body, Transform root)>();
            foreach (Collider2D c in Collider2D.s_All)
                if (c.Live) live.Add((c, c.attachedRigidbody, c.transform.root));
            foreach (var (a, aBody, aRoot) in live)
            {
                if (aBody == null) continue;
                foreach (var (b, bBody, bRoot) in live)
                {
                    if (b == a || (!a.isTrigger && !b.isTrigger)) continue;
                    if (bBody != null && b.GetInstanceID() < a.GetInstanceID()) continue;
                    if (aRoot == bRoot && aBody == bBody) continue;
                    if (a.Overlaps(b)) now.Add(a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a));
                }
            }
            foreach (var pair in now)
                Tell(pair, s_Touching.Contains(pair) ? "OnTriggerStay2D" : "OnTriggerEnter2D");
            // A pair whose collider was destroyed gets no OnTriggerExit2D here, whereas Unity's
            // Physics2D, with callbacksOnDisable on by default, sends the exit message when a
            // collider is destroyed or disabled.
            foreach (var pair in s_Touching)
                if (!now.Contains(pair) && !pair.Item1.m_Destroyed && !pair.Item2.m_Destroyed) Tell(pair, "OnTriggerExit2D");
            s_Touching.Clear();
            s_Touching.UnionWith(now);
        }

        static void Tell((Collider2D a, Collider2D b) pair, string message)
        {
            Messages.Send(pair.a.gameObject, message, pair.b);
            if (!pair.b.m_Destroyed && !pair.a.m_Destroyed) Messages.Send(pair.b.gameObject, message, pair.a);
        }
    }
}
