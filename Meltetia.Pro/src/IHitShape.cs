using System.Numerics;

namespace Meltetia.Pro
{
    /// <summary>
    /// What lag compensation reads from one user hit shape, in world space where named Global.
    /// </summary>
    public interface IHitShape
    {
        HitShapeType Shape { get; }
        Vector3 Size { get; }
        Vector3 Center { get; }
        float Radius { get; }
        Vector3 GlobalCenter { get; }
        Vector3 GlobalPosition { get; }
        Quaternion GlobalRotation { get; }
        bool IsEnabled { get; }
        int Layer { get; }
    }
}
