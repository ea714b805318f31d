using System;
using System.IO;
using Dalnedex.Runtime.Backend;
using Dalnedex.Runtime.Core;
using UnityEngine;

namespace VeldaRa.Core.Tools
{
    public static class PointCloudDistanceCrop
    {
        public static void Crop(GameObject p_pcl)
        {
            IntPtr selection = DistanceSelection.create_distance_selection();

            PointCloudFields fields = p_pcl.GetComponent<PointCloudFields>();
            if (!fields.IsFieldAvailable(Field.DISTANCE))
            {
                throw new NullReferenceException("PointCloudDistanceCrop.Crop(). OctopclField Distance isn't available, consider compute distance first.");
            }

            GameObject newGo = new GameObject(p_pcl.name);
            newGo.transform.parent = p_pcl.transform.parent;
            newGo.transform.localPosition = p_pcl.transform.localPosition;
            newGo.transform.localRotation = p_pcl.transform.localRotation;
            newGo.transform.localScale = p_pcl.transform.localScale;

            PointCloudFilter filter = p_pcl.GetComponent<PointCloudFilter>();
            if (filter != null)
            {
                PointCloudFilter new_filter = newGo.AddComponent<PointCloudFilter>();
                newGo.GetComponent<PointCloudSimpleAppearance>().UpdateMaterial();
                new_filter.Initialize();

                DistanceSelection.octopcl_distance_crop(new_filter.Manager, filter.Manager, selection, fields._min_distance, fields._max_distance);

                new_filter.ImportPointCloud();
            }

            OctopclTree in_core = p_pcl.GetComponent<OctopclTree>();
            if (in_core != null)
            {
                OctopclTree new_core = newGo.AddComponent<OctopclTree>();
                newGo.GetComponent<PointCloudAppearance>().UpdateMaterial();
                new_core.Initialize();

                DistanceSelection.octopcl_octree_distance_crop(new_core.Manager, in_core.Manager, selection, fields._min_distance, fields._max_distance);

                new_core.ImportOctree();
            }

            PointCloudStreamer out_core = p_pcl.GetComponent<PointCloudStreamer>();
            if (out_core != null)
            {
                string new_pointcloud_path = Path.Combine(Path.GetDirectoryName(out_core.file_path) ?? "", Path.GetFileNameWithoutExtension(out_core.file_path) + "_crop.db");

                DistanceSelection.octopcl_server_distance_crop(new_pointcloud_path, out_core.Manager, selection, fields._min_distance, fields._max_distance);

                PointCloudStreamer new_streamer = newGo.AddComponent<PointCloudStreamer>();
                new_streamer.file_path = new_pointcloud_path;
                new_streamer.Initialize();
                new_streamer.LoadFile();
            }

            DistanceSelection.delete_distance_selection(selection);
        }
    }
}
