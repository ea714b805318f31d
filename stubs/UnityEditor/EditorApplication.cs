// Stands in for the editor application and its global state: EditorApplication, Selection, Undo,
// ObjectNames, EditorUserBuildSettings/BuildTarget and EditorSettings/SerializationMode.
// EditorApplication.ExecuteMenuItem(path) runs the static [MenuItem] method with exactly that path
// (validate functions excluded) found in the loaded assemblies; false when there is none. An
// exception from the item is logged, as Unity does. Windows shown by the item are printed when it
// returns (see EditorWindow). EnterPlaymode/ExitPlaymode/Step drive UnityEngine's HostLoop: Step runs
// one frame (pending Start, then Update, then the frame's Object.Destroy calls).
// Selection.selectionChanged is raised when the selection changes, after the change; a change made
// by a handler raises it again once that handler returns.
// Stand-in-only hook (internal): EditorApplication.HierarchyGui(Event e) runs one hierarchy-window GUI
// pass: with Event.current = e, hierarchyWindowItemOnGUI is called for each visible scene GameObject
// (its instance id and row rect), as the Hierarchy window does for its rows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public sealed class EditorApplication
    {
        public delegate void HierarchyWindowItemCallback(int instanceID, Rect selectionRect);

        public static HierarchyWindowItemCallback hierarchyWindowItemOnGUI;

        public static bool isPlaying => Application.isPlaying;

        public static void EnterPlaymode()
        {
            if (!Application.isPlaying) HostLoop.EnterPlayMode();
        }

        public static void ExitPlaymode()
        {
            if (Application.isPlaying) HostLoop.ExitPlayMode();
        }

        public static void Step() => HostLoop.Step();

        public static bool ExecuteMenuItem(string menuItemPath)
        {
            MethodInfo l_method = EditorTypes.Methods<MenuItem>()
                .Where(p_item => !p_item.Value.validate && p_item.Value.menuItem == menuItemPath)
                .Select(p_item => p_item.Key).FirstOrDefault();
            if (l_method == null) return false;
            EditorWindow.HostCall(() =>
            {
                try { l_method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
            });
            return true;
        }

        internal static void HierarchyGui(Event p_event)
        {
            Event l_previous = Event.current;
            Event.current = p_event;
            try
            {
                int l_row = 0;
                foreach (GameObject l_go in GameObject.s_scene.ToArray())
                    if (l_go && (l_go.hideFlags & HideFlags.HideInHierarchy) == 0)
                        hierarchyWindowItemOnGUI?.Invoke(l_go.GetInstanceID(), new Rect(0f, 16f * l_row++, 300f, 16f));
            }
            finally { Event.current = l_previous; }
        }
    }

    public sealed class Selection
    {
        static Object[] s_objects = new Object[0];
        static Object s_active;
        static bool s_raising, s_pending;

        public static Action selectionChanged;

        public static Object activeObject
        {
            get => s_active ? s_active : null;
            set => Set(value ? new[] { value } : new Object[0], value);
        }

        public static GameObject activeGameObject
        {
            get => activeObject is Component l_component ? l_component.gameObject : activeObject as GameObject;
            set => activeObject = value;
        }

        public static Object[] objects
        {
            get => s_objects.Where(p_object => p_object).ToArray();
            set
            {
                Object[] l_objects = (value ?? new Object[0]).Where(p_object => p_object).Distinct().ToArray();
                Set(l_objects, l_objects.Contains(s_active) ? s_active : l_objects.FirstOrDefault());
            }
        }

        public static GameObject[] gameObjects => objects.OfType<GameObject>().ToArray();

        static void Set(Object[] p_objects, Object p_active)
        {
            if (p_active == s_active && p_objects.SequenceEqual(s_objects)) return;
            s_objects = p_objects;
            s_active = p_active;
            if (s_raising)
            {
                s_pending = true;
                return;
            }
            s_raising = true;
            try
            {
                for (int l_round = 0; l_round < 10; l_round++)
                {
                    s_pending = false;
                    try { selectionChanged?.Invoke(); }
                    catch (Exception e) { Debug.LogError(e); }
                    if (!s_pending) break;
                }
            }
            finally { s_raising = false; }
        }
    }

    /// <summary>Nothing is recorded: there is no undo here.</summary>
    public sealed class Undo
    {
        static int s_group;

        public static void RecordObject(Object objectToUndo, string name) { }

        public static int GetCurrentGroup() => s_group;
    }

    public sealed class ObjectNames
    {
        /// <summary>Drops a leading "m_", "_" or "k" before a capital, capitalises the first letter and
        /// puts a space before each capital that starts a word: "m_splatSize" -> "Splat Size",
        /// "HTMLParser" -> "HTML Parser", "SPLATTED" -> "SPLATTED".</summary>
        public static string NicifyVariableName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            int l_start = name.StartsWith("m_") ? 2 : name.StartsWith("_") ? 1 : name.Length > 1 && name[0] == 'k' && char.IsUpper(name[1]) ? 1 : 0;
            var l_text = new StringBuilder();
            for (int i = l_start; i < name.Length; i++)
            {
                char c = name[i];
                if (l_text.Length == 0)
                {
                    l_text.Append(char.ToUpperInvariant(c));
                    continue;
                }
                char l_previous = name[i - 1];
                bool l_nextLower = i + 1 < name.Length && char.IsLower(name[i + 1]);
                if (char.IsUpper(c) && (char.IsLower(l_previous) || char.IsDigit(l_previous) || (char.IsUpper(l_previous) && l_nextLower)))
                    l_text.Append(' ');
                l_text.Append(c);
            }
            return l_text.ToString();
        }
    }

    public enum BuildTarget { StandaloneWindows64 = 19 }

    public sealed class EditorUserBuildSettings
    {
        public static BuildTarget selectedStandaloneTarget { get; set; }
    }

    public enum SerializationMode { Mixed = 0, ForceText = 2 }

    public sealed class EditorSettings
    {
        public static SerializationMode serializationMode { get; set; }
    }
}
