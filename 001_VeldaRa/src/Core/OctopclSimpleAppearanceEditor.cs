using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;
using Dalnedex.Runtime.Core;

namespace VeldaRa.Core
{
   [CustomEditor(typeof(PointCloudSimpleAppearance))]
    public class OctopclSimpleAppearanceEditor : UnityEditor.Editor
    {   
        int m_appearanceIndex;
        string[] m_supportedAppearance;
        void Awake()
        {
            var m_script = target as PointCloudSimpleAppearance;
            List<string> supported = new List<string>();
            foreach (Appearance app in m_script.supported_appearance)
                supported.Add(Enum.GetName(typeof(Appearance), app));
            m_supportedAppearance = supported.ToArray();
            m_appearanceIndex = m_script.AppearanceIndex(m_script.appearance);
        }

        void OnEnable()
        {
            VeldaRa.Core.Tools.EditorIconeManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/appearance.png");
             if (SceneView.lastActiveSceneView != null)
                    SceneView.lastActiveSceneView.Repaint();
        }

        public override void OnInspectorGUI()
        {
            var m_script = (target as PointCloudSimpleAppearance);
            UnityEngine.GUI.enabled = !m_script.locked;
            DrawDefaultInspector();
            m_appearanceIndex = m_script.AppearanceIndex(m_script.appearance);
            m_appearanceIndex = EditorGUILayout.Popup("Appearance", m_appearanceIndex, m_supportedAppearance);
            if (m_script.appearance != m_script.supported_appearance[m_appearanceIndex])
                m_script.appearance = m_script.supported_appearance[m_appearanceIndex];
            
            m_script.postProcess = (PostProcess)EditorGUILayout.EnumPopup("Post process", m_script.postProcess);

            if(m_script.appearance != Appearance.Point)
            {
                EditorGUILayout.BeginHorizontal();
                m_script._splat_size  =  EditorGUILayout.FloatField("Splat Size ",  m_script._splat_size);
                EditorGUILayout.EndHorizontal();
            }
            m_script.UpdateMaterial();
            if (SceneView.lastActiveSceneView != null)
                    SceneView.lastActiveSceneView.Repaint();
        }
    }
}
