using System.Collections.Generic;
using System.Numerics;

namespace Meltetia.Pro
{
    /// <summary>
    /// What lag compensation reads from a user container of hit shapes; BoundsSize is written back
    /// when the bounds are recalculated.
    /// </summary>
    public interface IHitShapeContainer
    {
        List<LagCompShape> Shapes { get; }
        bool IsEnabled { get; }
        int Layer { get; }
        bool RecalculateBounds { get; }
        Vector3 GlobalPosition { get; }
        Vector3 BoundsSize { get; set; }
    }
}
