// Stands in for UnityEngine.Vector2: two public float fields.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public override string ToString() => $"({x:F2}, {y:F2})";
    }
}
