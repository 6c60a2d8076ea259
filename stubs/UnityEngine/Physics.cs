// Stand-in of the Unity engine's physics (UnityEngine): rays and spheres against the enabled box
// colliders of the scene whose layer is in the mask, by plain axis-aligned box tests.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public static class Physics
    {
        /// <summary>Every layer but Ignore Raycast (2).</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public Vector2 point;
        public Vector2 normal;
        public float distance;
    }

    public struct PhysicsScene
    {
        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = Hits(origin, direction, maxDistance, layerMask).OrderBy(hit => hit.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Hits(origin, direction, maxDistance, layerMask), raycastHits);
        }

        static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Cast<BoxCollider>(origin, direction, maxDistance, layerMask)
                .Select(h => new RaycastHit { collider = h.collider, point = h.point, normal = h.normal, distance = h.distance }).ToList();
        }

        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Colliders<BoxCollider>(layerMask).Where(c => SphereTouchesBox(position, radius, c.transform)).ToList<Collider>(), results);
        }

        internal static IEnumerable<T> Colliders<T>(int layerMask) where T : Component
        {
            return GameObject.Scene.Where(go => (layerMask & (1 << go.layer)) != 0)
                .SelectMany(go => go.Components.OfType<T>())
                .Where(c => c is Collider { enabled: true } || c is Behaviour { enabled: true });
        }

        internal static List<(T collider, Vector3 point, Vector3 normal, float distance)> Cast<T>(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) where T : Component
        {
            var hits = new List<(T, Vector3, Vector3, float)>();
            Vector3 dir = direction / MathF.Sqrt(direction.x * direction.x + direction.y * direction.y + direction.z * direction.z);
            foreach (T c in Colliders<T>(layerMask))
            {
                Vector3 half = c.transform.localScale / 2f;
                Vector3 min = c.transform.position - half, max = c.transform.position + half;
                if (c is Collider2D)
                {
                    min.z = float.NegativeInfinity;
                    max.z = float.PositiveInfinity;
                }
                if (RayBox(origin, dir, min, max, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add((c, origin + dir * distance, normal, distance));
            }
            return hits;
        }

        internal static bool SphereTouchesBox(Vector3 center, float radius, Transform box)
        {
            Vector3 half = box.localScale / 2f;
            Vector3 closest = Vector3.Max(box.position - half, Vector3.Min(box.position + half, center));
            Vector3 d = center - closest;
            return d.x * d.x + d.y * d.y + d.z * d.z <= radius * radius;
        }

        static bool RayBox(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max, out float distance, out Vector3 normal)
        {
            // A ray that starts inside a box hits it here at distance 0, whereas Unity's 3D
            // raycasts do not report a collider that contains the origin.
            float near = 0f, far = float.PositiveInfinity;
            System.Numerics.Vector3 o = origin.N, d = dir.N, lo = min.N, hi = max.N, n = default;
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                        far = -1f;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; n = default; n[i] = d[i] > 0 ? -1 : 1; }
                far = Math.Min(far, t2);
            }
            distance = near;
            normal = Vector3.From(n);
            return near <= far;
        }

        internal static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }
    }

    /// <summary>The 2D queries test the box colliders' X and Y only.</summary>
    public struct PhysicsScene2D
    {
        public RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            return Hits(origin, direction, distance, layerMask).OrderBy(hit => hit.distance).FirstOrDefault();
        }

        public int Raycast(Vector2 origin, Vector2 direction, float distance, RaycastHit2D[] results, int layerMask)
        {
            return PhysicsScene.Fill(Hits(origin, direction, distance, layerMask), results);
        }

        public int OverlapCircle(Vector2 point, float radius, Collider2D[] results, int layerMask)
        {
            var found = PhysicsScene.Colliders<BoxCollider2D>(layerMask)
                .Where(c => PhysicsScene.SphereTouchesBox(new Vector3(point.x, point.y, c.transform.position.z), radius, c.transform)).ToList<Collider2D>();
            return PhysicsScene.Fill(found, results);
        }

        static List<RaycastHit2D> Hits(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            return PhysicsScene.Cast<BoxCollider2D>(new Vector3(origin.x, origin.y, 0), new Vector3(direction.x, direction.y, 0), distance, layerMask)
                .Select(h => new RaycastHit2D { collider = h.collider, point = h.point, normal = h.normal, distance = h.distance }).ToList();
        }
    }
}
