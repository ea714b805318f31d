// Stands in for UnityEngine.Transform: local position/rotation/scale, the parent/children hierarchy
// and the world-space values and matrices derived from them (world = parent world * TRS(local)).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [SerializeField] internal Vector3 m_LocalPosition = Vector3.zero;
        [SerializeField] internal Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        /// <summary>
        /// Unlike Unity, where localEulerAngles can also be read, this stub gives it only a setter,
        /// which stores the converted rotation.
        /// </summary>
        public Vector3 localEulerAngles { set => m_LocalRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_parent == null ? m_LocalPosition : m_parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        /// <summary>
        /// Unlike Unity, where rotation can also be set, this stub only reads it, so world rotation
        /// changes go through localRotation or the parent setter.
        /// </summary>
        public Quaternion rotation => m_parent == null ? m_LocalRotation : m_parent.rotation * m_LocalRotation;

        /// <summary>The world scale read off the diagonal of inverse(rotation) * world rotation-scale
        /// matrix: exact unless a parent is both rotated and non-uniformly scaled.</summary>
        public Vector3 lossyScale
        {
            get
            {
                Matrix4x4 m = LocalToWorld();
                Quaternion inv = Quaternion.Inverse(rotation);
                Vector3 c0 = inv * (Vector3)m.GetColumn(0), c1 = inv * (Vector3)m.GetColumn(1), c2 = inv * (Vector3)m.GetColumn(2);
                return new Vector3(c0.x, c1.y, c2.z);
            }
        }

        /// <summary>
        /// Unlike Unity, where up can also be set, this stub only reads it.
        /// </summary>
        public Vector3 up => rotation * Vector3.up;

        /// <summary>Setting keeps the world pose (SetParent(p, true)).</summary>
        public Transform parent
        {
            get => m_parent;
            set
            {
                Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
                SetParentRaw(value);
                SetWorldPose(pos, rot, scale);
            }
        }

        public Matrix4x4 worldToLocalMatrix => LocalToWorld().inverse;

        internal Matrix4x4 LocalToWorld()
        {
            Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            return m_parent == null ? local : m_parent.LocalToWorld() * local;
        }

        public Vector3 TransformPoint(Vector3 position) => LocalToWorld().MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        /// <summary>The direct child with that name; a path "a/b" descends through children.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in current.m_children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        internal void SetParentRaw(Transform p)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
        }

        internal void SetWorldPose(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            if (m_parent == null)
            {
                m_LocalPosition = pos; m_LocalRotation = rot; m_LocalScale = scale;
                return;
            }
            m_LocalRotation = Quaternion.Inverse(m_parent.rotation) * rot;
            Vector3 ps = m_parent.lossyScale;
            m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            m_LocalPosition = m_parent.InverseTransformPoint(pos);
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }
}
