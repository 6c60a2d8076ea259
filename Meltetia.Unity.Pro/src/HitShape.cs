/*
 * Lets a GameObject act as one box or sphere for lag-compensated hit tests, with Unity values
 * converted to System.Numerics for the Meltetia.Pro core through IHitShape. The constructor pairs
 * each component with its own LagCompShape, and Sandbox and Container stay unset until a
 * HitShapeContainer's NetworkStart fills them in. Raycast and Raycast2D pass the query to that
 * LagCompShape and turn the resulting NetHit back into a Unity hit struct. Reset fits the box to
 * the object's renderers, and OnDrawGizmos draws the shape.
 */
using UnityEngine;
using Meltetia.Pro;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using System.Runtime.CompilerServices;

namespace Meltetia.Unity.Pro
{
    [AddComponentMenu("Meltetia/HitShape")]
    public class HitShape : MonoBehaviour, IHitShape
    {
        /// <summary>
        /// Picks which of Size (box) or Radius (sphere) applies; both are offset from the transform
        /// by Center.
        /// </summary>
        public HitShapeType Shape;

        public Vector3 Center = Vector3.zero;
        public Vector3 Size = Vector3.one;
        public float Radius = 0.5f;



        //---

        public NetworkSandbox Sandbox { get; internal set; }
        public LagCompShape LagCompShape { get; internal set; }
        public HitShapeContainer Container { get; internal set; }
        /// <summary>
        /// Forwards to the paired LagCompShape, so it reads whatever index the core gave that
        /// shape.
        /// </summary>
        public int Index { get => LagCompShape.Index; }

        HitShapeType IHitShape.Shape { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Shape; }
        System.Numerics.Vector3 IHitShape.Size { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => MeltetiaUnityUtils.ToNumerics(Size); }
        System.Numerics.Vector3 IHitShape.Center { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => MeltetiaUnityUtils.ToNumerics(Center); }
        float IHitShape.Radius { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Radius; }
        /// <summary>
        /// Center is local, so TransformPoint applies position, rotation and scale; with Center
        /// (0,1,0) and the object at (5,0,0) unrotated and unscaled, this gives (5,1,0).
        /// </summary>
        System.Numerics.Vector3 IHitShape.GlobalCenter { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => MeltetiaUnityUtils.ToNumerics(transform.TransformPoint(Center)); }
        System.Numerics.Vector3 IHitShape.GlobalPosition { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => MeltetiaUnityUtils.ToNumerics(transform.position); }
        System.Numerics.Quaternion IHitShape.GlobalRotation { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => MeltetiaUnityUtils.ToNumerics(transform.rotation); }
        bool IHitShape.IsEnabled { get => enabled; }
        int IHitShape.Layer { get => gameObject.layer; }



        //---



        public HitShape()
        {
            // Created here rather than at network start, so LagCompShape is already set when a
            // container collects it.
            LagCompShape = new LagCompShape(this);
        }


        /// <summary>
        /// Gives the axis-aligned box around a sphere; pos (1,2,3) with radius 0.5 gives min
        /// (0.5,1.5,2.5) and max (1.5,2.5,3.5).
        /// </summary>
        private static Bounds BoundsFromSphere(Vector3 pos, float radius)
        {
            Bounds bounds = new Bounds();
            bounds.min = new Vector3(pos.x - radius, pos.y - radius, pos.z - radius);
            bounds.max = new Vector3(pos.x + radius, pos.y + radius, pos.z + radius);
            return bounds;
        }

        public bool Raycast(Vector3 origin, Vector3 direction, out LagCompHit hitData, NetworkPlayer inputSource, float maxDistance = Mathf.Infinity, bool includeInputSource = false)
        {
            // The cast runs on the shared lag-compensation data, so the hit may belong to another
            // shape; the result is built from hit.HitShape, not from this.
            if (LagCompShape.Raycast(MeltetiaUnityUtils.ToNumerics(origin), MeltetiaUnityUtils.ToNumerics(direction), out NetHit hit, inputSource, maxDistance, includeInputSource))
            {
                HitShape shape = hit.HitShape.UserHitShape as HitShape;

                hitData = new LagCompHit()
                {
                    Type = NetHitType.Meltetia,
                    GameObject = shape.gameObject,
                    HitShape = shape,
                    Point = MeltetiaUnityUtils.FromNumerics(hit.Point),
                    Normal = MeltetiaUnityUtils.FromNumerics(hit.Normal),
                    Distance = hit.Distance
                };

                return true;
            }

            // On a miss the out value is a default struct whose reference fields are null.
            hitData = new LagCompHit();
            return false;
        }

        public bool Raycast2D(Vector3 origin, Vector3 direction, out LagCompHit2D hitData, NetworkPlayer inputSource, float maxDistance = Mathf.Infinity, bool includeInputSource = false)
        {
            // Origin and direction get z set to 0, so the cast runs in the XY plane whatever z the
            // caller passes.
            if (LagCompShape.Raycast(new System.Numerics.Vector3(origin.x, origin.y, 0), new System.Numerics.Vector3(direction.x, direction.y, 0), out NetHit hit, inputSource, maxDistance, includeInputSource))
            {
                HitShape shape = hit.HitShape.UserHitShape as HitShape;

                // Built the same way as in Raycast, but Point and Normal are stored into the 2D
                // fields.
                hitData = new LagCompHit2D()
                {
                    Type = NetHitType.Meltetia,
                    GameObject = shape.gameObject,
                    HitShape = shape,
                    Point = MeltetiaUnityUtils.FromNumerics(hit.Point),
                    Normal = MeltetiaUnityUtils.FromNumerics(hit.Normal),
                    Distance = hit.Distance
                };

                return true;
            }

            hitData = new LagCompHit2D();
            return false;
        }


        /// <summary>
        /// Unity calls Reset when the component is added or reset from the inspector.
        /// </summary>
        void Reset()
        {
            // Refits only while both fields hold their defaults, so a box already edited by hand
            // is left alone.
            if(Size == Vector3.one && Center == Vector3.zero)
            {
                // The bounds start from the first renderer's, so they cover the renderers alone;
                // with no renderer they stay a zero-size box at the pivot.
                Renderer[] renderers = GetComponents<Renderer>();
                var bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds(transform.position, Vector3.zero);

                foreach(Renderer renderer in renderers)
                {
                    bounds.Encapsulate(renderer.bounds);
                }

                // Renderer bounds are world-space boxes, so Size takes their world extent, while
                // Center is converted back into local space.
                Size = bounds.size;
                Center = transform.InverseTransformPoint(bounds.center);

                // With no renderer the bounds are zero-size, so this falls back to a unit box.
                if(Size == Vector3.zero)
                {
                    Size = Vector3.one;
                }
            }
        }


        void OnDrawGizmos()
        {
            // Drawing is skipped only when a sandbox is assigned and hidden; with no sandbox yet,
            // as in edit mode, the shape is still drawn.
            if (Sandbox && !Sandbox.IsVisible)
            {
                return;
            }

            Gizmos.color = Color.red;
            // The scale is fixed at one, so Size and Radius are drawn as given and the transform's
            // scale is not applied.
            Gizmos.matrix = Matrix4x4.TRS(transform.TransformPoint(Center), transform.rotation, Vector3.one);

            // Any value other than Box is drawn as a sphere.
            if (Shape == HitShapeType.Box)
            {
                Gizmos.DrawWireCube(Vector3.zero, Size);
            }
            else
            {
                Gizmos.DrawWireSphere(Vector3.zero, Radius);
            }

        }


    }
}
