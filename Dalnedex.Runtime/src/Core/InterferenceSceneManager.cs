/*
 * Wraps a native interference scene manager in a lazily created singleton, turning Unity meshes,
 * point cloud streamers and poses into native calls keyed by integer ids. Meshes and clouds are
 * imported once, intersection queries are switched on per pair, poses are set, update runs the
 * engine, and is_intersected reads the result for one pair. Mesh ids come from MeshUID and cloud
 * ids from PointCloudUID, so each object must give the same id on every call.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
	internal class InterferenceSceneManager
	{
		private static InterferenceSceneManager s_instance;
		public static InterferenceSceneManager Instance
		{
			get
			{
				// Created on first access to Instance; creating it also creates the native
				// manager.
				if(s_instance == null)
				{
					s_instance = new InterferenceSceneManager();
				}
				return s_instance;
			}
		}


		private readonly System.IntPtr m_manager;


		private InterferenceSceneManager()
		{
			this.m_manager = InterferenceScene.create_scene_manager();
		}

		/// <summary>
		/// The native manager is released here, when this object is finalized.
		/// </summary>
		~InterferenceSceneManager()
		{
			InterferenceScene.delete_scene_manager(this.m_manager);
		}

		public void UpdateParams(float p_resolution, int p_minPointIntersected)
		{
			// Parameters are sent only when the native handle is non-zero.
			if(this.m_manager != System.IntPtr.Zero)
			{
				InterferenceScene.set_params(this.m_manager, p_resolution, p_minPointIntersected);
			}
		}

		void AddOctree(int p_uid, System.IntPtr p_octreeManager)
		{
			InterferenceScene.add_octree(this.m_manager, p_uid, p_octreeManager);
		}

		void AddOctreeServer(int p_uid, string p_pathToDb)
		{
			InterferenceScene.add_octree_server(this.m_manager, p_uid, p_pathToDb);
		}

		public bool ImportMesh(PointCloudMeshCollider p_meshCollider)
		{
			int l_uid = p_meshCollider.MeshUID();
			Mesh l_mesh = p_meshCollider.Mesh();
			Vector3 l_scale = p_meshCollider.Scale();

			// Meshes whose data is not CPU-readable are rejected before any pinning, and the
			// caller then logs a warning.
			if(l_mesh == null || !l_mesh.isReadable) return false;

			// Pinned so the garbage collector cannot move the arrays while native code reads them;
			// both pins are freed right after add_mesh returns, so the addresses hold only during
			// that call.
			GCHandle l_positionPin = GCHandle.Alloc(l_mesh.vertices, GCHandleType.Pinned);
			GCHandle l_indexPin = GCHandle.Alloc(l_mesh.triangles, GCHandleType.Pinned);

            InterferenceScene.add_mesh(
				this.m_manager
				, l_uid
				, l_mesh.vertexCount
				, l_positionPin.AddrOfPinnedObject()
				, l_mesh.triangles.Length / 3
				, l_indexPin.AddrOfPinnedObject()
				, l_scale.x
				, l_scale.y
				, l_scale.z
				);

			l_positionPin.Free();
			l_indexPin.Free();

			return true;
		}

		public bool ImportPointCloud(OctopclAbstractTree p_tree, PointCloudStreamer p_pointCloud)
		{
			if(p_tree == null) return false;

			int l_uid = p_pointCloud.PointCloudUID();
			{
				// Only a PointCloudStreamer is registered, through its file path; any other tree
				// returns false and adds nothing.
				PointCloudStreamer l_streamer = p_tree as PointCloudStreamer;
				if(l_streamer != null)
				{
					this.AddOctreeServer(l_uid, l_streamer.FilePath);
					return true;
				}
			}

			return false;
		}

		public void Update()
		{
			InterferenceScene.update(this.m_manager);
		}

		public void SetMeshPosition(PointCloudMeshCollider p_collider, Vector3 p_position, Quaternion p_rotation)
		{
			// The rotation is sent as its raw x, y, z, w quaternion components.
			InterferenceScene.set_mesh_position(this.m_manager, p_collider.MeshUID(), p_position.x, p_position.y, p_position.z, p_rotation.x, p_rotation.y, p_rotation.z, p_rotation.w);
		}

		public void SetOctreePosition(PointCloudStreamer p_pcl, Vector3 p_position, Quaternion p_rotation)
		{
			InterferenceScene.set_octree_position(this.m_manager, p_pcl.PointCloudUID(), p_position.x, p_position.y, p_position.z, p_rotation.x, p_rotation.y, p_rotation.z, p_rotation.w);
		}

		public void SetIntersectionQuery(PointCloudStreamer p_pointCloud, PointCloudMeshCollider p_meshCollider, bool p_on)
		{
			InterferenceScene.set_intersection_query(this.m_manager, p_pointCloud.PointCloudUID(), p_meshCollider.MeshUID(), p_on);
		}

		public bool IsIntersected(PointCloudStreamer p_pointCloud, PointCloudMeshCollider p_meshCollider)
		{
			return InterferenceScene.is_intersected(this.m_manager, p_pointCloud.PointCloudUID(), p_meshCollider.MeshUID());
		}
	}
}
