/*
 * Names the two kinds of hit shape, a box or a sphere, that the queries tell apart.
 */
namespace Meltetia.Pro
{
    public enum HitShapeType
    {
        Box,
        Sphere
    }
}
