using System.Linq;
using Dalnedex.Runtime.Backend;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core.Tools
{
    /*
     * This class is used to tranform the position of a point cloud from the scene
     */

    public static class PointCloudPositionTools
    {

        /// <summary>
        /// Align the floor of each selected point cloud streamer
        /// </summary>
        public static bool AlignFloor()
        {
            var selectedStreamers = UnityEditor.Selection.gameObjects
                .Where((GameObject p_obj) => p_obj.GetComponent<PointCloudStreamer>() != null).ToList();

            if (selectedStreamers.Count == 0)
                return false;

            selectedStreamers.ForEach((p_go => {
                Undo.RecordObject(p_go.transform, p_go.name);
                p_go.GetComponent<PointCloudStreamer>().AlignFloor();
            }));

            return true;
        }

        public static bool CenterOrigin()
        {
            var selectedStreamers = UnityEditor.Selection.gameObjects
                .Where((GameObject p_obj) => p_obj.GetComponent<PointCloudStreamer>() != null).ToList();

            if (selectedStreamers.Count == 0)
                return false;
            
            selectedStreamers.ForEach((p_go => {
                Undo.RecordObject(p_go.transform, p_go.name);
                p_go.GetComponent<PointCloudStreamer>().CenterOrigin();
            }));

            return true;
        }
    }
}
