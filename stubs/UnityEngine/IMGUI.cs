// Stands in for UnityEngine's immediate-mode GUI: GUI, GUILayout, GUIContent, GUIStyle, GUISkin, Event.
// Nothing is drawn or laid out; a control returns the value it is given unless the host drives it
// through HostInput (below). GUIStyle.CalcSize is an estimate (7 px per character, 18 px high, or the
// fixed size when set). Event.current starts as a Repaint event; a host sets it before sending others.
//
// Stand-in-only host hook, shared with the UnityEditor stand-in (EditorGUILayout controls use it too):
//   HostInput.Enqueue(string label, object value)   queue input for the control with that label;
//                                                   for a button the value is ignored (a click).
//   HostInput.Take<T>(string label, T current)      what a control calls: while GUI.enabled, the first
//                                                   queued value for its label is removed, converted to
//                                                   T, GUI.changed is set and the value returned;
//                                                   otherwise current is returned.
//   HostInput.Click(string label)                   what a button calls: true once per queued click.
//   HostInput.Clear()                               drops what is still queued.
// A button's label is its text, or the name of its image when it has no text.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class HostInput
    {
        static readonly List<KeyValuePair<string, object>> s_queue = new List<KeyValuePair<string, object>>();

        internal static void Enqueue(string label, object value) => s_queue.Add(new KeyValuePair<string, object>(label, value));

        internal static void Clear() => s_queue.Clear();

        static bool TryTake(string label, out object value)
        {
            value = null;
            if (!GUI.enabled) return false;
            int i = s_queue.FindIndex(kv => kv.Key == (label ?? ""));
            if (i < 0) return false;
            value = s_queue[i].Value;
            s_queue.RemoveAt(i);
            GUI.changed = true;
            return true;
        }

        internal static T Take<T>(string label, T current)
        {
            if (!TryTake(label, out object v)) return current;
            Type t = typeof(T);
            if (v == null || t.IsInstanceOfType(v)) return (T)v;
            if (t.IsEnum) return (T)(v is string s ? Enum.Parse(t, s) : Enum.ToObject(t, v));
            if (typeof(Enum) == t && current != null) return (T)(object)(v is string s2 ? Enum.Parse(current.GetType(), s2) : Enum.ToObject(current.GetType(), v));
            return (T)Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static bool Click(string label) => TryTake(label, out _);
    }

    public class GUI
    {
        static GUISkin s_skin;

        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static GUISkin skin => s_skin ?? (s_skin = new GUISkin());

        /// <summary>Base of the using-scopes (GUILayout.HorizontalScope and the editor's scopes).</summary>
        public abstract class Scope : IDisposable
        {
            bool m_disposed;
            protected abstract void CloseScope();
            public void Dispose()
            {
                if (m_disposed) return;
                m_disposed = true;
                CloseScope();
            }
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; } = new GUIStyle { name = "box" };
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            alignment = other.alignment; margin = other.margin;
        }

        public string name { get; set; } = "";
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset margin { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            return new Vector2(fixedWidth > 0f ? fixedWidth : 7f * text.Length + 6f, fixedHeight > 0f ? fixedHeight : 18f);
        }
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }

        public static GUIContent none { get; } = new GUIContent("");

        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }

        internal string Label => !string.IsNullOrEmpty(text) ? text : image != null ? image.name : "";
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_kind;
        internal readonly object m_value;
        internal GUILayoutOption(string kind, object value) { m_kind = kind; m_value = value; }
    }

    public class GUILayout
    {
        public static bool Button(string text) => HostInput.Click(text);
        public static bool Button(GUIContent content) => HostInput.Click(content.Label);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) =>
            HostInput.Click(image != null ? image.name : "");

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Space(float pixels) { }

        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);

        public class HorizontalScope : GUI.Scope
        {
            public HorizontalScope(params GUILayoutOption[] options) => BeginHorizontal(options);
            protected override void CloseScope() => EndHorizontal();
        }
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
        public string commandName { get; set; } = "";
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public bool alt { get; set; }
    }
}
