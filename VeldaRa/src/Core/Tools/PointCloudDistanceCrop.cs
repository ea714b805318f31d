/*
 * Creates a cropped copy of a point cloud. A native distance selection drives the crop, keeping
 * points between the cloud's MinDistance and MaxDistance. The result is written to a new database
 * beside the source file and streamed from a new object that shares the source's name, parent and
 * local transform.
 */
using System;
using System.IO;
using Dalnedex.Runtime.Core;
using UnityEngine;

namespace VeldaRa.Core.Tools
{
    public static class PointCloudDistanceCrop
    {
        public static void Crop(GameObject p_pcl)
        {
            // The native selection handle is created first and is freed by
            // delete_distance_selection at the end, or before the exception below.
            IntPtr l_selection = DistanceSelection.create_distance_selection();

            var l_pclFields = p_pcl.GetComponent<PointCloudFields>();
           
            // The distance field must already have been computed; otherwise this throws before any
            // object is created.
            if (!l_pclFields.GetFieldAvailable(Field.Distance))
            {
                DistanceSelection.delete_distance_selection(l_selection);
                throw new NullReferenceException("PointCloudDistanceCrop.Crop(). OctopclField Distance isn't available, consider compute distance first.");
            }
            
            var l_cropObj = new GameObject(p_pcl.name);
            l_cropObj.transform.parent = p_pcl.transform.parent;
            l_cropObj.transform.localPosition = p_pcl.transform.localPosition;
            l_cropObj.transform.localRotation = p_pcl.transform.localRotation;
            l_cropObj.transform.localScale = p_pcl.transform.localScale;
            
            var l_pclStreamer = p_pcl.GetComponent<PointCloudStreamer>();
            if (l_pclStreamer != null)
            {
                // The crop path keeps the source folder and adds "_crop", so "scans/a.db" becomes
                // "scans/a_crop.db". That path is then used as a StreamingAssets-relative path for
                // the new streamer. If the source has no streamer, the new object stays empty.
                string l_cropFilepath = Path.Combine(Path.GetDirectoryName(l_pclStreamer.FilePath) ?? String.Empty, Path.GetFileNameWithoutExtension(l_pclStreamer.FilePath) + "_crop.db"); 
                DistanceSelection.octopcl_server_distance_crop(l_cropFilepath,l_pclStreamer.Manager,l_selection,l_pclFields.MinDistance, l_pclFields.MaxDistance);
                var l_pclCropStreamer = l_cropObj.AddComponent<PointCloudStreamer>();
                l_pclCropStreamer.StreamingAssetsFilePath = l_cropFilepath;
                l_pclCropStreamer.Reload();
                l_pclCropStreamer.LoadFile();
            }
            
            DistanceSelection.delete_distance_selection(l_selection);
        }
    }
}
