using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;
using Dalnedex.Runtime.Core;
using Dalnedex.Runtime.Common.Internal;

namespace VeldaRa.Core
{
    [CustomEditor(typeof(PointCloudAppearance))]
    public class PointCloudAppearanceEditor : UnityEditor.Editor
    {
        int m_appearanceIndex;
        string[] m_supportedAppearance;
        private SerializedProperty m_splatSizeProperty;
        private SerializedProperty m_minDepthProperty;

        private static readonly string[] _dontIncludeMe = new string[] { "m_Script" };

        void Awake()
        {
            var script = target as PointCloudAppearance;
            List<string> supported = new List<string>();
            foreach (Appearance app in script.supported_appearance)
                supported.Add(Enum.GetName(typeof(Appearance), app));
            m_supportedAppearance = supported.ToArray();
            m_appearanceIndex = script.AppearanceIndex(script.appearance);
        }

        void OnEnable()
        {
            Editor.Core.Tools.EditorIconeManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/appearance.png");
            m_splatSizeProperty = this.serializedObject.FindProperty("_splat_size");
            m_minDepthProperty  = this.serializedObject.FindProperty("_min_depth_splat_size");

            if (SceneView.lastActiveSceneView != null)
                SceneView.lastActiveSceneView.Repaint();
        }

        public override void OnInspectorGUI()
        {
            this.serializedObject.Update();

            PointCloudAppearance m_script = target as PointCloudAppearance;

            if(!m_script)
                return;
                    
            GUI.enabled = !m_script.locked;
            DrawPropertiesExcluding(this.serializedObject, _dontIncludeMe);

            m_appearanceIndex = m_script.AppearanceIndex(m_script.appearance);
            m_appearanceIndex = EditorGUILayout.Popup("Appearance", m_appearanceIndex, m_supportedAppearance);
            if (m_script.appearance != m_script.supported_appearance[m_appearanceIndex])
                m_script.appearance = m_script.supported_appearance[m_appearanceIndex];
        
            if(m_script.appearance == Appearance.Depth)
            {
                GUILayout.BeginHorizontal();
                EditorGUILayout.Slider(m_splatSizeProperty, 0f, 20, "Splat Size");
                GUILayout.EndHorizontal();
            }

            if(m_script.appearance == Appearance.PulseHeight || m_script.appearance == Appearance.PulseDepth)
            {
                GUILayout.BeginHorizontal();
                EditorGUILayout.IntSlider(m_minDepthProperty, 0, 20, "Splat size");
                GUILayout.EndHorizontal();
            }

            m_script.colors = (Colors)EditorGUILayout.EnumPopup("Color", m_script.colors);
            if (m_script.colors == Colors.GRADIENT)
            {
                GUILayout.BeginHorizontal();
                m_script._gradientSize = EditorGUILayout.FloatField(new GUIContent("Gradient Size ", "Gradient size in meters before looping around"),  m_script._gradientSize);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                m_script.Gradient      = EditorGUILayout.GradientField("Gradient Texture", m_script.Gradient);
                GUILayout.EndHorizontal();
                if(GUILayout.Button(new GUIContent("Auto Gradient size", "Set gradient size at point cloud height size")))
                    m_script.GradientAutoSize();
            }

            m_script.postProcess = (PostProcess)EditorGUILayout.EnumPopup("Post process", m_script.postProcess);

            if (m_script.postProcess.Equals(PostProcess.EDL))
            {
                GUILayout.BeginHorizontal();
                m_script._edlRadius =  EditorGUILayout.FloatField("EDL Radius ",  m_script._edlRadius);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                m_script._edlMagnitude = EditorGUILayout.FloatField("EDL Magnitude ",  m_script._edlMagnitude);
                GUILayout.EndHorizontal();
            }
            m_script.UpdateMaterial();

            if (SceneView.lastActiveSceneView != null)
                SceneView.lastActiveSceneView.Repaint();

            this.serializedObject.ApplyModifiedProperties();
        }
    }
}
