/*
 * Adds a named shader to the always-included shader list in the project graphics settings,
 * skipping it when it is already listed.
 */
using UnityEngine;
using UnityEditor;

namespace VeldaRa.Core
{
    public class OctopclUtilsEditor : UnityEditor.Editor
    {
        //https://forum.unity.com/threads/how-to-add-a-shader-to-the-always-included-shaders-list.426524/#post-5476118
        public static void AddAlwaysIncludedShader(string p_shaderName)
        {
            // Shader.Find returns null for an unknown name, and the method then leaves the
            // settings untouched.
            Shader l_loadedShader = Shader.Find(p_shaderName);
            if (l_loadedShader == null)
                return;

            var l_graphicsSettingsObj = AssetDatabase.LoadAssetAtPath<UnityEngine.Rendering.GraphicsSettings>("ProjectSettings/GraphicsSettings.asset");
            var l_serializedObject = new SerializedObject(l_graphicsSettingsObj);
            var l_arrayProp = l_serializedObject.FindProperty("m_AlwaysIncludedShaders");
            bool l_isAlreadyIncluded = false;
            // Compares object references, so the same shader is never appended twice.
            for (int i = 0; i < l_arrayProp.arraySize; ++i)
            {
                var l_propRef = l_arrayProp.GetArrayElementAtIndex(i);
                if(l_loadedShader == l_propRef.objectReferenceValue)
                {
                    l_isAlreadyIncluded = true;
                    break;
                }
            }

            if(!l_isAlreadyIncluded)
            {
                // Inserting at arraySize appends a new last slot, which is then pointed at the
                // shader.
                int l_arrayIndex = l_arrayProp.arraySize;
                l_arrayProp.InsertArrayElementAtIndex(l_arrayIndex);
                var l_newSetting = l_arrayProp.GetArrayElementAtIndex(l_arrayIndex);
                l_newSetting.objectReferenceValue = l_loadedShader;
                l_serializedObject.ApplyModifiedProperties();
                // Saving after applying writes the change into the project settings asset on disk.
                AssetDatabase.SaveAssets();
            }
        }
    }

}
