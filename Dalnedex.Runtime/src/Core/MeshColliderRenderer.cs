/*
 * Tints this object's material with color while the linked PointCloudMeshCollider reports an
 * intersection, and restores the original colour when it ends. It subscribes in OnEnable and
 * unsubscribes in OnDisable; its own material instance is destroyed with it.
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

        void OnEnable()
        {
            meshCollider.IntersectTriggerOn += new PointCloudMeshCollider.IntersectTriggerOnEvent(TriggerOn);
            meshCollider.IntersectTriggerOff += new PointCloudMeshCollider.IntersectTriggerOffEvent(TriggerOff);
        }

        void Start () 
        {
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

        void OnDestroy()
        {
            Destroy(cachedMaterial);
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
