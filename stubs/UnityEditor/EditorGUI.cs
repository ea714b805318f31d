// Stands in for Unity's immediate-mode editor GUI: EditorGUI, EditorGUILayout, EditorStyles,
// MessageType and EditorGUIUtility. Nothing is drawn or laid out. A control returns the value it is
// given unless the host drives it through UnityEngine's HostInput, keyed by the control's label:
// the queued value is returned (and GUI.changed set) while GUI.enabled; a SerializedProperty control
// (PropertyField, Slider, IntSlider) writes it into the property instead, converted to the field's
// type (numbers, enum or option names as text, objects; a slider clamps it). A PropertyField without
// a label text is keyed by the pending PrefixLabel's text, else the property's display name
// ("m_minDistance" -> "Min Distance"), then by its field name. Popup takes an index or an option's text.
// Stand-in-only hook (internal): EditorGUI.Drawn, an Action<string> the host or a test may set; each
// label, field and help box reports "<label>: <shown value>" to it (a control without a label takes
// the PrefixLabel before it; a [ShowOnly] field drawn by its PropertyDrawer reports its label and
// text), so what an inspector shows can be read.
// EditorGUIUtility.Load(path) loads an asset by project path, else from "Assets/Editor Default
// Resources/<path>", else null; FindTexture(name) does the same for a texture, and gives a named
// placeholder for a built-in icon name ("console.infoicon"). The non-public SetIconForObject (found
// by reflection by the project) keeps the icon per object; GetIconForObject (internal) reads it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public sealed class EditorGUI
    {
        static readonly Stack<bool> s_changeChecks = new Stack<bool>();
        static readonly Stack<bool> s_disabledGroups = new Stack<bool>();

        /// <summary>Host hook: receives "&lt;label&gt;: &lt;value&gt;" for each control drawn.</summary>
        internal static Action<string> Drawn;

        public static bool showMixedValue { get; set; }
        public static int indentLevel { get; set; }

        /// <summary>A PrefixLabel's text, which labels the next control.</summary>
        internal static string s_prefix;

        internal static void Report(string p_label, object p_value)
        {
            if (string.IsNullOrEmpty(p_label)) p_label = s_prefix ?? "";
            s_prefix = null;
            Drawn?.Invoke(p_label + ": " + (showMixedValue ? "—" : Convert.ToString(p_value, CultureInfo.InvariantCulture)));
        }

        /// <summary>Takes the host's input for the label, if any: true and the value converted to T.</summary>
        internal static bool Input<T>(string p_label, ref T p_value)
        {
            bool l_before = GUI.changed;
            GUI.changed = false;
            T l_value = HostInput.Take(p_label ?? "", p_value);
            bool l_taken = GUI.changed;
            GUI.changed = l_before || l_taken;
            if (l_taken) p_value = l_value;
            return l_taken;
        }

        public static void LabelField(Rect position, string label, string label2) => Report(label, label2);

        public static void BeginChangeCheck()
        {
            s_changeChecks.Push(GUI.changed);
            GUI.changed = false;
        }

        public static bool EndChangeCheck()
        {
            bool l_changed = GUI.changed;
            GUI.changed = (s_changeChecks.Count > 0 && s_changeChecks.Pop()) || l_changed;
            return l_changed;
        }

        public static void BeginDisabledGroup(bool disabled)
        {
            s_disabledGroups.Push(GUI.enabled);
            GUI.enabled = GUI.enabled && !disabled;
        }

        public static void EndDisabledGroup() => GUI.enabled = s_disabledGroups.Count == 0 || s_disabledGroups.Pop();

        /// <summary>changed ends the check when first read (inside the block, as the project reads it),
        /// or when the scope closes.</summary>
        public class ChangeCheckScope : GUI.Scope
        {
            bool m_checked, m_changed;

            public ChangeCheckScope() => BeginChangeCheck();

            public bool changed
            {
                get
                {
                    if (!m_checked)
                    {
                        m_checked = true;
                        m_changed = EndChangeCheck();
                    }
                    return m_changed;
                }
            }

            protected override void CloseScope() => _ = changed;
        }

        public struct DisabledScope : IDisposable
        {
            bool m_open;

            public DisabledScope(bool disabled)
            {
                m_open = true;
                BeginDisabledGroup(disabled);
            }

            public void Dispose()
            {
                if (!m_open) return;
                m_open = false;
                EndDisabledGroup();
            }
        }
    }

    public sealed class EditorGUILayout
    {
        public static int Popup(string label, int selectedIndex, string[] displayedOptions)
        {
            object l_input = null;
            if (EditorGUI.Input(label, ref l_input))
            {
                int l_option = l_input is string l_text ? Array.IndexOf(displayedOptions, l_text) : -1;
                selectedIndex = l_option >= 0 ? l_option : Convert.ToInt32(l_input, CultureInfo.InvariantCulture);
            }
            EditorGUI.Report(label, selectedIndex >= 0 && selectedIndex < displayedOptions.Length ? displayedOptions[selectedIndex] : "");
            return selectedIndex;
        }

        public static Enum EnumPopup(string label, Enum selected)
        {
            object l_input = null;
            if (EditorGUI.Input(label, ref l_input) && selected != null)
                selected = (Enum)SerializedProperty.ToEnum(selected.GetType(), l_input);
            EditorGUI.Report(label, selected);
            return selected;
        }

        public static float FloatField(string label, float value) => Field(label, value);
        public static float FloatField(GUIContent label, float value) => Field(label.text, value);
        public static float DelayedFloatField(string label, float value) => Field(label, value);
        public static Gradient GradientField(string label, Gradient value) => Field(label, value);

        static T Field<T>(string p_label, T p_value)
        {
            EditorGUI.Input(p_label, ref p_value);
            EditorGUI.Report(p_label, p_value);
            return p_value;
        }

        public static Object ObjectField(string label, Object obj, Type objType, bool allowSceneObjects, params GUILayoutOption[] options)
        {
            object l_input = null;
            if (EditorGUI.Input(label, ref l_input))
            {
                Object l_object = l_input as Object;
                if (l_object is GameObject l_go && typeof(Component).IsAssignableFrom(objType)) l_object = l_go.GetComponent(objType);
                obj = objType.IsInstanceOfType(l_object) ? l_object : null;
            }
            EditorGUI.Report(label, obj != null ? obj.name : "None");
            return obj;
        }

        public static void Slider(SerializedProperty property, float leftValue, float rightValue, string label)
        {
            float l_value = property.floatValue;
            if (EditorGUI.Input(label, ref l_value)) property.floatValue = Mathf.Clamp(l_value, leftValue, rightValue);
            EditorGUI.Report(label, property.floatValue);
        }

        public static void IntSlider(SerializedProperty property, int leftValue, int rightValue, string label)
        {
            int l_value = property.intValue;
            if (EditorGUI.Input(label, ref l_value)) property.intValue = Math.Min(Math.Max(l_value, leftValue), rightValue);
            EditorGUI.Report(label, property.intValue);
        }

        public static void IntSlider(SerializedProperty property, int leftValue, int rightValue, GUIContent label) =>
            IntSlider(property, leftValue, rightValue, label.text);

        public static bool PropertyField(SerializedProperty property, params GUILayoutOption[] options) =>
            PropertyField(property, null, options);

        /// <summary>Draws the property with its [CustomPropertyDrawer] if it has one, else with the
        /// default control for its type. Returns false (no expanded children).</summary>
        public static bool PropertyField(SerializedProperty property, GUIContent label, params GUILayoutOption[] options)
        {
            string l_label = string.IsNullOrEmpty(label?.text) ? EditorGUI.s_prefix ?? property.displayName : label.text;
            PropertyDrawer l_drawer = property.m_field != null ? PropertyDrawer.For(property.m_field) : null;
            if (l_drawer != null)
            {
                l_drawer.OnGUI(new Rect(15f * EditorGUI.indentLevel, 0f, 300f, EditorGUIUtility.singleLineHeight), property, new GUIContent(l_label, label?.tooltip ?? ""));
                return false;
            }
            object l_input = null;
            if (EditorGUI.Input(l_label, ref l_input) || (l_label != property.name && EditorGUI.Input(property.name, ref l_input)))
                property.SetFromInput(l_input);
            object l_shown = property.boxedValue;
            if (property.propertyType == SerializedPropertyType.ObjectReference) l_shown = l_shown is Object l_object && l_object ? l_object.name : "None";
            EditorGUI.Report(l_label, l_shown);
            return false;
        }

        public static void PrefixLabel(string label) => EditorGUI.s_prefix = label;
        public static void PrefixLabel(GUIContent label) => EditorGUI.s_prefix = label.text;
        public static void SelectableLabel(string text, params GUILayoutOption[] options) => EditorGUI.Report("", text);
        public static void LabelField(string label, string label2, params GUILayoutOption[] options) => EditorGUI.Report(label, label2);
        public static void LabelField(string label, GUIStyle style, params GUILayoutOption[] options) => EditorGUI.Report(label, "");
        public static void HelpBox(string message, MessageType type) => EditorGUI.Report(type.ToString(), message);
        public static void Space() { }
        public static Rect BeginHorizontal(params GUILayoutOption[] options) => new Rect();
        public static void EndHorizontal() { }
        public static Rect BeginVertical(params GUILayoutOption[] options) => new Rect();
        public static void EndVertical() { }

        public class HorizontalScope : GUI.Scope
        {
            public HorizontalScope(params GUILayoutOption[] options) => BeginHorizontal(options);
            protected override void CloseScope() => EndHorizontal();
        }
    }

    public sealed class EditorStyles
    {
        public static GUIStyle boldLabel { get; } = new GUIStyle { name = "BoldLabel" };
        public static GUIStyle miniButtonLeft { get; } = new GUIStyle { name = "miniButtonLeft" };
        public static GUIStyle miniButtonMid { get; } = new GUIStyle { name = "miniButtonMid" };
        public static GUIStyle miniButtonRight { get; } = new GUIStyle { name = "miniButtonRight" };
    }

    public enum MessageType { None = 0, Info = 1, Warning = 2, Error = 3 }

    public class EditorGUIUtility
    {
        const string DefaultResources = "Assets/Editor Default Resources/";
        static readonly Dictionary<Object, Texture2D> s_icons = new Dictionary<Object, Texture2D>();
        static readonly Dictionary<string, Texture2D> s_builtinIcons = new Dictionary<string, Texture2D>();

        public static float singleLineHeight => 18f;

        public static Object Load(string path) =>
            AssetDatabase.Load(path, typeof(Object)) ?? AssetDatabase.Load(DefaultResources + path, typeof(Object));

        public static Texture2D FindTexture(string name)
        {
            if (Load(name) is Texture2D l_texture) return l_texture;
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0) return null;
            if (!s_builtinIcons.TryGetValue(name, out l_texture)) s_builtinIcons[name] = l_texture = new Texture2D(16, 16) { name = name };
            return l_texture;
        }

        static void SetIconForObject(Object obj, Texture2D icon)
        {
            if (obj == null) return;
            if (icon == null) s_icons.Remove(obj);
            else s_icons[obj] = icon;
        }

        internal static Texture2D GetIconForObject(Object obj) => obj != null && s_icons.TryGetValue(obj, out Texture2D l_icon) ? l_icon : null;
    }
}
