// Stands in for the scene-view handles: Handles, HandleUtility, Tools and Tool. Nothing is drawn. A
// handle returns the value it is given unless the host drives it through UnityEngine's HostInput:
// PositionHandle takes a queued Vector3 under the label "PositionHandle", RotationHandle a
// Quaternion under "RotationHandle", Slider a Vector3 (the new position) or a number (a move along
// its direction) under "Slider"; each take sets GUI.changed. Slider calls its cap function as Unity
// does when drawing. HandleUtility works with the camera of the scene view being drawn (see
// SceneView), else of SceneView.lastActiveSceneView: GUIPointToWorldRay turns a GUI point (pixels,
// y down) into the ray through it; GetHandleSize gives the world size of 80 pixels at that point.
using System;
using UnityEngine;

namespace UnityEditor
{
    public sealed class Handles
    {
        public delegate void CapFunction(int controlID, Vector3 position, Quaternion rotation, float size, EventType eventType);

        public static Color color { get; set; } = Color.white;

        public static Vector3 PositionHandle(Vector3 position, Quaternion rotation)
        {
            EditorGUI.Input("PositionHandle", ref position);
            return position;
        }

        public static Quaternion RotationHandle(Quaternion rotation, Vector3 position)
        {
            EditorGUI.Input("RotationHandle", ref rotation);
            return rotation;
        }

        public static Vector3 Slider(Vector3 position, Vector3 direction, float size, CapFunction capFunction, float snap)
        {
            capFunction?.Invoke(0, position, Quaternion.LookRotation(direction), size, Event.current?.type ?? EventType.Repaint);
            object l_input = null;
            if (EditorGUI.Input("Slider", ref l_input))
                position = l_input is Vector3 l_position ? l_position : position + Vector3.Normalized(direction) * Convert.ToSingle(l_input, System.Globalization.CultureInfo.InvariantCulture);
            return position;
        }

        public static void ConeHandleCap(int controlID, Vector3 position, Quaternion rotation, float size, EventType eventType) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawAAPolyLine(float width, params Vector3[] points) { }
        public static void BeginGUI() { }
        public static void EndGUI() { }
    }

    public static class HandleUtility
    {
        static Camera CurrentCamera => (SceneView.s_drawing ?? SceneView.lastActiveSceneView).camera;

        public static float GetHandleSize(Vector3 position)
        {
            Camera l_camera = CurrentCamera;
            Transform l_transform = l_camera.transform;
            float l_viewHeight = l_camera.orthographic
                ? 2f * l_camera.orthographicSize
                : 2f * Math.Abs(Vector3.Dot(position - l_transform.position, l_transform.rotation * Vector3.forward)) * (float)Math.Tan(l_camera.fieldOfView * Math.PI / 360.0);
            return l_viewHeight * 80f / Math.Max(1, l_camera.pixelHeight);
        }

        public static Ray GUIPointToWorldRay(Vector2 position)
        {
            Camera l_camera = CurrentCamera;
            Transform l_transform = l_camera.transform;
            Quaternion l_rotation = l_transform.rotation;
            float l_x = 2f * position.x / Math.Max(1, l_camera.pixelWidth) - 1f;
            float l_y = 1f - 2f * position.y / Math.Max(1, l_camera.pixelHeight);
            Vector3 l_right = l_rotation * Vector3.right, l_up = l_rotation * Vector3.up, l_forward = l_rotation * Vector3.forward;
            if (l_camera.orthographic)
            {
                float l_half = l_camera.orthographicSize;
                return new Ray(l_transform.position + l_right * (l_x * l_half * l_camera.aspect) + l_up * (l_y * l_half), l_forward);
            }
            float l_tan = (float)Math.Tan(l_camera.fieldOfView * Math.PI / 360.0);
            return new Ray(l_transform.position, l_forward + l_right * (l_x * l_tan * l_camera.aspect) + l_up * (l_y * l_tan));
        }
    }

    public static class Tools
    {
        public static Tool current { get; set; } = Tool.Move;
    }

    public enum Tool { None = -1, Move = 1 }
}
