/*
 * Custom inspector for PointCloudCollisionScene, for one object at a time, that sets the collider
 * icon when enabled and draws every serialized field except the script reference.
 */
using UnityEditor;
using VeldaRa.Core.Tools;
using Dalnedex.Runtime.Core;

namespace VeldaRa.Core
{
    [CustomEditor(typeof(PointCloudCollisionScene))]
    public class PointCloudCollisionSceneEditor : UnityEditor.Editor
    {
        static readonly string[] DontIncludeMe = { "m_Script" };

        void OnEnable()
        {
            EditorIconManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/collider.png");
        }

        public override void OnInspectorGUI()
        {
            DrawPropertiesExcluding(serializedObject, DontIncludeMe);
            serializedObject.ApplyModifiedProperties();
        }
    }
}
