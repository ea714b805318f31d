using UnityEditor;
using UnityEngine;
using Dalnedex.Runtime.Core;
using VeldaRa.Menu;
using System;
using Dalnedex.Bindings;
using Dalnedex.Runtime.Internal;

namespace VeldaRa.Core
{
    [CustomEditor(typeof(PointCloudStreamer))]
    public class PointCloudStreamerEditor : UnityEditor.Editor
    {
        SerializedProperty m_filePathProperty;
        SerializedProperty m_pointBudgetProperty;
        SerializedProperty m_pointCountProperty;
        SerializedProperty m_viewCameraProperty;

        public void OnEnable()
        {
            Editor.Core.Tools.EditorIconeManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/streamer.png");
            m_filePathProperty = serializedObject.FindProperty("file_path");
            m_pointBudgetProperty = serializedObject.FindProperty("pointBudget");
            m_pointCountProperty = serializedObject.FindProperty("pointCount");
            m_viewCameraProperty = serializedObject.FindProperty("viewCamera");

            // Catch 'duplicate' command
            EditorApplication.hierarchyWindowItemOnGUI += (p_id, p_rect) =>
            {
                var evt = Event.current;

                if (evt.type == EventType.ValidateCommand && (evt.commandName == "Duplicate" ||
                                                              evt.commandName == "Paste" ||
                                                              evt.commandName == "Copy"))
                {
                    if (Selection.activeGameObject && Selection.activeGameObject.GetComponentInChildren<OctopclAbstractTree>())
                    {

                        evt.type = EventType.Ignore;
                        DalnedexMenu.FileInUseError();
                    }
                }
            };
        }

        public override void OnInspectorGUI()
        {
            var loader = this.target as PointCloudStreamer;

            EditorGUILayout.BeginVertical();

            serializedObject.Update();

            if (!String.IsNullOrEmpty(m_filePathProperty.stringValue))
            { 
                EditorGUILayout.BeginHorizontal();
                EditorGUILayout.PrefixLabel("File Path: ");
                EditorGUILayout.SelectableLabel(Application.dataPath + m_filePathProperty.stringValue, GUILayout.Height(EditorGUIUtility.singleLineHeight));

                EditorGUILayout.EndHorizontal();
            }
            else if (String.IsNullOrEmpty(m_filePathProperty.stringValue) || (loader && !System.IO.File.Exists(loader.file_path)))
            {
                EditorGUILayout.BeginHorizontal();
                if (GUILayout.Button("Re import .db file"))
                {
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
                        case LoadingError.ABORT_BY_USER:
                            break;
                        case LoadingError.INCORE_INIT:
                            break;
                        case LoadingError.INCORE_LOADFILE:
                            break;
                        case LoadingError.LICENSE:
                            DalnedexMenu.OpenInvalidLicensePopup();
                            break;
                        default:
                            break;
                    }
                }
                EditorGUILayout.EndHorizontal();
            }
            EditorGUILayout.BeginHorizontal();
            EditorGUILayout.LabelField("Total number of points: ", m_pointCountProperty.longValue.ToString());
            EditorGUILayout.EndHorizontal();
            EditorGUILayout.IntSlider(m_pointBudgetProperty, 0, m_pointCountProperty.intValue, "Point Displayed:");
            loader.ViewCamera = EditorGUILayout.ObjectField("View Camera: ", m_viewCameraProperty.objectReferenceValue, typeof(UnityEngine.Camera), true) as UnityEngine.Camera;

            EditorGUILayout.EndVertical();
            serializedObject.ApplyModifiedProperties();
        }
    }
}
