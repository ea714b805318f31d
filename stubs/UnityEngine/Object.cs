// Stands in for UnityEngine.Object and UnityEngine.ScriptableObject: names, hide flags, instance ids,
// Unity's null semantics (a destroyed object compares equal to null and is false as a bool; there is
// deliberately no operator true/false), Instantiate, Destroy/DestroyImmediate and FindObjectsOfType.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        static int s_lastInstanceID;
        readonly int m_instanceID = System.Threading.Interlocked.Increment(ref s_lastInstanceID);
        string m_name = "";
        internal bool m_destroyed;
        /// <summary>Asset path the object was loaded from or saved to ("Assets/..."), null for scene objects.
        /// Set by the asset loaders; the text serializer writes references to such objects by path.</summary>
        internal string m_assetPath;

        public string name
        {
            get => this is Component c ? c.gameObject.name : m_name;
            set { if (this is Component c) c.gameObject.name = value; else m_name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>Unique for each object for the whole run.</summary>
        public int GetInstanceID() => m_instanceID;

        static bool IsAlive(Object o) => (object)o != null && !o.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null, yNull = (object)y == null;
            if (xNull && yNull) return true;
            if (yNull) return !IsAlive(x);
            if (xNull) return !IsAlive(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override int GetHashCode() => m_instanceID;
        public override string ToString() => IsAlive(this) ? $"{name} ({GetType().FullName})" : "null";

        /// <summary>Copies <paramref name="original"/> (a GameObject with its whole hierarchy and the
        /// serialized fields of its components, or a component with its GameObject) under
        /// <paramref name="parent"/>. With instantiateInWorldSpace the copy keeps the original's world
        /// pose, otherwise its local pose is taken relative to the parent. The copy is named
        /// "&lt;name&gt;(Clone)"; its components then receive Awake/OnEnable as new scene objects do.</summary>
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                TextSerializer.CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            Transform t = clone.transform, st = source.transform;
            if (parent != null)
            {
                if (instantiateInWorldSpace)
                {
                    Vector3 pos = st.position; Quaternion rot = st.rotation; Vector3 scale = st.lossyScale;
                    t.SetParentRaw(parent);
                    t.SetWorldPose(pos, rot, scale);
                }
                else t.SetParentRaw(parent);
            }
            clone.ActivateHierarchy();
            return original is Component ? map[original] : clone;
        }

        /// <summary>In play mode the object is destroyed at the end of the current frame (HostLoop.Step);
        /// in edit mode Unity refuses and logs an error, as here.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (!Application.isPlaying)
            {
                Debug.LogError("Destroy may not be called from edit mode! Use DestroyImmediate instead.\n" +
                               "Destroying an object in edit mode destroys it permanently.");
                return;
            }
            HostLoop.s_pendingDestroy.Add(obj);
        }

        /// <summary>Destroys at once: OnDisable then OnDestroy run (for a GameObject, on its components and
        /// on its children too) and the object then compares equal to null. A null or already destroyed
        /// object is ignored.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        /// <summary>The loaded, active scene objects of type T: no assets or prefabs, no objects of
        /// inactive GameObjects, none flagged DontSave.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in GameObject.s_scene.ToArray())
            {
                if (!IsAlive(go) || !go.activeInHierarchy || (go.hideFlags & HideFlags.DontSave) != 0) continue;
                if (go is T g) result.Add(g);
                foreach (Component c in go.m_components)
                    if (c is T tc && IsAlive(c) && (c.hideFlags & HideFlags.DontSave) == 0) result.Add(tc);
            }
            return result.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T), null);

        /// <summary>Host hook: creates the instance, runs <paramref name="init"/> (e.g. to set an editor's
        /// target or to fill deserialized fields) and then Awake and OnEnable, which Unity sends to
        /// ScriptableObjects in edit mode and play mode alike.</summary>
        internal static ScriptableObject CreateInstance(Type type, Action<ScriptableObject> init)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            init?.Invoke(so);
            HostLoop.Send(so, "Awake");
            HostLoop.Send(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            HostLoop.Send(this, "OnDisable");
            HostLoop.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }
}
