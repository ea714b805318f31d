/*
 * Provides editor actions on the current selection. Each one keeps only selected objects that have
 * a PointCloudStreamer, records each transform for Undo, and asks the streamer to align to the
 * floor or center its origin. If no selected object has a streamer, it returns false and changes
 * nothing.
 */
using System.Linq;
using UnityEditor;
using UnityEngine;
using Dalnedex.Runtime.Core;

namespace VeldaRa.Core.Tools
{
    public static class PointCloudPositionTools
    {
        public static bool AlignFloor()
        {
            
            var go = Selection.gameObjects.Where(p_obj => p_obj.GetComponent<PointCloudStreamer>() != null).ToList();
            if (go.Count == 0) return false;
            go.ForEach(p_go =>
            {
                // The transform is recorded before the streamer call, so any transform change that
                // call makes can be undone under the object's name.
                Undo.RecordObject(p_go.transform, p_go.name);
                p_go.GetComponent<PointCloudStreamer>().AlignFloor();
            });
            return true;
        }
        public static bool CenterOrigin()
        {
            var go = Selection.gameObjects.Where(p_obj => p_obj.GetComponent<PointCloudStreamer>() != null).ToList();
            if (go.Count == 0) return false;
            go.ForEach(p_go =>
            {
                Undo.RecordObject(p_go.transform, p_go.name);
                p_go.GetComponent<PointCloudStreamer>().CenterOrigin();
            });

            return true;
        }
        
    }
}
