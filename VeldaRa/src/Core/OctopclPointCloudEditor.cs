/*
 * Inspector for PointCloudFilter with a file picker and an import button. The picker stores the
 * chosen path, made relative to the project when it lies under Assets. ImportPointCloud runs
 * Initialize, LoadFile and ImportPointCloud on the target in that order behind a progress bar. It
 * stops after Initialize if that returns false.
 */
using UnityEngine;
using UnityEditor;
using Dalnedex.Runtime.Core;

namespace VeldaRa.Core {
    [CustomEditor(typeof(PointCloudFilter))]
    public class OctopclPointCloudEditor : UnityEditor.Editor {
        private void OnEnable() {
            if (SceneView.lastActiveSceneView != null) SceneView.lastActiveSceneView.Repaint();
        }

        public void ImportPointCloud() {
            PointCloudFilter p_self = target as PointCloudFilter;
            if (!p_self) return;
            EditorUtility.DisplayProgressBar("import pointcloud ", "" + 0.0f + "%", 0.0f);
            // When Initialize fails, the bar is cleared before returning so it does not stay on
            // screen.
            if (!p_self.Initialize()) {
                EditorUtility.DisplayProgressBar("import pointcloud ", "" + 0.0f + "%", 0.0f);
                EditorUtility.ClearProgressBar();
                return;
            }
            EditorUtility.DisplayProgressBar("import pointcloud ", "" + 10.0f + "%", 0.1f);
            p_self.LoadFile();
            EditorUtility.DisplayProgressBar("import pointcloud ", "" + 50.0f + "%", 0.5f);
            p_self.ImportPointCloud();
            EditorUtility.DisplayProgressBar("import pointcloud ", "" + 100.0f + "%", 1.0f);
            EditorUtility.ClearProgressBar();
        }

        private static readonly string[] _dontIncludeMe = new string[] { "m_Script" };

        public override void OnInspectorGUI() {
            serializedObject.Update();
            PointCloudFilter p_self = target as PointCloudFilter;
            if (p_self) {
                if (GUILayout.Button("Select file")) {
                    // Filter entries come in pairs of a label and comma-separated extensions, with
                    // upper and lower case both listed.
                    string path = EditorUtility.OpenFilePanelWithFilters("Import point cloud", p_self.FilePath, new string[] { "Pointcloud files", "pts,PTS,ptx,PTX,e57,E57,las,LAS,ply,PLY,csv,CSV",
                         "PTS file", "pts,PTS", "PTX file", "ptx,PTX", "E57 file", "e57,E57", "LAS file", "las,LAS", "PLY file", "ply,PLY", "CSV file", "csv, CSV"});
                    // The panel returns an empty string when cancelled, which leaves the path as
                    // it was.
                    if (path != "") {
                        p_self.AbsoluteFilePath = path;
                        // For example, dataPath "/proj/Assets" and FilePath
                        // "/proj/Assets/scans/a.las" give "Assets/scans/a.las".
                        if (p_self.FilePath.StartsWith(Application.dataPath))
                            p_self.AbsoluteFilePath = "Assets" + p_self.FilePath.Substring(Application.dataPath.Length);
                    }
                }
            }
            // This button is drawn even when the cast to PointCloudFilter fails; ImportPointCloud
            // then returns at its own null check.
            if (GUILayout.Button("import pointcloud")) {
                ImportPointCloud();
            }
            DrawPropertiesExcluding(serializedObject, _dontIncludeMe);
            serializedObject.ApplyModifiedProperties();
        }
    }
}
