/*
 * Tints this object's material with color while the linked PointCloudMeshCollider reports an
 * intersection, and restores the original colour when it ends. It subscribes in Start and
 * unsubscribes in OnDisable.
 */
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
    public class MeshColliderRenderer : MonoBehaviour 
    {
        public Color32 color;
        public PointCloudMeshCollider meshCollider;
        private Color32 cachedColor;
        private Material cachedMaterial;

        void Start () 
        {
            meshCollider.IntersectTriggerOn += new PointCloudMeshCollider.IntersectTriggerOnEvent(TriggerOn);
            meshCollider.IntersectTriggerOff += new PointCloudMeshCollider.IntersectTriggerOffEvent(TriggerOff);
            // Renderer.material gives this renderer its own material instance, so shared materials
            // stay untinted. The colour read here is what TriggerOff restores.
            cachedMaterial = GetComponent<Renderer>().material;
            cachedColor = cachedMaterial.color;
        }

        void OnDisable()
        {
            // Removing a newly built delegate works because delegates for the same method and
            // target compare equal.
            meshCollider.IntersectTriggerOn -= new PointCloudMeshCollider.IntersectTriggerOnEvent(TriggerOn);
            meshCollider.IntersectTriggerOff -= new PointCloudMeshCollider.IntersectTriggerOffEvent(TriggerOff);
        }

        void TriggerOn()
        {
            cachedMaterial.color = color;
        }

        void TriggerOff()
        {
            cachedMaterial.color = cachedColor;
        }
    }

}
