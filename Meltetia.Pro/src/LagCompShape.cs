/*
 * Wraps a user IHitShape as one shape of a LagCompContainer and turns its current transform into
 * world-space bounds. Init binds the engine, the owning container and the index after
 * construction; until then Index is -1 and Container is unset, which Raycast relies on.
 * LoadHitShapeState copies the user shape's properties into HitShapeState. CaptureState builds a
 * HitShapeSnapshot with bounds and matrix, and GetBounds computes the same bounds without a
 * snapshot; both go through CalcBounds.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Meltetia.Pro
{
    public class LagCompShape
    {
        public MeltetiaEngine Sandbox { get; internal set; }
        public LagCompContainer Container { get; internal set; }
        public IHitShape UserHitShape { get; internal set; }
        /// <summary>
        /// Plain copy of the user shape's properties, filled by LoadHitShapeState.
        /// </summary>
        internal HitShapeState HitShapeState;

        public int Index { get; internal set; } = -1;

        public LagCompShape(IHitShape hitShape)
        {
            UserHitShape = hitShape;
        }

        internal void Init(MeltetiaEngine engine, LagCompContainer container, int index)
        {
            Sandbox = engine;
            Container = container;
            Index = index;
        }

        internal void LoadHitShapeState()
        {
            HitShapeState.Shape = UserHitShape.Shape;
            HitShapeState.Size = UserHitShape.Size;
            HitShapeState.Center = UserHitShape.Center;
            HitShapeState.Radius = UserHitShape.Radius;
            HitShapeState.GlobalCenter = UserHitShape.GlobalCenter;
            HitShapeState.GlobalPosition = UserHitShape.GlobalPosition;
            HitShapeState.GlobalRotation = UserHitShape.GlobalRotation;
            HitShapeState.IsEnabled = UserHitShape.IsEnabled;
            HitShapeState.Layer = UserHitShape.Layer;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal HitShapeSnapshot CaptureState()
        {
            // Each property is read from the user shape once; the bounds and matrix use
            // GlobalCenter and GlobalRotation, while Center stores the local value.
            Vector3 pos = UserHitShape.GlobalCenter;
            HitShapeType type = UserHitShape.Shape;
            Quaternion rot = UserHitShape.GlobalRotation;

            HitShapeSnapshot cSnap = new HitShapeSnapshot
            {
                HitShape = this,
                Layer = UserHitShape.Layer,
                Enabled = UserHitShape.IsEnabled,
                BoxExtents = UserHitShape.Size,
                Center = UserHitShape.Center,
                Radius = UserHitShape.Radius,
                IsBox = type == HitShapeType.Box
            };

            // Unit scale, because the box size enters through the size argument of CalcBounds, not
            // through the matrix.
            Matrix4x4 matrix = LagCompExt.GetTRSMatrix(pos, rot, Vector3.One);
            MeltetiaBounds bounds = CalcBounds(matrix, pos, type, cSnap.Radius, cSnap.BoxExtents);

            cSnap.Bounds = bounds;
            cSnap.BoundsSize = bounds.Size;
            cSnap.LocalToWorldMatrix = matrix;


            return cSnap;
        }

        internal Vector3 GetPosition()
        {
            return UserHitShape.GlobalPosition;
        }

        /// <summary>
        /// Example: pos (1, 0, 0) and radius 0.5 give min (0.5, -0.5, -0.5) and max (1.5, 0.5,
        /// 0.5).
        /// </summary>
        private static MeltetiaBounds BoundsFromSphere(Vector3 pos, float radius)
        {
            return new MeltetiaBounds
            {
                Min = new Vector3(pos.X - radius, pos.Y - radius, pos.Z - radius),
                Max = new Vector3(pos.X + radius, pos.Y + radius, pos.Z + radius)
            };
        }

        public MeltetiaBounds GetBounds()
        {
            Vector3 pos = UserHitShape.GlobalCenter;
            HitShapeType type = UserHitShape.Shape;


            Matrix4x4 matrix = LagCompExt.GetTRSMatrix(pos, UserHitShape.GlobalRotation, Vector3.One);
            return CalcBounds(matrix, pos, type, UserHitShape.Radius, UserHitShape.Size);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static MeltetiaBounds CalcBounds(Matrix4x4 matrix, Vector3 pos, HitShapeType type, float radius,
            Vector3 size)
        {
            // Spheres skip the matrix, since rotation does not change a sphere's box.
            if (type == HitShapeType.Sphere)
            {
                return BoundsFromSphere(pos, radius);
            }

            // Box: a box of the given size around the origin is moved into world space corner by
            // corner, and the result grows from a point at pos until it encloses all eight
            // corners. A box rotated 45° about Y therefore gets a wider X and Z span than its
            // unrotated size.
            var extents = new MeltetiaBounds(Vector3.Zero, size);
            var bounds = new MeltetiaBounds(pos, Vector3.Zero);

            Vector3 min = extents.Min;
            Vector3 max = extents.Max;

            bounds.Encapsulate(matrix.MultiplyPoint3x4(min));
            bounds.Encapsulate(matrix.MultiplyPoint3x4(max));
            bounds.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(min.X, min.Y, max.Z)));
            bounds.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(min.X, max.Y, min.Z)));
            bounds.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(max.X, min.Y, min.Z)));
            bounds.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(min.X, max.Y, max.Z)));
            bounds.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(max.X, min.Y, max.Z)));
            bounds.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(max.X, max.Y, min.Z)));

            return bounds;
        }

        /// <summary>
        /// Raycast all hitshapes within this container
        /// </summary>
        public bool Raycast(Vector3 origin, Vector3 direction, out NetHit hitData, NetworkPlayer inputSource,
            float maxDistance = float.PositiveInfinity, bool includeInputSource = false)
        {
            // Delegates to the container's LagCompensation, passing this shape and every argument
            // through unchanged.
            return Container.LagCompensation.Raycast(this, origin, direction, out hitData, inputSource, maxDistance,
                includeInputSource);
        }
    }
}
