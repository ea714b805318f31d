/*
 * Measures distances from a streamed point cloud to mesh geometry or to a second cloud through
 * native manager handles, then turns on distance coloring and returns min, max, mean and variance.
 * Each full ComputeDistance creates a manager, registers the inputs with the Set helpers,
 * initialises the manager with a grid size, and runs the distance pass with the clouds' world
 * position and rotation. It then reads the statistics into a Report and deletes the manager, as it
 * does before each exception it throws once the manager exists. The cloud must already hold a
 * nonzero Manager handle and a PointCloudFields component, or an exception is thrown. The short
 * overloads forward to the full ones and discard the report.
 */
using Dalnedex.Runtime.Core;
using UnityEngine;
using UnityEditor;
using System.Runtime.InteropServices;

namespace VeldaRa.Core
{
    public static class PointCloudDistance
    {
        /// <summary> Populate Cloud2Mesh manager with all GameObjects' renderer geometries</summary>
        private static void SetMeshes(System.IntPtr p_manager, GameObject p_meshRoot)
        {
            // Collects MeshFilters on the root and its active descendants; the manager is cleared
            // before the loop adds each one.
            var l_meshlist = p_meshRoot.GetComponentsInChildren<MeshFilter>();
            Cloud2MeshTool.clear(p_manager);
            foreach (var l_meshFilter in l_meshlist)
            {
                Mesh l_mesh = l_meshFilter.sharedMesh;

                var l_tr = l_meshFilter.gameObject.transform;
                var l_scale = l_tr.lossyScale;
                // Meshes without normals take the second branch, which passes IntPtr.Zero in place
                // of the normals pointer.
                if (l_mesh.normals.Length > 0)
                {
                    // Mesh.vertices, normals and triangles each return a managed array copy.
                    // Pinning keeps each copy in place while the native call reads its address.
                    // The handles are freed right after add_mesh returns, so those addresses are
                    // valid only during that call.
                    GCHandle l_handleVertices = GCHandle.Alloc(l_mesh.vertices, GCHandleType.Pinned);
                    GCHandle l_handleNormals = GCHandle.Alloc(l_mesh.normals, GCHandleType.Pinned);
                    GCHandle l_handleTriangles = GCHandle.Alloc(l_mesh.triangles, GCHandleType.Pinned);

                    var l_meshObj = l_meshFilter.gameObject;
                    var l_meshPos = l_meshObj.transform.position;
                    var l_meshRot = l_meshObj.transform.rotation;
                    // Triangle count is index count over three, e.g. 36 indices give 12 triangles.
                    // The world position, rotation quaternion (x, y, z, w) and lossy scale place
                    // the mesh.
                    Cloud2MeshTool.add_mesh(p_manager, l_mesh.vertexCount, l_handleVertices.AddrOfPinnedObject(), l_handleNormals.AddrOfPinnedObject(), l_mesh.triangles.Length / 3, l_handleTriangles.AddrOfPinnedObject(), l_meshPos.x, l_meshPos.y, l_meshPos.z, l_meshRot.x, l_meshRot.y, l_meshRot.z, l_meshRot.w, l_scale.x, l_scale.y, l_scale.z);

                    l_handleVertices.Free();
                    l_handleNormals.Free();
                    l_handleTriangles.Free();
                }
                else
                {
                    GCHandle l_handleVertices = GCHandle.Alloc(l_mesh.vertices, GCHandleType.Pinned);
                    GCHandle l_handleTriangles = GCHandle.Alloc(l_mesh.triangles, GCHandleType.Pinned);

                    var l_meshObj = l_meshFilter.gameObject;
                    var l_meshPos = l_meshObj.transform.position;
                    var l_meshRot = l_meshObj.transform.rotation;
                    Cloud2MeshTool.add_mesh(p_manager, l_mesh.vertexCount, l_handleVertices.AddrOfPinnedObject(), System.IntPtr.Zero, l_mesh.triangles.Length / 3, l_handleTriangles.AddrOfPinnedObject(), l_meshPos.x, l_meshPos.y, l_meshPos.z, l_meshRot.x, l_meshRot.y, l_meshRot.z, l_meshRot.w, l_scale.x, l_scale.y, l_scale.z);

                    l_handleVertices.Free();
                    l_handleTriangles.Free();
                }
            }
        }

        /// <summary>
        /// Registers the cloud's existing native handle as the octree source; a zero handle is
        /// rejected with an exception before any native call.
        /// </summary>
        private static void SetPointCloud(System.IntPtr p_manager, OctopclAbstractTree p_pointcloud)
        {
            var l_pointCloudStreamer = p_pointcloud.GetComponent<OctopclAbstractTree>();
            if (l_pointCloudStreamer.Manager == System.IntPtr.Zero)
            {
                throw new System.NullReferenceException("l_pointCloudStreamer manager is not set.");
            }

            Cloud2MeshTool.setOctreeServer(p_manager, l_pointCloudStreamer.Manager);
        }

        /// <summary>
        /// Applies the same check, but registers the cloud with the two-cloud manager under slot
        /// p_id, which callers pass as 0 or 1.
        /// </summary>
        private static void SetPointCloud(System.IntPtr p_manager, OctopclAbstractTree p_pointcloud, int p_id)
        {
            
            var l_pointCloudStreamer = p_pointcloud.GetComponent<OctopclAbstractTree>();
            if (l_pointCloudStreamer.Manager == System.IntPtr.Zero)
            {
                throw new System.NullReferenceException("l_pointCloudStreamer manager is not set.");
            }

            Cloud2CloudTool.setOctreeServer(p_manager, l_pointCloudStreamer.Manager, p_id);
        }

        /// <summary>
        /// Holds distance statistics filled by the native report call through ref parameters.
        /// </summary>
        public class Report
        {
            private float m_min;
            private float m_max;
            private float m_mean;
            private float m_variance;

            public float Min { get => m_min; }
            public float Max { get => m_max; }
            public float Mean { get => m_mean; }
            public float Variance { get => m_variance; }

            public Report()
            {
                // float.Epsilon, the smallest positive float, stays in each field until a Create
                // method overwrites it.
                m_min = float.Epsilon;
                m_max = float.Epsilon;
                m_mean = float.Epsilon;
                m_variance = float.Epsilon;
            }

            internal void CreateMeshReport(System.IntPtr p_manager)
            {
                Cloud2MeshTool.report(p_manager, ref m_min, ref m_max, ref m_mean, ref m_variance);
            }

            internal void CreateCloudReport(System.IntPtr p_manager)
            {
                Cloud2CloudTool.report(p_manager, ref m_min, ref m_max, ref m_mean, ref m_variance);
            }
        }

        /// <summary>
        /// Runs a fixed sequence: register meshes and cloud, init with the grid size, compute, then
        /// read the report and configure coloring.
        /// </summary>
        public static void ComputeDistance(
            OctopclAbstractTree p_pcl, 
            GameObject p_meshGo, 
            out Report p_report,
            float p_gridSize = 0.1f, 
            bool p_signedDistance = false)
        {
            var l_pcl = p_pcl.gameObject;

            // C++ data
            System.IntPtr l_manager = Cloud2MeshTool.create_manager();
            SetMeshes(l_manager, p_meshGo);
            SetPointCloud(l_manager, p_pcl);

            if (p_meshGo == null || p_pcl == null)
            {
                Cloud2MeshTool.delete_manager(l_manager);
                throw new System.NullReferenceException("ComputeDistance(). Mesh or point cloud can't be null.");
            }

            if (l_manager == System.IntPtr.Zero)
            {
                throw new System.NullReferenceException("ComputeDistance(). Cloud2Mesh manager isn't setup properly.");
            }

            var l_startTime = Time.realtimeSinceStartup;
            Cloud2MeshTool.init(l_manager, p_gridSize);
            var l_pos = l_pcl.transform.position;
            var rot = l_pcl.transform.rotation;
            // Only the cloud's position and rotation are passed, not its scale. The second handle
            // is zero when the object has no PointCloudStreamer component.
            Cloud2MeshTool.distance(
                l_manager,
                p_pcl.GetComponent<PointCloudStreamer>() == null ? System.IntPtr.Zero : p_pcl.Manager,
                p_signedDistance,
                l_pos.x, l_pos.y, l_pos.z, rot.x, rot.y, rot.z, rot.w);
            // The timing covers init and the distance pass, not manager setup.
            Debug.Log("<color=green>[SUCCESSFULL]</color>Cloud to Mesh Distance computation time: " + (Time.realtimeSinceStartup - l_startTime) + " s");

            // PointCloudFields is checked after the distance pass, so a missing component throws
            // only once the computation has run.
            var l_fields = l_pcl.gameObject.GetComponent<PointCloudFields>();
            if (l_fields == null)
            {
                Cloud2MeshTool.delete_manager(l_manager);
                throw new System.NullReferenceException("ComputeDistance(). Make sure PointCloudFields is attached to your point cloud before computing.");
            }

            l_fields.SetFieldAvailable(Field.Distance, true);

            // Create report
            p_report = new Report();
            p_report.CreateMeshReport(l_manager);
            Cloud2MeshTool.delete_manager(l_manager);


            // Coloring spans 0 to the reported maximum, and the cloud is selected afterwards so
            // its inspector shows the result.
            l_fields.Field = Field.Distance;
            l_fields.ShowDistanceColors();
            l_fields.MinDistance = 0.0f;
            l_fields.MaxDistance = p_report.Max;
            l_fields.SetReportedMaxDistance(p_report.Max);
            Selection.activeGameObject = l_pcl;
            Debug.Log($"Distance min:{p_report.Min}, distance max:{p_report.Max}, mean:{p_report.Mean}, variance:{p_report.Variance}");

        }

        /// <summary>
        /// Cloud 1 goes into slot 0 and cloud 2 into slot 1. The distance field and coloring are
        /// applied to cloud 2, and unlike the mesh version, the color range and the selection are
        /// left unchanged.
        /// </summary>
        public static void ComputeDistance(
            OctopclAbstractTree p_pointcloud1, 
            OctopclAbstractTree p_pointcloud2, 
            out Report p_report,
            float p_gridSize = 0.1f, 
            float p_gridSizeInterpolate = 0.1f)
        {
            var l_pcl1 = p_pointcloud1.gameObject;
            var l_pcl2 = p_pointcloud2.gameObject;

            // This timing starts before the manager is created, so it includes setup as well as
            // the distance pass.
            var l_startTime = Time.realtimeSinceStartup;
            // C++ data
            System.IntPtr l_manager = Cloud2CloudTool.create_manager();
            SetPointCloud(l_manager, p_pointcloud1, 0);
            SetPointCloud(l_manager, p_pointcloud2, 1);

            if (l_manager == System.IntPtr.Zero)
            {
                throw new System.NullReferenceException("ComputeDistance(). Cloud2Cloud manager isn't setup properly.");
            }

            // Passes both grid sizes; p_gridSizeInterpolate keeps its 0.1 default when callers
            // omit it.
            Cloud2CloudTool.init(l_manager, p_gridSize, p_gridSizeInterpolate);
            var l_pos1 = l_pcl1.transform.position;
            var rot1 = l_pcl1.transform.rotation;

            var l_pos2 = l_pcl2.transform.position;
            var rot2 = l_pcl2.transform.rotation;
            Cloud2CloudTool.distance(
                l_manager,
                p_pointcloud2.GetComponent<PointCloudStreamer>() == null ? System.IntPtr.Zero : p_pointcloud2.Manager,
                l_pos1.x, l_pos1.y, l_pos1.z, rot1.x, rot1.y, rot1.z, rot1.w,
                l_pos2.x, l_pos2.y, l_pos2.z, rot2.x, rot2.y, rot2.z, rot2.w);
            Debug.Log("Cloud to Mesh Distance computation time: " + (Time.realtimeSinceStartup - l_startTime) + " s");

            var l_fields = l_pcl2.GetComponent<PointCloudFields>();
            if (l_fields == null)
            {
                Cloud2CloudTool.delete_manager(l_manager);
                throw new System.NullReferenceException("ComputeDistance(). Make sure PointCloudFields is attached to your point cloud before computing.");
            }

            l_fields.SetFieldAvailable(Field.Distance, true);

            // Create report
            p_report = new Report();
            p_report.CreateCloudReport(l_manager);
            Cloud2CloudTool.delete_manager(l_manager);

            l_fields.Field = Field.Distance;
            l_fields.ShowDistanceColors();
            Debug.Log($"Distance min:{p_report.Min}, distance max:{p_report.Max}, mean:{p_report.Mean}, variance:{p_report.Variance}");
        }

        /// <summary>
        /// Discards the report; signed distance stays off.
        /// </summary>
        public static void ComputeDistance(
            OctopclAbstractTree p_pcl, 
            GameObject p_meshGo, 
            float p_gridSize = 0.1f)
        {
            ComputeDistance(p_pcl, p_meshGo, out _, p_gridSize);
        }

        /// <summary>
        /// Passes p_pcl2 first, so p_pcl2 takes slot 0 and p_pcl takes slot 1, and the distance
        /// coloring lands on p_pcl. The interpolation grid keeps its 0.1 default.
        /// </summary>
        public static void ComputeDistance(OctopclAbstractTree p_pcl, OctopclAbstractTree p_pcl2, float p_gridSize = 0.1f)
        {
            ComputeDistance(p_pcl2, p_pcl, out _, p_gridSize);
        }
    }

}
