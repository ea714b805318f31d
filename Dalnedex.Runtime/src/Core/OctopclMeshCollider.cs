/*
 * Wraps a MeshFilter for intersection tests, giving its shared mesh, world scale and instance ID
 * as an identifier. SetIntersection records whether the mesh intersects and raises an event only
 * when that state changes.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core {
    [AddComponentMenu("")]
    public class OctopclMeshCollider : MonoBehaviour {
        [ShowOnly]
        public bool intersects = false;

        public delegate void IntersectTriggerOnEvent();
        public event IntersectTriggerOnEvent IntersectTriggerOn;

        public delegate void IntersectTriggerOffEvent();
        public event IntersectTriggerOffEvent IntersectTriggerOff;

        public bool Valid() {
            if (GetComponent<MeshFilter>() == null) return false;
            return true;
        }

        public int MeshUID() {
            return gameObject.GetInstanceID();
        }

        /// <summary>
        /// Returns null when there is no MeshFilter.
        /// </summary>
        public Mesh Mesh() {
            if (Valid()) return GetComponent<MeshFilter>().sharedMesh;
            return null;
        }

        public Vector3 Scale() {
            if (Valid()) return gameObject.transform.lossyScale;
            // Without a MeshFilter the scale falls back to one on every axis.
            return Vector3.one;
        }

        /// <summary>
        /// Events fire only on a change. Passing the current value again does nothing, and a
        /// listener can be null.
        /// </summary>
        public void SetIntersection(bool on) {
            if (!on && intersects) {
                intersects = on;
                if (IntersectTriggerOff != null) IntersectTriggerOff();
            }

            if (on && !intersects) {
                intersects = on;
                if (IntersectTriggerOn != null) IntersectTriggerOn();
            }
        }
    }
}
