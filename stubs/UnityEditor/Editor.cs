// Stands in for UnityEditor.Editor (custom inspectors) and PropertyDrawer.
// Editor.CreateEditor(target(s)) picks the class declared with [CustomEditor(typeof(<the target's exact
// type>))] among the loaded assemblies (a plain Editor when there is none) and creates it with
// target, targets and serializedObject already set, then runs its Awake and OnEnable (UnityEngine's
// ScriptableObject.CreateInstance hook). When several classes declare the same type, the choice is
// deterministic: one with [CanEditMultipleObjects] first, then the lowest full type name (ordinal);
// so PointCloudFields gets VeldaRa.Core.PointCloudFieldsEditor, not OctopclFieldsEditor, unless the
// caller names the editor type (CreateEditor(target, typeof(...))).
// The default inspector (OnInspectorGUI, DrawDefaultInspector, DrawPropertiesExcluding) draws each
// visible serialized field through EditorGUILayout.PropertyField, which uses [CustomPropertyDrawer]s.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public class Editor : ScriptableObject
    {
        Object[] m_targets;
        SerializedObject m_serializedObject;

        public Object target => m_targets[0];
        public Object[] targets => m_targets;
        public SerializedObject serializedObject => m_serializedObject;

        public virtual void OnInspectorGUI() => DrawDefaultInspector();

        /// <summary>Draws every visible serialized field and applies the edits; true when one changed.</summary>
        public bool DrawDefaultInspector()
        {
            bool l_before = GUI.changed;
            GUI.changed = false;
            m_serializedObject.Update();
            DrawPropertiesExcluding(m_serializedObject);
            m_serializedObject.ApplyModifiedProperties();
            bool l_changed = GUI.changed;
            GUI.changed = l_before || l_changed;
            return l_changed;
        }

        protected internal static void DrawPropertiesExcluding(SerializedObject obj, params string[] propertyToExclude)
        {
            foreach (SerializedProperty l_property in obj.VisibleProperties())
                if (!propertyToExclude.Contains(l_property.name))
                    EditorGUILayout.PropertyField(l_property);
        }

        public static Editor CreateEditor(Object targetObject) => CreateEditor(new[] { targetObject }, null);
        public static Editor CreateEditor(Object targetObject, Type editorType) => CreateEditor(new[] { targetObject }, editorType);
        public static Editor CreateEditor(Object[] targetObjects) => CreateEditor(targetObjects, null);

        /// <summary>Null when no target is given or one is null or destroyed.</summary>
        public static Editor CreateEditor(Object[] targetObjects, Type editorType)
        {
            if (targetObjects == null || targetObjects.Length == 0 || targetObjects.Any(p_target => p_target == null)) return null;
            Type l_type = editorType ?? EditorTypeFor(targetObjects[0].GetType()) ?? typeof(Editor);
            return (Editor)CreateInstance(l_type, p_instance =>
            {
                var l_editor = (Editor)p_instance;
                l_editor.m_targets = (Object[])targetObjects.Clone();
                l_editor.m_serializedObject = new SerializedObject(l_editor.m_targets);
            });
        }

        internal static Type EditorTypeFor(Type inspected) =>
            EditorTypes.All()
                .Where(p_type => typeof(Editor).IsAssignableFrom(p_type) && !p_type.IsAbstract)
                .Where(p_type => p_type.GetCustomAttributes<CustomEditor>(false).Any(p_attr => p_attr.inspectedType == inspected))
                .OrderBy(p_type => p_type.IsDefined(typeof(CanEditMultipleObjects), false) ? 0 : 1)
                .ThenBy(p_type => p_type.FullName, StringComparer.Ordinal)
                .FirstOrDefault();
    }

    public abstract class PropertyDrawer
    {
        internal PropertyAttribute m_attribute;
        internal FieldInfo m_fieldInfo;

        public virtual void OnGUI(Rect position, SerializedProperty property, GUIContent label) =>
            EditorGUI.LabelField(position, label.text, "No GUI Implemented");

        /// <summary>The drawer for a field: one declared for its first PropertyAttribute that has one,
        /// else one declared for the field's type; null when none is.</summary>
        internal static PropertyDrawer For(FieldInfo p_field)
        {
            foreach (PropertyAttribute l_attribute in p_field.GetCustomAttributes<PropertyAttribute>(true))
            {
                Type l_drawer = DrawerType(l_attribute.GetType());
                if (l_drawer != null) return Create(l_drawer, l_attribute, p_field);
            }
            Type l_typeDrawer = DrawerType(p_field.FieldType);
            return l_typeDrawer != null ? Create(l_typeDrawer, null, p_field) : null;
        }

        static PropertyDrawer Create(Type p_type, PropertyAttribute p_attribute, FieldInfo p_field)
        {
            var l_drawer = (PropertyDrawer)Activator.CreateInstance(p_type, true);
            l_drawer.m_attribute = p_attribute;
            l_drawer.m_fieldInfo = p_field;
            return l_drawer;
        }

        static Type DrawerType(Type p_served) =>
            EditorTypes.All()
                .Where(p_type => typeof(PropertyDrawer).IsAssignableFrom(p_type) && !p_type.IsAbstract)
                .Where(p_type => p_type.GetCustomAttributes<CustomPropertyDrawer>(false).Any(p_attr => p_attr.type == p_served))
                .OrderBy(p_type => p_type.FullName, StringComparer.Ordinal)
                .FirstOrDefault();
    }

    /// <summary>The types of the loaded assemblies that reference UnityEditor, where editors, drawers,
    /// menu items and postprocessors live (recomputed when an assembly is loaded).</summary>
    internal static class EditorTypes
    {
        static Type[] s_types = new Type[0];
        static int s_assemblyCount = -1;

        internal static Type[] All()
        {
            Assembly[] l_assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (l_assemblies.Length == s_assemblyCount) return s_types;
            var l_types = new List<Type>();
            foreach (Assembly l_assembly in l_assemblies)
            {
                if (l_assembly.IsDynamic || !l_assembly.GetReferencedAssemblies().Any(p_name => p_name.Name == "UnityEditor")) continue;
                try { l_types.AddRange(l_assembly.GetTypes()); }
                catch (ReflectionTypeLoadException e) { l_types.AddRange(e.Types.Where(p_type => p_type != null)); }
            }
            s_assemblyCount = l_assemblies.Length;
            return s_types = l_types.ToArray();
        }

        /// <summary>Static methods with the attribute, any accessibility.</summary>
        internal static IEnumerable<KeyValuePair<MethodInfo, T>> Methods<T>() where T : Attribute =>
            All().SelectMany(p_type =>
            {
                try { return p_type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                catch (Exception) { return new MethodInfo[0]; }
            }).SelectMany(p_method => p_method.GetCustomAttributes<T>(false).Select(p_attr => new KeyValuePair<MethodInfo, T>(p_method, p_attr)))
            .OrderBy(p_pair => p_pair.Key.DeclaringType.FullName, StringComparer.Ordinal).ThenBy(p_pair => p_pair.Key.Name, StringComparer.Ordinal);
    }
}
