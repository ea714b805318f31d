/*
 * Custom inspector for PointCloudFields that lets the user choose which field colours the point
 * cloud, offering only fields the component both supports and reports as available. When enabled,
 * it builds the list of those fields and their names from the primary target and finds where the
 * current field sits in that list. Each GUI pass draws the default fields, then the field popup,
 * then a range and gradient editor for the distance and scalar fields. A change calls the
 * matching Show method on every selected component, and serialized edits are applied once at the
 * end, followed by a scene repaint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VeldaRa.Core.Tools;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core
{
    [CustomEditor(typeof(PointCloudFields)), CanEditMultipleObjects]
    public class PointCloudFieldsEditor : UnityEditor.Editor
    {
        private static readonly string[] DontIncludeMe = {"m_Script"};

        /// <summary>
        /// Position of the current field in m_supportedAvailableFields, kept between passes; it is
        /// -1 when the current field is not available.
        /// </summary>
        private int m_availableFieldIndex;
        private string[] m_supportedAvailableFieldNames;
        private Field[] m_supportedAvailableFields;

        private SerializedProperty m_fieldProperty;

        private SerializedProperty m_minDistanceProperty;
        private SerializedProperty m_maxDistanceProperty;

        private SerializedProperty m_minScalarProperty;
        private SerializedProperty m_maxScalarProperty;

        private SerializedProperty m_gradientProperty;

        /// <summary>
        /// The field lists and the index come from the primary target only and are built once per
        /// enable, so the availability of other selected objects does not affect the popup.
        /// </summary>
        void OnEnable()
        {
            EditorIconManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/fields.png");
            
            var fields = (PointCloudFields) target;
            m_supportedAvailableFieldNames = GetSupportedAvailableFieldNames(fields);
            m_supportedAvailableFields = GetSupportedAvailableFields(fields);
            m_availableFieldIndex = AvailableFieldIndex(fields.Field);

            m_fieldProperty = serializedObject.FindProperty("field");

            m_minDistanceProperty = serializedObject.FindProperty("m_minDistance");
            m_maxDistanceProperty = serializedObject.FindProperty("m_maxDistance");

            m_minScalarProperty = serializedObject.FindProperty("m_minScalar");
            m_maxScalarProperty = serializedObject.FindProperty("m_maxScalar");

            m_gradientProperty = serializedObject.FindProperty("colorGradient");
        }

        string[] GetSupportedAvailableFieldNames(PointCloudFields p_self)
        {
            // Runs the same filter as GetSupportedAvailableFields, so names and values line up
            // index for index.
            return GetSupportedAvailableFields(p_self)
                .Select(p_field => System.Enum.GetName(typeof(Field), p_field))
                .ToArray();
        }

        Field[] GetSupportedAvailableFields(PointCloudFields p_self)
        {
            // Keeps the order of m_supportedField and drops any field that GetFieldAvailable
            // rejects.
            return p_self.m_supportedField.Where(p_self.GetFieldAvailable).ToArray();
        }

        int AvailableFieldIndex(Field p_f)
        {
            return Array.FindIndex(m_supportedAvailableFields, p_field => p_field == p_f);
        }

        public override void OnInspectorGUI()
        {
            serializedObject.Update();
            var myTarget = target as PointCloudFields;
            if (!myTarget)
                return;

            DrawPropertiesExcluding(serializedObject, DontIncludeMe);

            // A negative index hides the popup and both range editors, and also skips the apply
            // and repaint at the end.
            if (m_availableFieldIndex < 0 || m_availableFieldIndex > m_supportedAvailableFields.Length)
                return;
            
            using (var scope = new EditorGUI.ChangeCheckScope())
            {
                EditorGUI.showMixedValue = m_fieldProperty.hasMultipleDifferentValues;
                // The popup starts from the cached index rather than from the property, so when
                // fields differ across the selection it shows the primary target's position.
                m_availableFieldIndex = EditorGUILayout.Popup("Field", m_availableFieldIndex, m_supportedAvailableFieldNames);
                EditorGUI.showMixedValue = false;
                if (scope.changed)
                {
                    m_fieldProperty.intValue = (int) m_supportedAvailableFields[m_availableFieldIndex];

                    PointCloudFields[] _targets = targets.Select(p_target => (PointCloudFields) p_target).ToArray();
                    // Maps each field to the component method that recolours the cloud for it; a
                    // field outside these five keys makes the lookup throw KeyNotFoundException.
                    Dictionary<Field, Action<PointCloudFields>> dictionary = new Dictionary<Field, Action<PointCloudFields>>
                    {
                        { Field.None,           p_field => p_field.ShowOriginalColors() },
                        { Field.Distance,       p_field => p_field.ShowDistanceColors() },
                        { Field.Ambient,        p_field => p_field.ShowAmbientColors() },
                        { Field.Normal,         p_field => p_field.ShowNormals() },
                        { Field.Scalar,         p_field => p_field.ShowScalarColors() }
                    };

                    var action = dictionary[(Field)m_fieldProperty.intValue];
                    foreach (var target in _targets)
                    {
                        action(target);
                    }
                }
            }

            // Checks the property just written above, so choosing Distance shows its range editor
            // in the same pass.
            if (m_fieldProperty.intValue == (int) Field.Distance)
            {
                using (var scope = new EditorGUI.ChangeCheckScope())
                {
                    using (new GUILayout.HorizontalScope())
                    {
                        EditorGUILayout.PrefixLabel(new GUIContent("Range", "Min/max distance"));
                        // Min and max sit side by side without their own labels, after one shared
                        // Range label.
                        EditorGUILayout.PropertyField(m_minDistanceProperty, GUIContent.none);
                        EditorGUILayout.PropertyField(m_maxDistanceProperty, GUIContent.none);
                    }
                    // Distance and Scalar edit the same gradient property.
                    EditorGUILayout.PropertyField(m_gradientProperty, new GUIContent("Color Gradient"));

                    if (scope.changed)
                    {
                        // Any range or gradient edit recolours every selected component.
                        foreach (var target in targets)
                        {
                            var pclFields = target as PointCloudFields;
                            pclFields.ShowDistanceColors();
                        }
                    }
                }
            }
            if (m_fieldProperty.intValue == (int) Field.Scalar)
            {
                using (var scope = new EditorGUI.ChangeCheckScope())
                {
                    using (new GUILayout.HorizontalScope())
                    {
                        EditorGUILayout.PrefixLabel(new GUIContent("Range", "Min/max scalar map"));
                        EditorGUILayout.PropertyField(m_minScalarProperty, GUIContent.none);
                        EditorGUILayout.PropertyField(m_maxScalarProperty, GUIContent.none);
                    }
                    EditorGUILayout.PropertyField(m_gradientProperty, new GUIContent("Color Gradient"));

                    if (scope.changed)
                    {
                        foreach (var target in targets)
                        {
                            var pclFields = target as PointCloudFields;
                            pclFields.ShowScalarColors();
                        }
                    }
                }
            }

            // One apply covers the popup and both range editors.
            serializedObject.ApplyModifiedProperties();
            if (SceneView.lastActiveSceneView != null)
                SceneView.lastActiveSceneView.Repaint();
        }
    }
}
