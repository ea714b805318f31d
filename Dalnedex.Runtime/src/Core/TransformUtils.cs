/*
 * Extension methods that split a Matrix4x4 into translation, per-axis scale and rotation; rotation
 * divides each column by its scale before converting.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
    public static class TransformUtils
    {
        public static Vector3 translation(this Matrix4x4 m) => m.GetColumn(3);

        /// <summary>
        /// Each component's magnitude comes from the diagonal, and the signs of x, y and z from the
        /// off-diagonal differences; the result is then normalized. The identity matrix gives w 1
        /// and x, y, z 0.
        /// </summary>
        public static Quaternion rotation(this Matrix4x4 m)
        {
            var scale = m.scale();
            var m00 = m[0, 0] / scale[0];
            var m01 = m[0, 1] / scale[1];
            var m02 = m[0, 2] / scale[2];

            var m10 = m[1, 0] / scale[0];
            var m11 = m[1, 1] / scale[1];
            var m12 = m[1, 2] / scale[2];

            var m20 = m[2, 0] / scale[0];
            var m21 = m[2, 1] / scale[1];
            var m22 = m[2, 2] / scale[2];

            Quaternion q;
            q.w = Mathf.Sqrt(Mathf.Max(0, 1 + m00 + m11 + m22)) / 2;
            q.x = Mathf.Sqrt(Mathf.Max(0, 1 + m00 - m11 - m22)) / 2;
            q.y = Mathf.Sqrt(Mathf.Max(0, 1 - m00 + m11 - m22)) / 2;
            q.z = Mathf.Sqrt(Mathf.Max(0, 1 - m00 - m11 + m22)) / 2;
            q.x *= Mathf.Sign(q.x * (m21 - m12));
            q.y *= Mathf.Sign(q.y * (m02 - m20));
            q.z *= Mathf.Sign(q.z * (m10 - m01));

            var norm = Mathf.Sqrt(q.w * q.w + q.x * q.x + q.y * q.y + q.z * q.z);

            q.w /= norm;
            q.x /= norm;
            q.y /= norm;
            q.z /= norm;

            return q;
        }

        /// <summary>
        /// Each axis scale is its column's length, e.g. a column (0,3,4) gives 5; the length is
        /// never negative, so a mirrored axis still reports positive scale.
        /// </summary>
        public static Vector3 scale(this Matrix4x4 m) => new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
    }
}
