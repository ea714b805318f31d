/*
 * Custom inspector for PointCloudSimpleAppearance that shows the component's supported appearances
 * as a popup and writes the chosen one back. Awake builds the popup labels from
 * supported_appearance once, so popup positions and list positions match. Each inspector pass
 * re-reads the index from the current appearance. It then draws post-process, and splat size
 * unless the appearance is Point. Last, it calls UpdateMaterial and repaints the scene view.
 */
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
            var l_script = target as PointCloudSimpleAppearance;
            List<string> supported = new List<string>();
            foreach (Appearance app in l_script.supported_appearance)
                supported.Add(Enum.GetName(typeof(Appearance), app));
            m_supportedAppearance = supported.ToArray();
            m_appearanceIndex = l_script.AppearanceIndex(l_script.appearance);
        }

        void OnEnable()
        {
            VeldaRa.Core.Tools.EditorIconManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/appearance.png");
             if (SceneView.lastActiveSceneView != null)
                    SceneView.lastActiveSceneView.Repaint();
        }

        public override void OnInspectorGUI()
        {
            var l_script = (target as PointCloudSimpleAppearance);
            // While the component is locked, the default fields and the custom fields drawn after
            // them are disabled.
            UnityEngine.GUI.enabled = !l_script.locked;
            DrawDefaultInspector();
            // The index is re-read on each pass, so a change made to appearance elsewhere shows in
            // the popup.
            m_appearanceIndex = l_script.AppearanceIndex(l_script.appearance);
            m_appearanceIndex = EditorGUILayout.Popup("Appearance", m_appearanceIndex, m_supportedAppearance);
            // The index maps back through supported_appearance, and the value is assigned only
            // when it differs.
            if (l_script.appearance != l_script.supported_appearance[m_appearanceIndex])
                l_script.appearance = l_script.supported_appearance[m_appearanceIndex];
            
            l_script.postProcess = (PostProcess)EditorGUILayout.EnumPopup("Post process", l_script.postProcess);

            if(l_script.appearance != Appearance.Point)
            {
                EditorGUILayout.BeginHorizontal();
                l_script._splat_size  =  EditorGUILayout.FloatField("Splat Size ",  l_script._splat_size);
                EditorGUILayout.EndHorizontal();
            }
            // UpdateMaterial runs on every inspector redraw, not only when a value changed.
            l_script.UpdateMaterial();
            if (SceneView.lastActiveSceneView != null)
                    SceneView.lastActiveSceneView.Repaint();
        }
    }
}
