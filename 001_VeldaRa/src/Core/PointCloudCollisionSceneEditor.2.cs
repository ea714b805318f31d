using VeldaRa.Core.Tools;
using Dalnedex.Runtime.Core;
using UnityEditor;

namespace VeldaRa.Core
{

    [CustomEditor(typeof(PointCloudCollisionScene))]
    public class PointCloudCollisionSceneEditor : UnityEditor.Editor
    {
        private static readonly string[] DontIncludeMe = { "m_Script" };

        private void OnEnable()
        {
            EditorIconeManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/collider.png");
        }

        public override void OnInspectorGUI()
        {
            DrawPropertiesExcluding(serializedObject, DontIncludeMe);
        }
    }
}
