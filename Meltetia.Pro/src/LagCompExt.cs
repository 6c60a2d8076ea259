using System.Numerics;

namespace Meltetia.Pro
{
    /// <summary>
    /// Matrix helpers in Unity's column sense: columns 0 to 2 are the rotated X, Y and Z axes times
    /// the scale and column 3 is the position. In System.Numerics' layout these are the rows.
    /// </summary>
    public static class LagCompExt
    {
        public static Matrix4x4 GetTRSMatrix(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Matrix4x4 m = Matrix4x4.CreateFromQuaternion(rot);
            m.M11 *= scale.X; m.M12 *= scale.X; m.M13 *= scale.X;
            m.M21 *= scale.Y; m.M22 *= scale.Y; m.M23 *= scale.Y;
            m.M31 *= scale.Z; m.M32 *= scale.Z; m.M33 *= scale.Z;
            m.Translation = pos;
            return m;
        }

        public static Vector3 MultiplyPoint3x4(this Matrix4x4 matrix, Vector3 point)
        {
            return Vector3.Transform(point, matrix);
        }

        public static Vector3 GetColumn3D(this Matrix4x4 matrix, int index)
        {
            Vector4 column = matrix.GetColumn4D(index);
            return new Vector3(column.X, column.Y, column.Z);
        }

        public static Vector4 GetColumn4D(this Matrix4x4 matrix, int index)
        {
            return index switch
            {
                0 => new Vector4(matrix.M11, matrix.M12, matrix.M13, matrix.M14),
                1 => new Vector4(matrix.M21, matrix.M22, matrix.M23, matrix.M24),
                2 => new Vector4(matrix.M31, matrix.M32, matrix.M33, matrix.M34),
                _ => new Vector4(matrix.M41, matrix.M42, matrix.M43, matrix.M44)
            };
        }
    }
}
