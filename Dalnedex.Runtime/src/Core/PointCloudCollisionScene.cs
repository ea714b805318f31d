/*
 * Registers every point cloud streamer and mesh collider found in the scene with the shared
 * interference engine, then each frame pushes their poses, runs the engine and sets each
 * collider's intersection state. Start imports clouds, imports meshes, switches on a query for
 * each cloud and imported mesh pair, then sends resolution and threshold, so all queries exist
 * before the first Update.
 */
namespace Dalnedex.Runtime.Core
{
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;

	public class PointCloudCollisionScene : MonoBehaviour
	{
		[SerializeField]
		[Tooltip("Clash detection precision in meters")]
		private float m_resolution = 0.1f;

		[SerializeField]
		[Tooltip("Minimum of points intersected before triggering collision event")]
		private int m_minPointIntersected = 2;

		/// <summary>
		/// Filled only in Start, so objects added to the scene later are not tracked.
		/// </summary>
		private List<PointCloudStreamer> m_pointClouds;
		private	List<PointCloudMeshCollider> m_meshColliders;



		private void Start()
		{
			this.m_pointClouds = FindObjectsOfType<PointCloudStreamer>().ToList();
			// Only objects with a MeshFilter are kept, and this same list drives the pose and
			// state updates every frame.
			this.m_meshColliders = FindObjectsOfType<PointCloudMeshCollider>().Where(p_collider => p_collider.Valid()).ToList();


			// Init scene (don't import invalid entries)
			foreach(PointCloudStreamer l_cloud in this.m_pointClouds)
			{
				PointCloudStreamer l_pointCloud = l_cloud.GetComponent<PointCloudStreamer>();
				InterferenceSceneManager.Instance.ImportPointCloud(l_pointCloud, l_cloud);
			}

			List<PointCloudMeshCollider> l_validMesh = new List<PointCloudMeshCollider>();
			foreach(PointCloudMeshCollider l_collider in this.m_meshColliders)
			{
				if(InterferenceSceneManager.Instance.ImportMesh(l_collider))
				{
					l_validMesh.Add(l_collider);
				}
				else
				{
					Debug.LogWarning("Read/write is disabled for " + l_collider.name + ". Collisions will not work on this mesh.");
				}
			}

			// Setup queries
			foreach(PointCloudStreamer l_cloud in this.m_pointClouds)
			{
				foreach(PointCloudMeshCollider l_collider in l_validMesh)
				{
					// A query is switched on for every pair, so two clouds and three imported
					// meshes give six queries.
					InterferenceSceneManager.Instance.SetIntersectionQuery(l_cloud, l_collider, true);
				}
			}

			UpdateParams();
		}

		void UpdateParams()
		{
			InterferenceSceneManager.Instance.UpdateParams(this.m_resolution, this.m_minPointIntersected);
		}

		void OnValidate()
		{
			UpdateParams();
		}


		private void Update()
		{
			foreach(PointCloudMeshCollider l_collider in this.m_meshColliders)
			{
				Transform l_transform = l_collider.gameObject.transform;
				Vector3 l_position = l_transform.position;
				Quaternion l_rotation = l_collider.transform.rotation;
				InterferenceSceneManager.Instance.SetMeshPosition(l_collider, l_position, l_rotation);
			}

			foreach(PointCloudStreamer l_cloud in this.m_pointClouds)
			{			
				Transform l_transform = l_cloud.transform;
				Vector3 l_position = l_transform.position;
				Quaternion l_rotation = l_transform.rotation;
				InterferenceSceneManager.Instance.SetOctreePosition(l_cloud, l_position, l_rotation);
			}

			// Runs after all poses are sent, so the results read below reflect this frame's
			// positions.
			InterferenceSceneManager.Instance.Update();

			// Update collider state
			foreach(PointCloudMeshCollider l_meshCollider in this.m_meshColliders)
			{
				bool l_isIntersected = false;

				foreach(PointCloudStreamer l_cloud in this.m_pointClouds)
				{					
					// A mesh counts as intersected if any cloud touches it: false from one cloud
					// and true from another gives true.
					l_isIntersected |= InterferenceSceneManager.Instance.IsIntersected(l_cloud, l_meshCollider);
				}

				l_meshCollider.SetIntersection(l_isIntersected);
			}
		}
	}
}
