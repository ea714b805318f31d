/*
 * Inspector for PointCloudFields that picks which available field colors the cloud and, for
 * Distance, the color map and distance range. Each GUI pass rebuilds parallel name and Field
 * arrays from m_supportedField, filtered by GetFieldAvailable, and maps the current Field to a
 * popup index. A change calls the matching Show*Colors method. Distance edits set a dirty flag, so
 * ShowDistanceColors runs at most once per pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEditor;
using Dalnedex.Runtime.Core;
using VeldaRa.Core.Tools;
using VeldaRa.GUI;

namespace VeldaRa.Core {
    [CustomEditor(typeof(PointCloudFields))]
    public class OctopclFieldsEditor : UnityEditor.Editor {
        /// <summary>
        /// Index into m_supportedAvailableFields. It is -1 when the current Field is not among
        /// them, because it comes from Array.FindIndex.
        /// </summary>
        private int m_availableFieldIndex = 0;
        private int m_colormapIndex = 0;
        /// <summary>
        /// Kept in step with m_supportedAvailableFields: entry i of each names and holds the same
        /// Field, so a popup index selects the value directly.
        /// </summary>
        private string[] m_supportedAvailableFieldNames = null;
        private Field[] m_supportedAvailableFields = null;
        private string[] m_supportedColormap = null;
        /// <summary>
        /// float.Epsilon is the smallest positive float, so any nonzero difference between the old
        /// and new distance counts as a change.
        /// </summary>
        private const float TOLERANCE = float.Epsilon;

        private void Awake() {
            PointCloudFields p_self = target as PointCloudFields;

            m_supportedAvailableFieldNames = GetSupportedAvailableFieldNames(p_self);
            m_supportedAvailableFields = GetSupportedAvailableFields(p_self);
            m_availableFieldIndex = AvailableFieldIndex(p_self.Field);
            m_supportedColormap = GetAvailableColorMaps(p_self);
            m_colormapIndex = p_self.ColorMapIndex(p_self.colormap);
        }

        private void OnEnable() {
            EditorIconManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/fields.png");

            if (SceneView.lastActiveSceneView != null) SceneView.lastActiveSceneView.Repaint();
        }

        private string[] GetSupportedAvailableFieldNames(PointCloudFields p_self) {
            List<string> result = new List<string>();

            foreach (Field f in p_self.m_supportedField)
                if (p_self.GetFieldAvailable(f)) result.Add(Enum.GetName(typeof(Field), f));
            return result.ToArray();
        }

        private Field[] GetSupportedAvailableFields(PointCloudFields p_self) {
            List<Field> result = new List<Field>();

            foreach (Field f in p_self.m_supportedField)
                if (p_self.GetFieldAvailable(f)) result.Add(f);
            return result.ToArray();
        }

        /// <summary>
        /// Linear search. For example, with available fields [None, Distance] and Field set to
        /// Distance it gives 1, and a Field absent from the list gives -1.
        /// </summary>
        private int AvailableFieldIndex(Field p_f) {
            return Array.FindIndex(m_supportedAvailableFields, p_field => p_field == p_f);
        }

        private string[] GetAvailableColorMaps(PointCloudFields p_self) {
            List<string> result = new List<string>();

            foreach (COLORMAP map in p_self._supported_colormaps) result.Add(Enum.GetName(typeof(COLORMAP), map));
            return result.ToArray();
        }

        private static readonly string[] _dontIncludeMe = new string[] { "m_Script" };

        public override void OnInspectorGUI() {
            serializedObject.Update();
            PointCloudFields p_self = target as PointCloudFields;
            if (!p_self) return;

            // Draws every serialized property except m_Script, the script reference row.
            DrawPropertiesExcluding(serializedObject, _dontIncludeMe);

            // Available fields
            m_availableFieldIndex = AvailableFieldIndex(p_self.Field);
            m_supportedAvailableFieldNames = GetSupportedAvailableFieldNames(p_self);
            m_supportedAvailableFields = GetSupportedAvailableFields(p_self);
            m_availableFieldIndex = EditorGUILayout.Popup("Field", m_availableFieldIndex, m_supportedAvailableFieldNames);
            // A negative index means the current Field is not offered and nothing was picked. In
            // that case Field is left untouched and only the serialized edits are applied.
            if (m_availableFieldIndex < 0 || m_availableFieldIndex > m_supportedAvailableFields.Length) {
                serializedObject.ApplyModifiedProperties();
                return;
            }
            // Only a new selection writes Field and recolors. A chosen field other than None,
            // Distance or Ambient is stored without any Show call.
            if (p_self.Field != m_supportedAvailableFields[m_availableFieldIndex]) {
                p_self.Field = m_supportedAvailableFields[m_availableFieldIndex];
                if (p_self.Field == Field.None) p_self.ShowOriginalColors();
                if (p_self.Field == Field.Distance) p_self.ShowDistanceColors();
                if (p_self.Field == Field.Ambient) p_self.ShowAmbientColors();
            }

            // Distance to camera
            if (p_self.Field == Field.Distance) {
                // Delayed fields return the new value only when the edit is confirmed, so
                // recoloring does not run on each keystroke.
                float dist_min = EditorGUILayout.DelayedFloatField("Distance min ", p_self.MinDistance);
                float dist_max = EditorGUILayout.DelayedFloatField("Distance max ", p_self.MaxDistance);

                m_colormapIndex = p_self.ColorMapIndex(p_self.colormap);
                m_supportedColormap = GetAvailableColorMaps(p_self);
                m_colormapIndex = EditorGUILayout.Popup("Color Map", m_colormapIndex, m_supportedColormap);
                bool dirty = false;
                if (p_self.colormap != p_self._supported_colormaps[m_colormapIndex]) {
                    p_self.colormap = p_self._supported_colormaps[m_colormapIndex];
                    dirty = true;
                }
                // For example, MinDistance 1.0 and an entered 1.5 differ by 0.5, which is above
                // TOLERANCE, so the value is stored and the cloud is recolored.
                if (Math.Abs(p_self.MinDistance - dist_min) > TOLERANCE) { 
                    p_self.MinDistance = dist_min;
                    dirty = true;
                }
                if (Math.Abs(p_self.MaxDistance - dist_max) > TOLERANCE) { 
                    p_self.MaxDistance = dist_max;
                    dirty = true;
                }
                if (dirty) p_self.ShowDistanceColors();
            }
            
            // Repainted so that recolored points appear without waiting for the scene view's next
            // update.
            if (SceneView.lastActiveSceneView != null) SceneView.lastActiveSceneView.Repaint();
            serializedObject.ApplyModifiedProperties();
        }
    }
}
