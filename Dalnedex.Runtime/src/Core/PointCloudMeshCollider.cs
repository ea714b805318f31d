/*
 * Marks a mesh object for point cloud clash detection, supplying the mesh, scale and id the engine
 * import needs and turning a per-frame intersection flag into on and off events.
 */
namespace Dalnedex.Runtime.Core
{
	using UnityEngine;

	public class PointCloudMeshCollider : MonoBehaviour
	{
		public delegate void IntersectTriggerOnEvent();
		public delegate void IntersectTriggerOffEvent();
		public event IntersectTriggerOnEvent IntersectTriggerOn;
		public event IntersectTriggerOffEvent IntersectTriggerOff;
		[ShowOnly]
		public bool intersects = false;


		public bool Valid()
		{
			// Check for mesh to collide
			if(GetComponent<MeshFilter>() == null) return false;

			// Valid mesh to collide
			return true;
		}


		public int MeshUID()
		{
			// The game object instance id is the mesh key for every engine call.
			return this.gameObject.GetInstanceID();
		}

		public Mesh Mesh()
		{
			return this.Valid() ? this.GetComponent<MeshFilter>().sharedMesh : null;
		}

		public Vector3 Scale()
		{
			return this.Valid() ? this.gameObject.transform.lossyScale : Vector3.one;
		}

		public void SetIntersection(bool on)
		{
			// Events fire only on a change: repeated true calls raise IntersectTriggerOn once, and
			// the next false raises IntersectTriggerOff.
			if(!on && this.intersects)
			{
				this.intersects = on;
				if(IntersectTriggerOff != null)
					IntersectTriggerOff();
			}
			if(on && !this.intersects)
			{
				this.intersects = on;
				if(IntersectTriggerOn != null)
					IntersectTriggerOn();
			}
		}
	}
}
