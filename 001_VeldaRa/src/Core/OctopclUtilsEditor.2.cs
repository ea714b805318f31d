using UnityEditor;
using UnityEngine;

#if UNITY_EDITOR

using UnityEngine.Rendering;
using Dalnedex.Runtime.Core;

namespace VeldaRa.Core
{

    //
    // Misc methods for Octopcl
    //
    public class OctopclUtilsEditor : UnityEditor.Editor
    {
        public static void AddAlwaysIncludedShader(string p_shaderName)
        {
            Shader shader = Shader.Find(p_shaderName);
            if (shader == null)
                return;

            GraphicsSettings graphicsSettings = AssetDatabase.LoadAssetAtPath<GraphicsSettings>("ProjectSettings/GraphicsSettings.asset");
            SerializedObject serializedGraphicsSettings = new SerializedObject(graphicsSettings);
            SerializedProperty alwaysIncludedShaders = serializedGraphicsSettings.FindProperty("m_AlwaysIncludedShaders");

            bool hasShader = false;
            for (int i = 0; i < alwaysIncludedShaders.arraySize; i++)
            {
                SerializedProperty arrayElem = alwaysIncludedShaders.GetArrayElementAtIndex(i);
                if (shader == arrayElem.objectReferenceValue)
                {
                    hasShader = true;
                    break;
                }
            }

            if (!hasShader)
            {
                int arrayIndex = alwaysIncludedShaders.arraySize;
                alwaysIncludedShaders.InsertArrayElementAtIndex(arrayIndex);
                SerializedProperty newShader = alwaysIncludedShaders.GetArrayElementAtIndex(arrayIndex);
                newShader.objectReferenceValue = shader;

                serializedGraphicsSettings.ApplyModifiedProperties();

                AssetDatabase.SaveAssets();
            }
        }
    }
}

#endif
