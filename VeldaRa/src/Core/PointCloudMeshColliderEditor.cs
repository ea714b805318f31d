/*
 * Custom inspector for PointCloudMeshCollider that sets the collider icon when enabled and draws
 * every serialized field except the script reference, for one object at a time.
 */
using UnityEditor;
using VeldaRa.Core.Tools;
using Dalnedex.Runtime.Core;

namespace VeldaRa.Core
{
    [CustomEditor(typeof(PointCloudMeshCollider))]
    public class PointCloudMeshColliderEditor : UnityEditor.Editor
    {
        static readonly string[] DontIncludeMe = { "m_Script" };

        void OnEnable()
        {
            EditorIconManager.SetIcon(target, "Packages/com.dalralix.dalnedex/Editor/Menu/Resources/collider.png");
        }

        public override void OnInspectorGUI()
        {
            DrawPropertiesExcluding(serializedObject, DontIncludeMe);
        }
    }
}
