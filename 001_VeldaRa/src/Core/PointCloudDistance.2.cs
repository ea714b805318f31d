using UnityEngine;
using UnityEditor;

using System;
using System.Runtime.InteropServices;

using Dalnedex.Runtime.Core;

namespace VeldaRa.Core
{
    public static class PointCloudDistance
    {
        public class Report
        {
            float m_min;
            public float Min { get => m_min; }

            float m_max;
            public float Max { get => m_max; }

            float m_mean;
            public float Mean { get => m_mean; }

            float m_variance;
            public float Variance { get => m_variance; }

            public Report()
            {
                m_min = float.Epsilon;
                m_max = float.Epsilon;
                m_mean = float.Epsilon;
                m_variance = float.Epsilon;
            }

            internal void CreateMeshReport(IntPtr p_manager)
            {
                Cloud2MeshTool.report(p_manager, ref m_min, ref m_max, ref m_mean, ref m_variance);
            }

            internal void CreateCloudReport(IntPtr p_manager)
            {
                Cloud2CloudTool.report(p_manager, ref m_min, ref m_max, ref m_mean, ref m_variance);
            }
        }

        static void SetMeshes(IntPtr p_manager, GameObject p_meshRoot)
        {
            MeshFilter[] meshFilters = p_meshRoot.GetComponentsInChildren<MeshFilter>();
            Cloud2MeshTool.clear(p_manager);
            foreach (MeshFilter m in meshFilters)
            {
                Mesh mesh = m.sharedMesh;
                Vector3 scale = m.gameObject.transform.lossyScale;

                //Ask the Garbage Collector not to move the mesh data around
                GCHandle v_handle = GCHandle.Alloc(mesh.vertices, GCHandleType.Pinned);
                GCHandle t_handle = GCHandle.Alloc(mesh.triangles, GCHandleType.Pinned);

                //Get current mesh position
                GameObject g = m.gameObject;
                Vector3 origin = g.transform.position;
                Quaternion rotation = g.transform.rotation;

                Cloud2MeshTool.add_mesh(
                    p_manager, 
                    mesh.vertexCount, 
                    v_handle.AddrOfPinnedObject(),
                    mesh.triangles.Length / 3, 
                    t_handle.AddrOfPinnedObject(),
                    origin.x, origin.y, origin.z,
                    rotation.x, rotation.y, rotation.z, rotation.w,
                    scale.x, scale.y, scale.z);

                v_handle.Free();
                t_handle.Free();
            }
        }

        static void SetPointCloud(IntPtr p_manager, OctopclAbstractTree p_pointcloud)
        {
            PointCloudFilter l_pf = p_pointcloud.GetComponent<PointCloudFilter>();
            OctopclTree l_octopclTree = p_pointcloud.GetComponent<OctopclTree>();
            OctopclAbstractTree l_pointCloudStreamer = p_pointcloud.GetComponent<OctopclAbstractTree>();

            if (l_pf != null)
            {
                if (l_pf.Manager == IntPtr.Zero)
                {
                    throw new NullReferenceException("PointCloudFilter manager is not set.");
                }

                Cloud2MeshTool.setPointCloud(p_manager, l_pf.Manager);
            }
            else if (l_octopclTree != null)
            {
                if (l_octopclTree.Manager == IntPtr.Zero)
                {
                    throw new NullReferenceException("l_octopclTree manager is not set.");
                }
                l_octopclTree.ExportAll();
                Cloud2MeshTool.setOctree(p_manager, l_octopclTree.Manager);
            }
            else
            {
                if (l_pointCloudStreamer.Manager == IntPtr.Zero)
                {
                    throw new NullReferenceException("l_pointCloudStreamer manager is not set.");
                }
                Cloud2MeshTool.setOctreeServer(p_manager, l_pointCloudStreamer.Manager);
            }
        }

        static void SetPointCloud(IntPtr p_manager, OctopclAbstractTree p_pointcloud, int p_id)
        {
            PointCloudFilter l_pointCloudFilter = p_pointcloud.GetComponent<PointCloudFilter>();
            OctopclTree l_octopclTree = p_pointcloud.GetComponent<OctopclTree>();
            OctopclAbstractTree l_pointCloudStreamer = p_pointcloud.GetComponent<OctopclAbstractTree>();

            if (l_pointCloudFilter != null)
            {
                if (l_pointCloudFilter.Manager == IntPtr.Zero)
                {
                    throw new NullReferenceException("PointCloudFilter manager is not set.");
                }

                Cloud2CloudTool.setPointCloud(p_manager, l_pointCloudFilter.Manager, 0);
            }
            else if (l_octopclTree != null)
            {
                if (l_octopclTree.Manager == IntPtr.Zero)
                {
                    throw new NullReferenceException("l_octopclTree manager is not set.");
                }

                l_octopclTree.ExportAll();
                Cloud2CloudTool.setOctree(p_manager, l_octopclTree.Manager, p_id);
            }
            else
            {
                if (l_pointCloudStreamer.Manager == IntPtr.Zero)
                {
                    throw new NullReferenceException("l_pointCloudStreamer manager is not set.");
                }

                Cloud2CloudTool.setOctreeServer(p_manager, l_pointCloudStreamer.Manager, p_id);
            }
        }

        public static void ComputeDistance(OctopclAbstractTree p_pcl, GameObject p_meshGo, out Report p_report, float p_gridSize = 0.1f)
        {
            GameObject l_pointCloudObject = p_pcl.gameObject;

            PointCloudAppearance l_pointCloudApparence = p_pcl.GetComponent<PointCloudAppearance>();

            IntPtr l_manager = Cloud2MeshTool.create_manager();

            SetMeshes(l_manager, p_meshGo);
            SetPointCloud(l_manager, p_pcl);

            if (p_meshGo == null || p_pcl == null)
            {
                throw new NullReferenceException("ComputeDistance(). Mesh or point cloud can't be null.");
            }
            if (l_manager == IntPtr.Zero)
            {
                throw new NullReferenceException("ComputeDistance(). Cloud2Mesh manager isn't setup properly.");
            }

            float l_beginTime = Time.realtimeSinceStartup;
            Cloud2MeshTool.init(l_manager, p_gridSize);

            Vector3 pcPosition = l_pointCloudObject.transform.position;
            Quaternion pcRotation = l_pointCloudObject.transform.rotation;

            Cloud2MeshTool.distance(l_manager, p_pcl.GetComponent<PointCloudStreamer>() != null ? p_pcl.Manager : IntPtr.Zero, pcPosition.x, pcPosition.y, pcPosition.z, pcRotation.x, pcRotation.y, pcRotation.z, pcRotation.w);

            Debug.Log("<color=green>[SUCCESSFULL]</color>Cloud to Mesh Distance computation time: " + (Time.realtimeSinceStartup - l_beginTime) + " s");

            PointCloudFields pcFields = p_pcl.gameObject.GetComponent<PointCloudFields>();

            if (!pcFields)
            {
                throw new NullReferenceException("ComputeDistance(). Make sure PointCloudFields is attached to your point cloud before computing.");
            }

            pcFields.SetFieldAvailable(Field.ApproxDistToMesh, true);

            p_report = new Report();
            p_report.CreateMeshReport(l_manager);

            pcFields.field = Field.ApproxDistToMesh;
            pcFields.ShowDistanceColors();

            pcFields._min_distance = 0.0f;
            pcFields._max_distance = p_report.Max;

            l_pointCloudApparence.postProcess = PostProcess.EDL;
            l_pointCloudApparence._edlRadius = 1.4f;
            l_pointCloudApparence._edlMagnitude = 100.0f;

            Selection.activeGameObject = l_pointCloudObject;

            Debug.Log(string.Format("Distance min:{0}, distance max:{1}, mean:{2}, variance:{3}",
                    p_report.Min, p_report.Max, p_report.Mean, p_report.Variance));
        }

        public static void ComputeDistance(OctopclAbstractTree p_pointcloud1, OctopclAbstractTree p_pointcloud2, out Report p_report, float p_gridSize = 0.1f)
        {
            GameObject l_pointCloudObject1 = p_pointcloud1.gameObject;
            GameObject l_pointCloudObject2 = p_pointcloud2.gameObject;

            PointCloudAppearance l_pointCloudApparence1 = l_pointCloudObject1.GetComponent<PointCloudAppearance>();
            PointCloudAppearance l_pointCloudApparence2 = l_pointCloudObject2.GetComponent<PointCloudAppearance>();

            float l_beginTime = Time.realtimeSinceStartup;

            IntPtr l_manager = Cloud2CloudTool.create_manager();

            SetPointCloud(l_manager, p_pointcloud1, 0);
            SetPointCloud(l_manager, p_pointcloud2, 1);

            if (l_manager == IntPtr.Zero)
            {
                throw new NullReferenceException("ComputeDistance(). Cloud2Cloud manager isn't setup properly.");
            }

            Cloud2CloudTool.init(l_manager, p_gridSize);

            Vector3 pcPosition1 = l_pointCloudObject1.transform.position;
            Quaternion pcRotation1 = l_pointCloudObject1.transform.rotation;
            Vector3 pcPosition2 = l_pointCloudObject2.transform.position;
            Quaternion pcRotation2 = l_pointCloudObject2.transform.rotation;

            Cloud2CloudTool.distance(l_manager, p_pointcloud2.GetComponent<PointCloudStreamer>() != null ? p_pointcloud2.Manager : IntPtr.Zero, pcPosition1.x, pcPosition1.y, pcPosition1.z, pcRotation1.x, pcRotation1.y, pcRotation1.z, pcRotation1.w, pcPosition2.x, pcPosition2.y, pcPosition2.z, pcRotation2.x, pcRotation2.y, pcRotation2.z, pcRotation2.w);

            Debug.Log("Cloud to Mesh Distance computation time: " + (Time.realtimeSinceStartup - l_beginTime) + " s");

            PointCloudFields pcFields = p_pointcloud2.gameObject.GetComponent<PointCloudFields>();

            if (!pcFields)
            {
                throw new NullReferenceException("ComputeDistance(). Make sure PointCloudFields is attached to your point cloud before computing.");
            }

            pcFields.SetFieldAvailable(Field.ApproxDistToMesh, true);

            p_report = new Report();
            p_report.CreateCloudReport(l_manager);

            pcFields.field = Field.ApproxDistToMesh;
            pcFields.ShowDistanceColors();

            l_pointCloudApparence1.postProcess = PostProcess.EDL;
            l_pointCloudApparence1._edlRadius = 1.4f;
            l_pointCloudApparence1._edlMagnitude = 100.0f;

            l_pointCloudApparence2.postProcess = PostProcess.EDL;
            l_pointCloudApparence2._edlRadius = 1.4f;
            l_pointCloudApparence2._edlMagnitude = 100.0f;

            Debug.Log(string.Format("Distance min:{0}, distance max:{1}, mean:{2}, variance:{3}",
                p_report.Min, p_report.Max, p_report.Mean, p_report.Variance));
        }

        public static void ComputeDistance(OctopclAbstractTree p_pcl, GameObject p_meshGo, float p_gridSize = 0.1f)
        {
            Report l_report;
            ComputeDistance(p_pcl, p_meshGo, out l_report, p_gridSize);
        }

        public static void ComputeDistance(OctopclAbstractTree p_pcl, OctopclAbstractTree p_pcl2, float p_gridSize = 0.1f)
        {
            Report l_report;
            ComputeDistance(p_pcl2, p_pcl, out l_report, p_gridSize);
        }
    }



}
