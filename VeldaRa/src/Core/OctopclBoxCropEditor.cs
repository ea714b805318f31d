/*
 * Adds an "export" button below the default inspector of an OctopclBoxCrop, which calls Export
 * with the GameObject's name plus "_crop".
 */
using UnityEngine;
using UnityEditor;
using Dalnedex.Runtime.Core;

namespace VeldaRa.Core {
    [CustomEditor(typeof(OctopclBoxCrop))]
    public class OctopclBoxCropEditor : UnityEditor.Editor {
        public override void OnInspectorGUI() {
            OctopclBoxCrop box = target as OctopclBoxCrop;

            // Draw the default inspector
            DrawDefaultInspector();
            if (GUILayout.Button("export")) box.Export(box.gameObject.name + "_crop");
        }
    }
}
