// Stands in for UnityEngine.Bounds, UnityEngine.Plane and UnityEngine.Ray, with Unity's definitions
// (Plane keeps a unit normal and distance d with n·x + d = 0; Ray keeps a unit direction).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds
    {
        Vector3 m_Center;
        Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

        public Vector3 center => m_Center;
        public Vector3 size => m_Extents * 2f;
        public Vector3 extents => m_Extents;
        public Vector3 min => m_Center - m_Extents;
        public Vector3 max => m_Center + m_Extents;

        public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
    }

    public struct Ray
    {
        Vector3 m_Origin;
        Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = Vector3.Normalized(direction); }

        public Vector3 origin => m_Origin;
        public Vector3 direction => m_Direction;
        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;

        public override string ToString() => $"Origin: {m_Origin}, Dir: {m_Direction}";
    }

    public struct Plane
    {
        Vector3 m_Normal;
        float m_Distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = Vector3.Normalized(inNormal);
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        public Vector3 normal => m_Normal;
        public float distance => m_Distance;

        public Vector3 ClosestPointOnPlane(Vector3 point) =>
            point - m_Normal * (Vector3.Dot(m_Normal, point) + m_Distance);

        /// <summary>False when the ray is parallel to the plane or points away from it (enter then holds
        /// the negative distance, or 0 when parallel).</summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, m_Normal);
            float ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Math.Abs(vdot) < 1E-06f)
            {
                enter = 0f;
                return false;
            }
            enter = ndot / vdot;
            return enter > 0f;
        }

        public override string ToString() => $"(normal:{m_Normal}, distance:{m_Distance:F2})";
    }
}
