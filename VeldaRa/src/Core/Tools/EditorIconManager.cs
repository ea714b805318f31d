/*
 * Sets the editor icon of an object. It looks up EditorGUIUtility's non-public static
 * SetIconForObject by reflection and calls it with the built-in texture found by name. If that
 * method cannot be found, nothing happens.
 */
using System;
using System.Reflection;
using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core.Tools
{
    public static class EditorIconManager
    {
        public static void SetIcon(System.Object p_go, string p_tex)
        {
            Type l_editorGUIUtilityType = typeof(EditorGUIUtility);
            MethodInfo? l_setIcon = l_editorGUIUtilityType.GetMethod("SetIconForObject", BindingFlags.NonPublic | BindingFlags.Static);
            if (l_setIcon!= null)
                l_setIcon.Invoke(null, new object[] { p_go, EditorGUIUtility.FindTexture(p_tex) });
        }
    }
}
