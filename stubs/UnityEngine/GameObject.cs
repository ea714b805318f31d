// Stands in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour: the component list,
// AddComponent (adding [RequireComponent] types first), GetComponent* by assignability, and the
// component lifecycle as Unity documents it (HostLoop.cs sends the messages).
// Every GameObject is active (the project never deactivates one); GetComponent returns a real null
// when nothing matches.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>The scene's GameObjects in creation order (prefab assets are not in it).</summary>
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_isAsset;

        public GameObject() : this("GameObject") { }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            s_scene.Add(this);
        }

        public Transform transform => (Transform)m_components[0];
        /// <summary>The GameObject itself, as in Unity.</summary>
        public GameObject gameObject => this;

        internal bool activeInHierarchy => !m_destroyed && !m_isAsset;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T), true);

        /// <summary>Adds the [RequireComponent] types that are missing first, then the component (without
        /// messages: only the component, for copies and loaded prefabs); in a
        /// scene it gets Awake and OnEnable at once when it runs now (play mode, or [ExecuteInEditMode]),
        /// and in edit mode Reset afterwards, as when the editor adds a component.</summary>
        internal Component AddComponent(Type type, bool messages)
        {
            if (messages) // copies and loaded prefabs bring their required components along
                foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                        if (req != null && GetComponent(req) == null)
                            AddComponent(req, true);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (messages && activeInHierarchy && c is MonoBehaviour mb)
            {
                HostLoop.Activate(mb);
                if (!Application.isPlaying) HostLoop.Send(mb, "Reset");
            }
            return c;
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        /// <summary>This object's component first, then its active children depth-first.</summary>
        public T GetComponentInChildren<T>()
        {
            foreach (GameObject go in Hierarchy())
            {
                Component c = go.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() =>
            Hierarchy().SelectMany(go => go.m_components.Where(c => c is T && !c.m_destroyed)).Cast<T>().ToArray();

        /// <summary>This object and its descendants, depth-first, parents before children.</summary>
        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform.m_children.ToArray())
                foreach (GameObject go in child.gameObject.Hierarchy())
                    yield return go;
        }

        /// <summary>OnDisable on every component of the hierarchy, then OnDestroy on those that got
        /// Awake, then the whole hierarchy is marked destroyed and leaves its parent.</summary>
        internal override void DestroyNow()
        {
            List<GameObject> all = Hierarchy().ToList();
            foreach (GameObject go in all) go.m_destroying = true;
            foreach (GameObject go in all)
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_destroyed) HostLoop.Deactivate(mb);
            foreach (GameObject go in all)
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_destroyed && mb.m_awoken) HostLoop.Send(mb, "OnDestroy");
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components) c.m_destroyed = true;
                go.m_destroyed = true;
                s_scene.Remove(go);
            }
            transform.SetParentRaw(null);
        }

        internal bool m_destroying;

        /// <summary>Awake/OnEnable for every component of the hierarchy that runs now, as for objects
        /// loaded into a scene.</summary>
        internal void ActivateHierarchy()
        {
            foreach (GameObject go in Hierarchy().ToList())
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_destroyed && go.activeInHierarchy) HostLoop.Activate(mb);
        }

        /// <summary>Copies the hierarchy (names, hide flags, local poses, components with their serialized
        /// fields; references inside the hierarchy point to the copies) without sending any message.</summary>
        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneNode(source, map, pairs);
            foreach (var p in pairs) TextSerializer.CopyFields(p.Key, p.Value, map);
            return root;
        }

        static GameObject CloneNode(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name) { hideFlags = src.hideFlags };
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            t.m_LocalPosition = st.m_LocalPosition; t.m_LocalRotation = st.m_LocalRotation; t.m_LocalScale = st.m_LocalScale;
            map[st] = t;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component copy = go.AddComponent(c.GetType(), false);
                copy.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in st.m_children)
                CloneNode(child.gameObject, map, pairs).transform.SetParentRaw(t);
            return go;
        }

        /// <summary>Marks this hierarchy as an asset (a prefab): out of the scene, no messages.</summary>
        internal void MakeAsset()
        {
            foreach (GameObject go in Hierarchy())
            {
                go.m_isAsset = true;
                s_scene.Remove(go);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        internal override void DestroyNow()
        {
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (this is MonoBehaviour mb)
            {
                HostLoop.Deactivate(mb);
                if (mb.m_awoken) HostLoop.Send(mb, "OnDestroy");
            }
            base.DestroyNow();
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_Enabled = true;

        /// <summary>Enabling sends OnEnable (and disabling OnDisable) to a script that already got Awake.</summary>
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && !m_destroyed)
                {
                    if (value) { if (mb.m_awoken) HostLoop.Activate(mb); }
                    else HostLoop.Deactivate(mb);
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Lifecycle state kept by HostLoop.
        internal bool m_awoken, m_enableSent, m_started;
    }
}
