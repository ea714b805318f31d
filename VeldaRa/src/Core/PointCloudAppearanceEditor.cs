/*
 * Custom inspector for PointCloudAppearance that can edit several selected objects at once. When
 * it is created and enabled, it caches readable names for the supported appearances and handles to
 * the serialized properties. On each GUI pass it draws the default fields, an appearance popup
 * with a size slider for the splatted modes, and colour options that depend on the chosen colour
 * mode. Any change is applied to the serialized objects first, then each selected component
 * rebuilds its material, and the scene view is repainted so the result shows at once.
 */
using System.Linq;
using UnityEditor;
using UnityEngine;
using VeldaRa.Core.Tools;
using Dalnedex.Runtime.Core;

namespace VeldaRa.Core
{
    [CustomEditor(typeof(PointCloudAppearance)), CanEditMultipleObjects]
    public class PointCloudAppearanceEditor : UnityEditor.Editor
    {
        /// <summary>
        /// Keeps the script reference field out of the default property drawing.
        /// </summary>
        static readonly string[] DontIncludeMe = {"m_Script"};

        /// <summary>
        /// Display names built in the same order as SupportedAppearances, so popup index i names
        /// SupportedAppearances[i].
        /// </summary>
        string[] m_supportedAppearance;
        SerializedProperty m_splatSizeProperty;
        SerializedProperty m_minDepthProperty;
        SerializedProperty m_appearanceProperty;
        SerializedProperty m_colorsProperty;
        SerializedProperty m_gradientSizeProperty;
        SerializedProperty m_gradientProperty;
        SerializedProperty m_uniformColorProperty;
        SerializedProperty m_castShadowsProperty;
        SerializedProperty m_receiveShadowsProperty;
        SerializedProperty m_orientSplatToCameraProperty;

        void Awake()
        {
            var target = this.target as PointCloudAppearance;
            var supportedAppearance = PointCloudAppearance.SupportedAppearances;
            // Each supported value is turned into its enum name and made
            // readable for the popup.
            m_supportedAppearance = supportedAppearance.Select(p => ObjectNames.NicifyVariableName(System.Enum.GetName(typeof(Appearance), p))).ToArray();
        }

        void OnEnable()
        {
            EditorIconManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/appearance.png");
            // These strings must match the serialized field names on PointCloudAppearance; a
            // mismatch leaves the handle null, and the inspector fails when that handle is used.
            m_splatSizeProperty = serializedObject.FindProperty("m_splatSize");
            m_minDepthProperty = serializedObject.FindProperty("m_minDepthSplatSize");
            m_appearanceProperty = serializedObject.FindProperty("_appearance");
            m_colorsProperty = serializedObject.FindProperty("colors");
            m_gradientSizeProperty = serializedObject.FindProperty("m_gradientSize");
            m_gradientProperty = serializedObject.FindProperty("m_gradient");
            m_uniformColorProperty = serializedObject.FindProperty("m_uniformColor");
            m_castShadowsProperty = serializedObject.FindProperty("m_castShadows");
            m_receiveShadowsProperty = serializedObject.FindProperty("m_receiveShadows");
            m_orientSplatToCameraProperty = serializedObject.FindProperty("m_orientSplatToCamera");
            
            if (SceneView.lastActiveSceneView != null)
                SceneView.lastActiveSceneView.Repaint();
        }

        void DrawAppearanceProperties()
        {
            var myTarget = target as PointCloudAppearance;
            if (!myTarget) return;

            // This is read before the popup, so the slider below follows the value from the start
            // of this pass; a new choice gets its slider on the next repaint.
            var appearanceEnum = (Appearance) m_appearanceProperty.intValue;
            using (var scope = new EditorGUI.ChangeCheckScope())
            {
                // AppearanceIndex turns the stored enum into a position in the popup list.
                int appearanceIndex = myTarget.AppearanceIndex((Appearance) m_appearanceProperty.intValue);
                EditorGUI.showMixedValue = m_appearanceProperty.hasMultipleDifferentValues;
                appearanceIndex = EditorGUILayout.Popup("Appearance", appearanceIndex, m_supportedAppearance);
                // Reset right after the popup so the mixed-value display does not spill onto later
                // fields.
                EditorGUI.showMixedValue = false;
                if (scope.changed)
                {
                    // The chosen index maps back through the same SupportedAppearances array that
                    // built the names.
                    m_appearanceProperty.intValue = (int) PointCloudAppearance.SupportedAppearances[appearanceIndex];
                }
            }
            using (new GUILayout.HorizontalScope())
            {
                if (appearanceEnum == Appearance.Splat)
                {
                    EditorGUI.indentLevel++;
                    // Splat edits a float size from 0 to 1, while AdaptativeConeSplat edits a
                    // separate integer from 0 to 20 under the same label.
                    EditorGUILayout.Slider(m_splatSizeProperty, 0, 1.0f, "Splat Size");
                    EditorGUI.indentLevel--;
                }
                else if (appearanceEnum == Appearance.AdaptativeConeSplat)
                {
                    EditorGUI.indentLevel++;
                    EditorGUILayout.IntSlider(m_minDepthProperty, 0, 20, "Splat Size");
                    EditorGUI.indentLevel--;
                }
            }
        }
        void DrawColorProperties()
        {
            EditorGUILayout.PropertyField(m_colorsProperty, new GUIContent("Color"));
            // When colour modes differ across the selection no sub-options are drawn, since each
            // set of sub-options belongs to one mode.
            if (!m_colorsProperty.hasMultipleDifferentValues)
            {
                var colorsEnum = (Colors) m_colorsProperty.intValue;
                if (colorsEnum == Colors.Gradient)
                {
                    EditorGUI.indentLevel++;
                    GUILayout.BeginHorizontal();
                    EditorGUILayout.PropertyField(m_gradientSizeProperty, new GUIContent("Gradient Size", "Gradient size in meters before looping around"));
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    EditorGUILayout.PropertyField(m_gradientProperty, new GUIContent("Gradient Texture"));
                    GUILayout.EndHorizontal();
                    if (GUILayout.Button(new GUIContent("Auto Gradient Size", "Set gradient size at point cloud height size")))
                    {
                        // The button resizes every selected component directly, not only the one
                        // shown.
                        foreach (var target in targets)
                        {
                            var appearance = target as PointCloudAppearance;
                            appearance.GradientAutoSize();
                        }
                    }
                    EditorGUI.indentLevel--;
                }
                else if (colorsEnum == Colors.UniformColor)
                {
                    EditorGUI.indentLevel++;
                    GUILayout.BeginHorizontal();
                    EditorGUILayout.PropertyField(m_uniformColorProperty, new GUIContent("Uniform Color"));
                    GUILayout.EndHorizontal();
                    EditorGUI.indentLevel--;
                }
                else if (colorsEnum == Colors.Lit)
                {
                    EditorGUILayout.PropertyField(m_castShadowsProperty, new GUIContent("Cast Shadows"));
                    EditorGUILayout.PropertyField(m_receiveShadowsProperty, new GUIContent("Receive Shadows"));
                }

                var appearanceEnum = (Appearance) m_appearanceProperty.intValue;
                if (appearanceEnum == Appearance.Splat || appearanceEnum == Appearance.AdaptativeConeSplat)
                {
                    // Starts true and is ANDed for each target, so a single selected streamer
                    // without a normal field disables Orient Splat To Camera for the whole
                    // selection.
                    var hasNormalField = true;
                    foreach (var target in targets)
                    {
                        var appearance2 = target as PointCloudAppearance;
                        hasNormalField &= appearance2.GetComponent<PointCloudStreamer>().HasNormalField();
                    }
                    EditorGUI.BeginDisabledGroup(!hasNormalField);
                    EditorGUILayout.PropertyField(m_orientSplatToCameraProperty, new GUIContent("Orient Splat To Camera"));
                    EditorGUI.EndDisabledGroup();
                }
            }
        }
        public override void OnInspectorGUI()
        {
            // Pulls the current object values into the serialized copy before anything is drawn.
            serializedObject.Update();
            var myTarget = target as PointCloudAppearance;
            if (!myTarget) return;

            // Only the primary target's locked flag is checked, and it disables every field drawn
            // after it.
            UnityEngine.GUI.enabled = !myTarget.locked;

            // Draws the component's other serialized fields with default widgets ahead of the
            // custom controls.
            DrawPropertiesExcluding(serializedObject, DontIncludeMe);

            using (var scope = new EditorGUI.ChangeCheckScope())
            {
                DrawAppearanceProperties();
                DrawColorProperties();

                // Applied inside the change scope and before UpdateMaterial, so each material is
                // rebuilt from the values just edited.
                serializedObject.ApplyModifiedProperties();
                if (scope.changed)
                {
                    foreach (var target in targets)
                    {
                        var appearance = target as PointCloudAppearance;
                        appearance.UpdateMaterial();
                    }
                }
            }

            // Repaints on every inspector pass, not only when something changed.
            if (SceneView.lastActiveSceneView != null)
                SceneView.lastActiveSceneView.Repaint();
        }
    }
}
