// Stands in for UnityEngine.Mathf: the float helpers the project calls (only float Clamp: it is called
// with a ulong, which must bind to the float overload).
using System;

namespace UnityEngine
{
    public struct Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Max(float a, float b) => a > b ? a : b;
        /// <summary>1 when f is positive or zero, -1 otherwise (Unity's rule).</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
    }
}
