using System.Numerics;

namespace Meltetia.Pro
{
    /// <summary>
    /// The values of a user hit shape as LagCompShape.LoadHitShapeState read them.
    /// </summary>
    internal struct HitShapeState
    {
        public HitShapeType Shape;
        public Vector3 Size;
        public Vector3 Center;
        public float Radius;
        public Vector3 GlobalCenter;
        public Vector3 GlobalPosition;
        public Quaternion GlobalRotation;
        public bool IsEnabled;
        public int Layer;
    }
}
