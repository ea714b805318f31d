// Stands in for UnityEditor.EditorWindow and SceneView. Standard output is the screen: showing a
// window prints a header line "=== <title> (<Type>) ===" and its UI Toolkit tree (UnityEngine's
// VisualTreePrinter, one line per element); closing prints "=== <title> closed ===".
// GetWindow<T>() returns the open window of type T (shown again) or creates one: titleContent is the
// type name, rootVisualElement exists before OnEnable (ScriptableObject.CreateInstance runs Awake and
// OnEnable), then it is shown. Inside a host call (EditorApplication.ExecuteMenuItem) the print of a
// window shown during the call waits for the end of the call, so the caller's titleContent/minSize
// and later changes are on it; outside one it happens at Show. Close() takes the window off the
// open list, then destroys it (OnDisable, OnDestroy).
// Stand-in-only hooks (internal): EditorWindow.s_open (the open windows, oldest first);
// window.Print() prints that window's screen now (e.g. after a host clicked one of its buttons);
// EditorWindow.HostCall(Action) runs a host action with the printing of shown windows deferred to
// its end (ExecuteMenuItem runs its item through it);
// SceneView.SceneGui(Event e) runs one scene GUI pass: Event.current = e (a Repaint event when null),
// then the duringSceneGui event with the scene view (window.SendEvent(e) on the scene view does the
// same; on another window SendEvent runs its OnGUI, if it has one).
// SceneView.lastActiveSceneView is made on first access, with a hidden camera GameObject
// ("SceneCamera", HideAndDontSave, CameraType.SceneView; made again if destroyed) placed from pivot,
// rotation and size (orthographic: orthographicSize = size; perspective: at size / tan(fov / 2)
// behind the pivot).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityEditor
{
    public class EditorWindow : ScriptableObject
    {
        internal static readonly List<EditorWindow> s_open = new List<EditorWindow>();
        static readonly List<EditorWindow> s_toPrint = new List<EditorWindow>();
        internal static int s_hostCalls;

        VisualElement m_root;
        GUIContent m_titleContent = new GUIContent();
        bool m_shown;

        public VisualElement rootVisualElement => m_root ?? (m_root = new VisualElement());
        public GUIContent titleContent { get => m_titleContent; set => m_titleContent = value ?? new GUIContent(); }
        public Vector2 minSize { get; set; }
        public Vector2 maxSize { get; set; }
        public Rect position { get; set; }

        public static T GetWindow<T>() where T : EditorWindow => (T)GetOrCreate(typeof(T), null, null);

        public static EditorWindow GetWindowWithRect(Type t, Rect rect, bool utility, string title) =>
            GetOrCreate(t, title, p_window =>
            {
                p_window.position = rect;
                p_window.minSize = p_window.maxSize = new Vector2(rect.width, rect.height);
            });

        static EditorWindow GetOrCreate(Type p_type, string p_title, Action<EditorWindow> p_init)
        {
            s_open.RemoveAll(p_open => !p_open);
            EditorWindow l_window = s_open.FirstOrDefault(p_open => p_type.IsInstanceOfType(p_open));
            if (l_window == null)
                l_window = (EditorWindow)CreateInstance(p_type, p_instance =>
                {
                    var l_new = (EditorWindow)p_instance;
                    l_new.m_titleContent = new GUIContent(p_title ?? p_type.Name);
                    p_init?.Invoke(l_new);
                });
            l_window.m_shown = false;
            l_window.Show();
            return l_window;
        }

        public void Show()
        {
            if (m_shown || !this) return;
            m_shown = true;
            if (!s_open.Contains(this)) s_open.Add(this);
            if (s_hostCalls > 0)
            {
                if (!s_toPrint.Contains(this)) s_toPrint.Add(this);
            }
            else Print();
        }

        public void Close()
        {
            if (!this) return;
            bool l_wasOpen = s_open.Remove(this);
            s_toPrint.Remove(this);
            if (l_wasOpen && !(this is SceneView)) Console.Out.WriteLine($"=== {titleContent.text} closed ===");
            DestroyImmediate(this);
        }

        public void Repaint() { }

        public bool SendEvent(Event e)
        {
            if (!m_shown || !this) return false;
            if (this is SceneView l_sceneView) l_sceneView.SceneGui(e);
            else
            {
                Event l_previous = Event.current;
                Event.current = e;
                try { HostLoop.Send(this, "OnGUI"); }
                finally { Event.current = l_previous; }
            }
            return true;
        }

        internal void Print()
        {
            Console.Out.WriteLine($"=== {titleContent.text} ({GetType().Name}) ===");
            Console.Out.Write(VisualTreePrinter.Print(rootVisualElement, false));
            Console.Out.Flush();
        }

        /// <summary>Runs a host call; windows shown during it are printed when it ends.</summary>
        internal static void HostCall(Action p_call)
        {
            s_hostCalls++;
            try { p_call(); }
            finally
            {
                if (--s_hostCalls == 0)
                {
                    EditorWindow[] l_windows = s_toPrint.ToArray();
                    s_toPrint.Clear();
                    foreach (EditorWindow l_window in l_windows)
                        if (l_window && s_open.Contains(l_window)) l_window.Print();
                }
            }
        }

        internal void MarkShownWithoutPrint()
        {
            m_shown = true;
            s_open.Add(this);
        }
    }

    public class SceneView : EditorWindow
    {
        static SceneView s_last;
        internal static SceneView s_drawing;

        Camera m_camera;
        Vector3 m_pivot = Vector3.zero;
        Quaternion m_rotation = Quaternion.LookRotation(new Vector3(1f, -1f, 1f));
        float m_size = 10f;
        bool m_orthographic;

        public static event Action<SceneView> duringSceneGui;

        public static SceneView lastActiveSceneView
        {
            get
            {
                if (!s_last)
                {
                    s_last = CreateInstance<SceneView>();
                    s_last.titleContent = new GUIContent("Scene");
                    s_last.MarkShownWithoutPrint();
                }
                return s_last;
            }
        }

        /// <summary>The scene camera, made again if something destroyed it (a host emptying the scene).</summary>
        public Camera camera
        {
            get
            {
                if (!m_camera)
                {
                    var l_go = new GameObject("SceneCamera") { hideFlags = HideFlags.HideAndDontSave };
                    m_camera = l_go.AddComponent<Camera>();
                    m_camera.cameraType = CameraType.SceneView;
                    PlaceCamera();
                }
                return m_camera;
            }
        }

        public Vector3 pivot { get => m_pivot; set { m_pivot = value; PlaceCamera(); } }
        public Quaternion rotation { get => m_rotation; set { m_rotation = value; PlaceCamera(); } }
        public float size { get => m_size; set { m_size = value; PlaceCamera(); } }
        public bool orthographic { get => m_orthographic; set { m_orthographic = value; PlaceCamera(); } }

        public void LookAt(Vector3 point, Quaternion direction, float newSize) => LookAt(point, direction, newSize, m_orthographic, false);

        /// <summary>Moves at once (there are no animations here), whatever instant says.</summary>
        public void LookAt(Vector3 point, Quaternion direction, float newSize, bool ortho, bool instant)
        {
            m_pivot = point;
            m_rotation = direction;
            m_size = newSize;
            m_orthographic = ortho;
            PlaceCamera();
        }

        void PlaceCamera()
        {
            if (!m_camera)
            {
                _ = camera;
                return;
            }
            m_camera.orthographic = m_orthographic;
            m_camera.orthographicSize = m_size;
            float l_distance = m_orthographic ? m_size : m_size / (float)Math.Tan(m_camera.fieldOfView * Math.PI / 360.0);
            m_camera.transform.localRotation = m_rotation;
            m_camera.transform.position = m_pivot - (m_rotation * Vector3.forward) * l_distance;
        }

        internal void SceneGui(Event p_event)
        {
            Event l_previous = Event.current;
            SceneView l_drawing = s_drawing;
            Event.current = p_event ?? new Event { type = EventType.Repaint };
            s_drawing = this;
            try { duringSceneGui?.Invoke(this); }
            catch (Exception e) { Debug.LogError(e); }
            finally
            {
                s_drawing = l_drawing;
                Event.current = l_previous;
            }
        }
    }
}
