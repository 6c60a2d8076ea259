using System.Numerics;

namespace Meltetia.Pro
{
    /// <summary>
    /// A hit on a lag-compensated shape: the shape, where the query met it, the surface normal
    /// there and the distance from the query's origin.
    /// </summary>
    public struct NetHit
    {
        public LagCompShape HitShape;
        public Vector3 Point;
        public Vector3 Normal;
        public float Distance;
    }

    /// <summary>
    /// Which kind of object a query hit: a Unity collider or a Meltetia HitShape.
    /// </summary>
    public enum NetHitType
    {
        Unity,
        Meltetia
    }
}
