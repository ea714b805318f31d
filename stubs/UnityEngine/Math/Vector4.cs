// Stands in for UnityEngine.Vector4: four public floats, magnitude and the Vector3 conversions.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's fuller Vector4, only magnitude and the Vector3 conversions exist here.
    /// </summary>
    [Serializable]
    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z + w * w);

        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
    }
}
