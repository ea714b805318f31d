// Stands in for the editor attributes Unity reads by reflection: MenuItem (EditorApplication.ExecuteMenuItem),
// CustomEditor and CanEditMultipleObjects (Editor.CreateEditor), CustomPropertyDrawer (PropertyField),
// InitializeOnLoad (run by the host on load) and SettingsProvider (SettingsProvider.CreateAll).
using System;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItem : Attribute
    {
        internal readonly string menuItem;
        internal readonly bool validate;
        internal readonly int priority;

        public MenuItem(string itemName) : this(itemName, false, 1000) { }

        public MenuItem(string itemName, bool isValidateFunction, int priority)
        {
            menuItem = itemName;
            validate = isValidateFunction;
            this.priority = priority;
        }
    }

    /// <summary>Declares the inspected type; as in Unity, subclasses of it do not get the editor.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CustomEditor : Attribute
    {
        internal readonly Type inspectedType;
        public CustomEditor(Type inspectedType) => this.inspectedType = inspectedType;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CanEditMultipleObjects : Attribute { }

    /// <summary>The drawer serves fields of that type, or fields carrying that PropertyAttribute.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CustomPropertyDrawer : Attribute
    {
        internal readonly Type type;
        public CustomPropertyDrawer(Type type) => this.type = type;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InitializeOnLoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class SettingsProviderAttribute : Attribute { }
}
