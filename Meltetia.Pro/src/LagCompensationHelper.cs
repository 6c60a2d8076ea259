/*
 * Tests the hit shapes of one LagCompContainer against a ray or a sphere. Each shape's state is
 * either its current snapshot or a blend of two captured ticks from the container's ring of
 * snapshots. Each query walks the shapes by index and calls TryGetSnapshot, which both yields the
 * state and filters on enabled flags and layer. It then calls RaycastShape or OverlapShape for the
 * geometry, and boxes are tested in their own frame as an axis-aligned box of half-size BoxExtents
 * / 2.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Meltetia.Pro
{
    /// <summary>
    /// The narrow phase of the lag-compensated queries: the shapes of one container, at the present
    /// or rewound to a client's tick, against a ray or a sphere. Distances run along the
    /// normalised direction.
    /// </summary>
    internal static class LagCompensationHelper
    {
        /// <summary>
        /// Builds an orthonormal basis with z along forward, x = up × z and y = z × x, and writes
        /// the axes as rows, which is System.Numerics' row-vector layout. For forward (0,0,1) and
        /// up (0,1,0), x is (1,0,0), y is (0,1,0) and the result is the identity.
        /// </summary>
        public static Quaternion QuaternionLookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 z = Vector3.Normalize(forward);
            // A zero forward normalises to NaNs, which carry into x; the negated comparison below
            // is also false for NaN, so that case returns the identity too.
            Vector3 x = Vector3.Cross(up, z);
            // A zero forward, or one along up, has no look rotation.
            if (!(x.LengthSquared() > 0f))
                return Quaternion.Identity;
            x = Vector3.Normalize(x);
            Vector3 y = Vector3.Cross(z, x);

            Matrix4x4 m = Matrix4x4.Identity;
            m.M11 = x.X; m.M12 = x.Y; m.M13 = x.Z;
            m.M21 = y.X; m.M22 = y.Y; m.M23 = y.Z;
            m.M31 = z.X; m.M32 = z.Y; m.M33 = z.Z;
            return Quaternion.CreateFromRotationMatrix(m);
        }

        public static bool IntersectRayAABox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float nearDistance)
        {
            return IntersectRayAABox(origin, Vector3.Normalize(direction), min, max, out nearDistance, out _);
        }

        /// <summary>
        /// Slab test on a normalised direction. normal is the box's face where the ray enters, or
        /// the reverse of the direction when the ray starts inside.
        /// </summary>
        static bool IntersectRayAABox(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max, out float nearDistance, out Vector3 normal)
        {
            // near and far narrow to the span of ray parameters inside every slab; nearAxis
            // remembers which slab set the latest entry, for the normal.
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            int nearAxis = -1;
            nearDistance = 0f;
            normal = -dir;

            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = dir[axis], lo = min[axis], hi = max[axis];
                // A ray parallel to an axis never crosses that slab's planes: it misses unless the
                // origin already lies between them, and otherwise that axis sets no limit.
                if (d == 0f)
                {
                    if (o < lo || o > hi)
                        return false;
                    continue;
                }

                // A negative d gives the crossings in reverse order (o = 0, d = -1, lo = -2, hi =
                // -1 gives 2 and 1), hence the swap.
                float t1 = (lo - o) / d;
                float t2 = (hi - o) / d;
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    nearAxis = axis;
                }
                far = Math.Min(far, t2);
            }

            // far < near means the slab spans do not overlap; far < 0 means the box lies wholly
            // behind the origin.
            if (far < near || far < 0f)
                return false;

            // A positive near can only come from an axis that also set nearAxis; otherwise the
            // origin is inside and the defaults stand. Example: origin (0,0,-5), dir (0,0,1), box
            // ±1 gives near 4, far 6, normal (0,0,-1).
            if (near > 0f)
            {
                nearDistance = near;
                normal = Vector3.Zero;
                normal[nearAxis] = dir[nearAxis] > 0f ? -1f : 1f;
            }
            return true;
        }

        public static bool IntersectSphereAABox(Vector3 center, float radius, Vector3 min, Vector3 max)
        {
            Vector3 closest = Vector3.Clamp(center, min, max);
            return Vector3.DistanceSquared(center, closest) <= radius * radius;
        }

        internal static HitShapeSnapshot GetInterpolatedSnapshot(HitShapeSnapshot[] snapshots, int hitShapeIndex, int fromOffset, int toOffset, float alpha)
        {
            // Snapshots is flat: each tick slot holds one entry per shape, so an entry sits at its
            // slot's block start plus the shape index.
            return HitShapeSnapshot.Interpolate(snapshots[fromOffset + hitShapeIndex], snapshots[toOffset + hitShapeIndex], alpha);
        }

        /// <summary>
        /// The shape's state for a query, worked out as LagCompensation.FetchHitShapePosAndRot does;
        /// false when the shape is disabled now, was disabled then, or is not in layerMask.
        /// </summary>
        static bool TryGetSnapshot(int maxSnapshots, int serverDivisor, bool doRewind, Tick srvTick, float alpha, LagCompContainer container, int index, int layerMask, out HitShapeSnapshot snapshot)
        {
            if (doRewind)
            {
                int count = container.HitShapes.Count;
                // Blends from the slot of the previous captured tick (srvTick - serverDivisor) to
                // that of srvTick, each scaled by the shape count: 32 slots, divisor 1, srvTick 5
                // and 2 shapes give offsets 8 and 10.
                int fromOffset = ((srvTick - serverDivisor) % maxSnapshots) * count;
                int toOffset = (srvTick % maxSnapshots) * count;
                snapshot = GetInterpolatedSnapshot(container.Snapshots, index, fromOffset, toOffset, alpha);
            }
            else
            {
                snapshot = container.CurrentSnapshots[index];
            }

            // Layer is a bit index into layerMask; the shape passes only when that bit is set in
            // the mask.
            int shapeLayer = 1 << snapshot.Layer;
            return container.HitShapes[index].UserHitShape.IsEnabled && snapshot.Enabled && (layerMask & shapeLayer) == shapeLayer;
        }

        static bool RaycastShape(in HitShapeSnapshot snapshot, Vector3 origin, Vector3 direction, float maxDistance, out NetHit hit)
        {
            hit = default;
            Vector3 dir = Vector3.Normalize(direction);
            Vector3 center = snapshot.Pos;
            float distance;
            Vector3 normal;

            if (snapshot.IsBox)
            {
                // The ray is taken into the box's own frame, where the box is axis aligned.
                Quaternion toLocal = Quaternion.Inverse(snapshot.Rot);
                Vector3 localOrigin = Vector3.Transform(origin - center, toLocal);
                Vector3 localDir = Vector3.Transform(dir, toLocal);
                Vector3 half = snapshot.BoxExtents / 2f;
                if (!IntersectRayAABox(localOrigin, localDir, -half, half, out distance, out normal))
                    return false;
                normal = Vector3.Transform(normal, snapshot.Rot);
            }
            else
            {
                // With a unit dir, |m + t·dir|² = r² becomes t² + 2bt + c = 0, with roots -b ±
                // √(b² − c); c > 0 means the origin is outside, and then b > 0 means the ray
                // points away.
                Vector3 m = origin - center;
                float b = Vector3.Dot(m, dir);
                float c = Vector3.Dot(m, m) - snapshot.Radius * snapshot.Radius;
                float discriminant = b * b - c;
                if (discriminant < 0f || (c > 0f && b > 0f))
                    return false;
                // An origin inside (c ≤ 0) gives a negative near root, clamped to 0 with normal
                // -dir. Example: origin (0,0,-5), centre 0, radius 1, dir (0,0,1): b = -5, c = 24,
                // distance 4, normal (0,0,-1).
                distance = Math.Max(0f, -b - MathF.Sqrt(discriminant));
                normal = c > 0f ? Vector3.Normalize(origin + dir * distance - center) : -dir;
            }

            if (distance > maxDistance)
                return false;

            hit = new NetHit { HitShape = snapshot.HitShape, Point = origin + dir * distance, Normal = normal, Distance = distance };
            return true;
        }

        static bool OverlapShape(in HitShapeSnapshot snapshot, Vector3 center, float radius)
        {
            Vector3 pos = snapshot.Pos;
            if (!snapshot.IsBox)
                return Vector3.Distance(center, pos) <= radius + snapshot.Radius;

            Vector3 localCenter = Vector3.Transform(center - pos, Quaternion.Inverse(snapshot.Rot));
            Vector3 half = snapshot.BoxExtents / 2f;
            return IntersectSphereAABox(localCenter, radius, -half, half);
        }

        public static bool Raycast(int maxSnapshots, int serverDivisor, bool doRewind, Tick srvTick, float alpha, LagCompContainer container, Vector3 origin, Vector3 direction, out NetHit hitData, float maxDistance, int layerMask)
        {
            hitData = default;
            bool hasHit = false;
            // Keeps the nearest hit; on equal distances the lower index stays, as the comparison
            // is strict.
            for (int i = 0; i < container.HitShapes.Count; i++)
            {
                if (TryGetSnapshot(maxSnapshots, serverDivisor, doRewind, srvTick, alpha, container, i, layerMask, out HitShapeSnapshot snapshot)
                    && RaycastShape(snapshot, origin, direction, maxDistance, out NetHit hit)
                    && (!hasHit || hit.Distance < hitData.Distance))
                {
                    hitData = hit;
                    hasHit = true;
                }
            }
            return hasHit;
        }

        public static bool Raycast(int maxSnapshots, int serverDivisor, bool doRewind, Tick srvTick, float alpha, LagCompContainer container, LagCompShape shape, Vector3 origin, Vector3 direction, out NetHit hitData, float maxDistance)
        {
            hitData = default;
            // A query on one named shape passes ~0 as the mask, so only the enabled flags can
            // exclude it.
            return TryGetSnapshot(maxSnapshots, serverDivisor, doRewind, srvTick, alpha, container, shape.Index, ~0, out HitShapeSnapshot snapshot)
                && RaycastShape(snapshot, origin, direction, maxDistance, out hitData);
        }

        public static void RaycastAll(int maxSnapshots, int serverDivisor, bool doRewind, Tick srvTick, float alpha, LagCompContainer container, Vector3 origin, Vector3 direction, List<NetHit> hits, float maxDistance, bool oneHitPerHitShapeContainer, int layerMask)
        {
            // With the flag set, only the container's nearest hit is added, through Raycast.
            if (oneHitPerHitShapeContainer)
            {
                if (Raycast(maxSnapshots, serverDivisor, doRewind, srvTick, alpha, container, origin, direction, out NetHit nearest, maxDistance, layerMask))
                    hits.Add(nearest);
                return;
            }

            for (int i = 0; i < container.HitShapes.Count; i++)
            {
                if (TryGetSnapshot(maxSnapshots, serverDivisor, doRewind, srvTick, alpha, container, i, layerMask, out HitShapeSnapshot snapshot)
                    && RaycastShape(snapshot, origin, direction, maxDistance, out NetHit hit))
                    hits.Add(hit);
            }
        }

        public static void OverlapSphere(int maxSnapshots, int serverDivisor, bool doRewind, Tick srvTick, float alpha, LagCompContainer container, Vector3 center, float radius, List<NetHit> hits, bool oneHitPerHitShapeContainer, int layerMask)
        {
            for (int i = 0; i < container.HitShapes.Count; i++)
            {
                if (TryGetSnapshot(maxSnapshots, serverDivisor, doRewind, srvTick, alpha, container, i, layerMask, out HitShapeSnapshot snapshot)
                    && OverlapShape(snapshot, center, radius))
                {
                    // An overlap reports the shape's position as Point; Normal and Distance stay
                    // zero.
                    hits.Add(new NetHit { HitShape = snapshot.HitShape, Point = snapshot.Pos });
                    // The flag stops at the first overlapping shape in index order, not the
                    // nearest.
                    if (oneHitPerHitShapeContainer)
                        return;
                }
            }
        }
    }
}
