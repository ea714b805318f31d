// Stands in for UnityEngine.Camera. Render() draws nothing: it runs the pending Start of the scripts
// that run now, then calls OnRenderObject on every enabled script of an active object with
// Camera.current set to this camera (null again afterwards). WorldToScreenPoint projects for real:
// pixels from the bottom-left corner, z = depth along the camera's forward axis in world units.
// pixelWidth/pixelHeight default to 1920x1080 and can be set by a host or test (internal setters).
using System;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 256, Reflection = 8 }

    public sealed class Camera : Behaviour
    {
        float m_aspect = -1f;

        public static Camera current { get; private set; }

        public CameraType cameraType { get; set; } = CameraType.Game;
        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int pixelWidth { get; internal set; } = 1920;
        public int pixelHeight { get; internal set; } = 1080;

        /// <summary>Width / height of the pixel rectangle unless set.</summary>
        public float aspect
        {
            get => m_aspect > 0f ? m_aspect : (float)pixelWidth / pixelHeight;
            set => m_aspect = value;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = orthographic ? orthographicSize : p.z * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float halfW = halfH * aspect;
            return new Vector3((p.x / halfW + 1f) * 0.5f * pixelWidth, (p.y / halfH + 1f) * 0.5f * pixelHeight, p.z);
        }

        public void Render()
        {
            Camera previous = current;
            current = this;
            try
            {
                HostLoop.RunPendingStarts();
                foreach (MonoBehaviour mb in HostLoop.SceneScripts())
                    if (HostLoop.Runs(mb) && mb.m_enableSent && mb.m_started && !mb.m_destroyed && !mb.gameObject.m_destroyed)
                        HostLoop.Send(mb, "OnRenderObject");
            }
            finally
            {
                current = previous;
            }
        }
    }
}
