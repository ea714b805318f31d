/*
 * Draws the inspector for one or more PointCloudStreamer components and adds a hierarchy menu
 * command. OnEnable sets the icon, caches the serialized properties by field name, and hooks a
 * hierarchy callback that blocks copy, paste and duplicate of point-cloud objects; OnDisable
 * unhooks it. On each
 * repaint, OnInspectorGUI reads those cached properties. It shows the stored path, or a re-import
 * button when none is stored, then the point count, the budget slider that also rewrites the
 * minimum projected size, and the camera override. All edits go through serializedObject between
 * Update and ApplyModifiedProperties, so they reach every selected component.
 */
using System;
using System.IO;
using VeldaRa.Core;
using VeldaRa.Core.Tools;
using VeldaRa.Menu;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core
{
    [CustomEditor(typeof(PointCloudStreamer))]
    [CanEditMultipleObjects]
    public class PointCloudStreamerEditor : UnityEditor.Editor
    {
        /// <summary>
        /// These are looked up once in OnEnable by serialized field name. If a name matches no
        /// field of the inspected component, FindProperty returns null and the inspector throws
        /// when it reads that property.
        /// </summary>
        SerializedProperty m_filePathProperty;
        SerializedProperty m_pointBudgetProperty;
        SerializedProperty m_pointCountProperty;
        SerializedProperty m_isAbsoluteProperty;
        SerializedProperty m_forcedPointBudgetProperty;
        SerializedProperty m_minProjectedSizeProperty;
        SerializedProperty m_forceCameraProperty;
        SerializedProperty m_cameraProperty;
        EditorApplication.HierarchyWindowItemCallback m_blockDuplicate;
        
        public void OnEnable()
        {
            EditorIconManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/streamer.png");

            // Find all the serialized properties so we can access them later.
            m_filePathProperty = serializedObject.FindProperty("m_filePath");
            m_pointBudgetProperty = serializedObject.FindProperty("m_pointBudget");
            m_pointCountProperty = serializedObject.FindProperty("pointCount");
            m_isAbsoluteProperty = serializedObject.FindProperty("m_isAbsolute");
            m_forcedPointBudgetProperty = serializedObject.FindProperty("m_forcedPointBudget");
            m_minProjectedSizeProperty = serializedObject.FindProperty("minProjectedSize");
            m_forceCameraProperty = serializedObject.FindProperty("m_forceCamera");
            m_cameraProperty = serializedObject.FindProperty("m_camera");
            
            // Prevent a bug to have two PointCloudStreamer running on the same file on Duplicate 
            m_blockDuplicate = (p_id, p_rect) =>
            {
                Event l_current = Event.current;
                if ((l_current.type == EventType.ValidateCommand && l_current.commandName == "Duplicate") ||
                    (l_current.type == EventType.ValidateCommand && l_current.commandName == "Paste") ||
                    (l_current.type == EventType.ValidateCommand && l_current.commandName == "Copy"))
                    if (Selection.activeGameObject && (Selection.activeGameObject.GetComponentInChildren<OctopclAbstractTree>()))
                    {
                        l_current.type = EventType.Ignore;
                        Menu.DalnedexMenu.FileInUseError();
                    }
            };
            EditorApplication.hierarchyWindowItemOnGUI += m_blockDuplicate;
        }

        public void OnDisable()
        {
            EditorApplication.hierarchyWindowItemOnGUI -= m_blockDuplicate;
        }
        
        public override void OnInspectorGUI()
        {
            // Only the first selected component is cast here; it supplies the file path checked on
            // disk and the GameObject passed to re-import.
            PointCloudStreamer l_pointCloudStreamer = (PointCloudStreamer)target;
            serializedObject.Update();

            // Groups digits by the current culture, e.g. 4000000 shows as 4,000,000 under an
            // English culture.
            string l_formatString = "{0:N0}";

            if (!string.IsNullOrEmpty(m_filePathProperty.stringValue))
            {
                // Shows the mixed-value dash when the selected streamers hold different paths. It
                // is reset to false when the path block ends so later fields do not inherit it.
                EditorGUI.showMixedValue = m_filePathProperty.hasMultipleDifferentValues;
                EditorGUILayout.BeginHorizontal();
                if (m_isAbsoluteProperty.boolValue)
                {
                    EditorGUILayout.PrefixLabel("Absolute File Path");
                }
                else
                {
                    EditorGUILayout.PrefixLabel
                        (new GUIContent("Streaming Asset Path",
                            "This path is relative to the "
                            + "Streaming Assets folder"));
                }

                // A selectable label lets the path be copied but not edited; the explicit height
                // keeps it to one text line.
                EditorGUILayout.SelectableLabel(m_filePathProperty.stringValue,
                    GUILayout.Height(EditorGUIUtility.singleLineHeight));
                EditorGUILayout.EndHorizontal();
                if (m_isAbsoluteProperty.boolValue)
                {
                    EditorGUILayout.HelpBox("The path used by the point cloud is absolute. You'll "
                                            + "need to make sure this path always is available when your "
                                            + "application is running.", MessageType.Warning);

                    EditorGUILayout.Space();
                }

                EditorGUI.showMixedValue = false;
            }
            else
            {
                // This branch is reached only when the stored path is empty, so the first test is
                // always true and the button always shows here.
                if (string.IsNullOrEmpty(m_filePathProperty.stringValue) || !File.Exists(l_pointCloudStreamer.FilePath))
                {
                    EditorGUILayout.BeginHorizontal();
                    if (GUILayout.Button("Re import .db file"))
                    {
                        var l_error = PointCloudLoader.RetargetPcl(l_pointCloudStreamer.gameObject);
                        // Errors that have a user-facing popup open it. SUCCESS, ABORT_BY_USER,
                        // INCORE_INIT and INCORE_LOADFILE pass silently, as does any unlisted
                        // value.
                        switch (l_error)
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
                        }
                    }

                    EditorGUILayout.EndHorizontal();
                }
            }
            
            using (new EditorGUILayout.HorizontalScope())
            {
                EditorGUI.showMixedValue = m_pointCountProperty.hasMultipleDifferentValues;
                EditorGUILayout.PrefixLabel("Number of Points");
                EditorGUILayout.SelectableLabel(string.Format(l_formatString, m_pointCountProperty.longValue),
                    GUILayout.Height(EditorGUIUtility.singleLineHeight));
                EditorGUI.showMixedValue = false;
            }

            EditorGUILayout.Space();

            EditorGUILayout.LabelField("Point Budget", EditorStyles.boldLabel);

            var l_guiContent = new GUIContent("Points Rendered",
                "Maximum number of points being rendered at the same time. Adapt this value to your "
                + "hardware needs.");
            // The slider range comes from a single point count, so the slider is disabled when the
            // selected streamers disagree on that count.
            using (new EditorGUI.DisabledScope(m_pointCountProperty.hasMultipleDifferentValues))
            {
                // The upper bound is the smaller of the cloud's point count and the hardware
                // budget, e.g. 2,500,000 points against a 4,000,000 budget gives 2,500,000.
                long l_maxValueClamp = Math.Min(m_pointCountProperty.longValue,
                    (long)HardwareDependentPointBudget.Budget);

                EditorGUILayout.IntSlider(m_pointBudgetProperty, 1, (int)l_maxValueClamp, l_guiContent);

                // The minimum projected size grows as the budget shrinks relative to the bound. A
                // budget of 1,000,000 out of 4,000,000 gives (1 - 0.25) * 100 + 1 = 76, and a full
                // budget gives 1. A budget of 1 gives just under 101, which the uint cast
                // truncates to 100.
                m_minProjectedSizeProperty.floatValue = (uint)((Mathf.Clamp01( 1.0f - (float)m_pointBudgetProperty.intValue / (float)l_maxValueClamp) * 100.0f) + 1.0f);
            }


            EditorGUILayout.LabelField("Min. Projected Size", ((int)m_minProjectedSizeProperty.floatValue).ToString());
            EditorGUILayout.Space();
            EditorGUILayout.PropertyField(m_forceCameraProperty);
            // The camera field stays visible but is greyed out until Force Camera is ticked.
            using (new EditorGUI.DisabledScope(!m_forceCameraProperty.boolValue))
            {
                EditorGUILayout.PropertyField(m_cameraProperty);
            }

            // Writes the slider, the camera fields and the derived minimum projected size back to
            // every selected component.
            serializedObject.ApplyModifiedProperties();
        }


        /// <summary>
        /// Both checks look at the selected object itself, not its children. The collision
        /// component is therefore added only to a GameObject carrying OctopclAbstractTree directly,
        /// and never twice.
        /// </summary>
        [MenuItem("GameObject/Dalnedex/Check Collision")]
        public static void CheckCollision()
        {
            if (Selection.activeGameObject == null)
            {
                Debug.LogWarning("Please first select a point cloud to edit.");
            }
            else
            {
                if (Selection.activeGameObject.GetComponent<OctopclAbstractTree>() == null)
                {
                    Debug.LogWarning("GameObject is not a point cloud.");
                    
                }
                else
                {
                    var l_selection = Selection.activeGameObject;
                    if (!l_selection.GetComponent<PointCloudCollisionScene>())
                    {
                        l_selection.AddComponent<PointCloudCollisionScene>();
                    }
                }
            }
        }
    }
}
