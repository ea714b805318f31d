using VeldaRa.Core.Tools;
using Dalnedex.Runtime.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core
{
    [CustomEditor(typeof(PointCloudFields))]
    [CanEditMultipleObjects]
    public class PointCloudFieldsEditor : UnityEditor.Editor
    {
        private static readonly string[] DontIncludeMe = { "m_Script" };
        private int m_availableFieldIndex;
        private string[] m_supportedAvailableFieldNames;
        private Field[] m_supportedAvailableFields;

        private SerializedProperty m_fieldProperty;

        private SerializedProperty m_minDistanceProperty;
        private SerializedProperty m_maxDistanceProperty;

        private SerializedProperty m_gradientProperty;

        private void OnEnable()
        {
            EditorIconeManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/fields.png");
            PointCloudFields field = (PointCloudFields)target;
            m_supportedAvailableFieldNames = GetSupportedAvailableFieldNames(field);
            m_supportedAvailableFields = GetSupportedAvailableFields(field);
            m_availableFieldIndex = AvailableFieldIndex(field.Field);

            m_fieldProperty = serializedObject.FindProperty("m_field");
            m_minDistanceProperty = serializedObject.FindProperty("m_minDistance");
            m_maxDistanceProperty = serializedObject.FindProperty("m_maxDistance");
            m_gradientProperty = serializedObject.FindProperty("m_colorGradient");
        }

        private string[] GetSupportedAvailableFieldNames(PointCloudFields p_self)
        {
            return GetSupportedAvailableFields(p_self).Select(p_field => Enum.GetName(typeof(Field), p_field)).ToArray();
        }
        private Field[] GetSupportedAvailableFields(PointCloudFields p_self)
        {
            return p_self.m_supportedField.Where(p_self.IsFieldAvailable).ToArray();
        }
        private int AvailableFieldIndex(Field p_f)
        {
            return Array.FindIndex(m_supportedAvailableFields, p_field => p_field == p_f);
        }

        public override void OnInspectorGUI()
        {
            serializedObject.Update();
            PointCloudFields fields = target as PointCloudFields;
            if (!fields) return;
            DrawPropertiesExcluding(serializedObject, DontIncludeMe);

            if (m_availableFieldIndex < 0 || m_availableFieldIndex > m_supportedAvailableFields.Length) return;
            using (EditorGUI.ChangeCheckScope check = new EditorGUI.ChangeCheckScope())
            {
                EditorGUI.showMixedValue = m_fieldProperty.hasMultipleDifferentValues;
                m_availableFieldIndex = EditorGUILayout.Popup("Field", m_availableFieldIndex, m_supportedAvailableFieldNames);
                EditorGUI.showMixedValue = false;
                if (check.changed)
                {
                    m_fieldProperty.intValue = (int)m_supportedAvailableFields[m_availableFieldIndex];
                    PointCloudFields[] selection = targets.Select(p_target => (PointCloudFields)p_target).ToArray();
                    Dictionary<Field, Action<PointCloudFields>> showByField = new Dictionary<Field, Action<PointCloudFields>>
                    {
                        { Field.Distance, p_field => p_field.ShowDistanceColors() },
                        { Field.DistanceNormals, p_field => p_field.ShowDistanceColors() },
                        { Field.Intensity, p_field => p_field.ShowDistanceColors() }
                    };
                    Action<PointCloudFields> show = showByField[(Field)m_fieldProperty.intValue];
                    foreach (PointCloudFields item in selection)
                    {
                        show(item);
                    }
                }
            }
            if (m_fieldProperty.intValue == (int)Field.DistanceNormals)
            {
                using (EditorGUI.ChangeCheckScope check = new EditorGUI.ChangeCheckScope())
                {
                    using (new GUILayout.HorizontalScope())
                    {
                        EditorGUILayout.PrefixLabel(new GUIContent("Range", "Min/max distance"));
                        EditorGUILayout.PropertyField(m_minDistanceProperty, GUIContent.none);
                        EditorGUILayout.PropertyField(m_maxDistanceProperty, GUIContent.none);
                    }
                    EditorGUILayout.PropertyField(m_gradientProperty, new GUIContent("Color Gradient"));
                    if (check.changed)
                    {
                        foreach (UnityEngine.Object property in targets)
                        {
                            PointCloudFields field = (PointCloudFields)property;
                            field.ShowDistanceColors();
                        }
                    }
                }
            }
            serializedObject.ApplyModifiedProperties();
            if (SceneView.lastActiveSceneView != null) SceneView.lastActiveSceneView.Repaint();
        }


    }
}
