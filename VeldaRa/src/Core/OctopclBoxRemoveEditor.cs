/*
 * Custom inspector for OctopclBoxRemove that draws the default fields and a "remove" button. It
 * adds a "vaccum" button only when the same GameObject also has a PointCloudStreamer component.
 */
using UnityEngine;
using UnityEditor;
using Dalnedex.Runtime.Core;

namespace VeldaRa.Core {
    [CustomEditor(typeof(OctopclBoxRemove))]
    public class OctopclBoxRemoveEditor : UnityEditor.Editor {
        public override void OnInspectorGUI() {
            OctopclBoxRemove remove = target as OctopclBoxRemove;
            DrawDefaultInspector();
            if (GUILayout.Button("remove")) remove.Remove();
            PointCloudStreamer streamer = remove.gameObject.GetComponent<PointCloudStreamer>();
            if (streamer != null) {
                if (GUILayout.Button("vaccum")) remove.Vacuum();
            }
        }
    }
}
