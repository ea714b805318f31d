using System.Reflection;
using UnityEditor;

namespace VeldaRa.Core.Tools
{
    /// <summary>
    /// class for changing editor icon of a GameObject
    /// </summary>
    public static class EditorIconeManager
    {
        /// <summary>
        /// Set the streamer editor icon on an object
        /// </summary>
        public static void SetIcon(object p_go, string p_tex)
        {
            var type = typeof(EditorGUIUtility);
            MethodInfo info = type.GetMethod("SetIconForObject", BindingFlags.NonPublic | BindingFlags.Static);
            info?.Invoke(null, new [] { p_go, EditorGUIUtility.FindTexture("Packages/com.dalralix.dalnedex/Editor/Menu/Resources/streamer.png") });

        }
    }
}
