// Stand-in-only host hooks (internal; reached by the UnityEditor stand-in, the tests and the example
// host): Unity's player loop and message dispatch, driven by the host instead of an engine.
//
//   HostLoop.EnterPlayMode()  Application.isPlaying = true; Awake/OnEnable for the scene scripts that
//                             have not had them yet (those without [ExecuteInEditMode]).
//   HostLoop.Step()           one frame: pending Start (before the first Update), then Update on every
//                             enabled script of an active object (in edit mode only [ExecuteInEditMode]
//                             scripts), then the Object.Destroy calls made during the frame.
//   HostLoop.ExitPlayMode()   OnDisable for the scripts that only run in play mode (they start afresh
//                             on the next EnterPlayMode); Application.isPlaying = false.
//   HostLoop.Validate(obj)    OnValidate on obj, as the editor does after changing a serialized value.
//   HostLoop.Send(obj, name)  calls the message method `name` (no parameters, any accessibility, the
//                             most-derived declaration only); exceptions are logged as Unity does.
//
// Camera.Render() (Camera.cs) runs pending Start and then OnRenderObject with Camera.current set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class HostLoop
    {
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal static void EnterPlayMode()
        {
            Application.s_isPlaying = true;
            foreach (MonoBehaviour mb in SceneScripts()) Activate(mb);
        }

        internal static void Step()
        {
            RunPendingStarts();
            foreach (MonoBehaviour mb in SceneScripts())
                if (Runs(mb) && mb.m_enableSent && mb.m_started && Alive(mb)) Send(mb, "Update");
            foreach (Object o in s_pendingDestroy.ToArray()) Object.DestroyImmediate(o);
            s_pendingDestroy.Clear();
        }

        internal static void ExitPlayMode()
        {
            foreach (MonoBehaviour mb in SceneScripts())
                if (!ExecutesInEditMode(mb.GetType()))
                {
                    Deactivate(mb);
                    mb.m_awoken = mb.m_started = false;
                }
            s_pendingDestroy.Clear();
            Application.s_isPlaying = false;
        }

        internal static void Validate(Object obj) => Send(obj, "OnValidate");

        /// <summary>The scripts of the scene's active GameObjects, in creation order.</summary>
        internal static List<MonoBehaviour> SceneScripts() =>
            GameObject.s_scene.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.m_components.OfType<MonoBehaviour>()).ToList();

        internal static void RunPendingStarts()
        {
            foreach (MonoBehaviour mb in SceneScripts())
                if (Runs(mb) && mb.m_enableSent && !mb.m_started && Alive(mb))
                {
                    mb.m_started = true;
                    Send(mb, "Start");
                }
        }

        static bool Alive(MonoBehaviour mb) => !mb.m_destroyed && !mb.gameObject.m_destroyed;

        internal static bool ExecutesInEditMode(Type t) => t.IsDefined(typeof(ExecuteInEditMode), true);

        /// <summary>Whether the script's messages run now: always in play mode, in edit mode only with
        /// [ExecuteInEditMode].</summary>
        internal static bool Runs(MonoBehaviour mb) => Application.isPlaying || ExecutesInEditMode(mb.GetType());

        /// <summary>Awake (once) and OnEnable (when enabled) for a script of an active object that runs now.</summary>
        internal static void Activate(MonoBehaviour mb)
        {
            if (!Runs(mb) || !mb.gameObject.activeInHierarchy || mb.gameObject.m_destroying) return;
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                Send(mb, "Awake");
            }
            if (mb.m_Enabled && !mb.m_enableSent && Alive(mb))
            {
                mb.m_enableSent = true;
                Send(mb, "OnEnable");
            }
        }

        internal static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.m_enableSent) return;
            mb.m_enableSent = false;
            Send(mb, "OnDisable");
        }

        internal static void Send(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        /// <summary>The parameterless method of that name declared nearest to the object's own class,
        /// public or not; UnityEngine's own classes declare none.</summary>
        static MethodInfo FindMessage(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            if (s_messages.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t.Assembly != typeof(HostLoop).Assembly; t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                if (found != null && !found.IsAbstract) break;
                found = null;
            }
            s_messages[key] = found;
            return found;
        }
    }
}
