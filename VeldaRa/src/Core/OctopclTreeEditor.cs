/*
 * Custom inspector for OctopclTree that shows the source file path, offers a re-import button when
 * that file is missing, and edits the point budget and view camera. OnEnable caches serialized
 * properties by field name. OnInspectorGUI wraps all drawing between serializedObject.Update and
 * ApplyModifiedProperties, so slider and camera edits go through Unity's serialization rather than
 * direct field writes.
 */
using UnityEditor;
using UnityEngine;
using Dalnedex.Runtime.Core;
using VeldaRa.Menu;
using System;

namespace VeldaRa.Core
{
    [CustomEditor(typeof(OctopclTree))]
    public class OctopclTreeEditor : UnityEditor.Editor
    {
        SerializedProperty m_filePathProperty;
        SerializedProperty m_pointBudgetProperty;
        SerializedProperty m_pointCountProperty;
        SerializedProperty m_viewCameraProperty;

        public void OnEnable()
        {
            VeldaRa.Core.Tools.EditorIconManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/streamer.png");
            // These strings must match the serialized field names on OctopclTree, or FindProperty
            // returns null.
            m_filePathProperty = serializedObject.FindProperty("m_filePath");
            m_pointBudgetProperty = serializedObject.FindProperty("pointBudget");
            m_pointCountProperty = serializedObject.FindProperty("pointCount");
            m_viewCameraProperty = serializedObject.FindProperty("viewCamera");
        }

        public override void OnInspectorGUI()
        {
            var loader = (OctopclTree)target;

            EditorGUILayout.BeginVertical();

            // Pulls current component values into the serialized object before any field is drawn.
            serializedObject.Update();

            // The path is shown only when the serialized string is set and loader.FilePath exists
            // on disk. The string is parsed as a Uri, and only its AbsolutePath is displayed.
            if (!String.IsNullOrEmpty(m_filePathProperty.stringValue) && System.IO.File.Exists(loader.FilePath))
            {
                EditorGUILayout.BeginHorizontal();
                var uri = new Uri(m_filePathProperty.stringValue);
                EditorGUILayout.PrefixLabel("File Path: ");

                EditorGUILayout.SelectableLabel(uri.AbsolutePath, GUILayout.Height(EditorGUIUtility.singleLineHeight));
              
                EditorGUILayout.EndHorizontal();
            }
            else if (String.IsNullOrEmpty(m_filePathProperty.stringValue) || (loader && !System.IO.File.Exists(loader.FilePath)))
            {
                EditorGUILayout.BeginHorizontal();
                if (GUILayout.Button("Re import .db file"))
                {
                    // RetargetPcl works on the component's GameObject and reports the outcome as a
                    // LoadingError. Only four of these values open a dialog below.
                    var err = PointCloudLoader.RetargetPcl(loader.gameObject);
                    switch (err)
                    {
                        case LoadingError.SUCCESS:
                            break;
                        case LoadingError.BAD_EXTENSION_FILE:
                            DalnedexMenu.BadExtension();
                            break;
                        case LoadingError.SPECIAL_CHARACTERS:
                            DalnedexMenu.OpenErrorPclImportSpecialCharacter();
                            break;
                        case LoadingError.NO_FILE_PATH:
                            DalnedexMenu.OpenErrorPclPopup();
                            break;
                        case LoadingError.FILE_IN_USE:
                            DalnedexMenu.FileInUseError();
                            break;
                        // User abort and the INCORE errors open no dialog here.
                        case LoadingError.ABORT_BY_USER:
                            break;
                        case LoadingError.INCORE_INIT:
                            break;
                        case LoadingError.INCORE_LOADFILE:
                            break;
                        default:
                            break;
                    }
                }
                EditorGUILayout.EndHorizontal();
            }
            EditorGUILayout.BeginHorizontal();
            // Point count is shown as a read-only label, not as an editable field.
            EditorGUILayout.LabelField("Point Count: ", m_pointCountProperty.longValue.ToString());
            EditorGUILayout.EndHorizontal();
            // The budget slider runs from 0 to pointCount read as an int, so the budget cannot
            // exceed the current point count through this control.
            EditorGUILayout.IntSlider(m_pointBudgetProperty, 0, m_pointCountProperty.intValue, "Point Budget");
            // The last argument allows scene objects, so a Camera from the open scene can be
            // assigned.
            m_viewCameraProperty.objectReferenceValue = EditorGUILayout.ObjectField("View Camera: ", m_viewCameraProperty.objectReferenceValue, typeof(UnityEngine.Camera), true);

            EditorGUILayout.EndVertical();
            // Writes the slider and camera changes back to the component. Without this call they
            // would be lost.
            serializedObject.ApplyModifiedProperties();
        }
    }
}
