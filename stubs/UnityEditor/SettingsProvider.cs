// Stands in for the Project Settings window's pages: SettingsProvider, AssetSettingsProvider and
// [SettingsProvider]. Nothing opens a settings window here; a host or test drives a page through
// Unity's own callbacks: OnActivate (an AssetSettingsProvider creates its editor), OnGUI (draws it:
// Editor.OnInspectorGUI) and OnDeactivate (destroys it).
// Stand-in-only hook (internal): SettingsProvider.CreateAll() calls every static [SettingsProvider]
// method of the loaded assemblies and returns the providers made (settingsPath "Dalnedex" ...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityEditor
{
    public class SettingsProvider
    {
        internal SettingsProvider(string path) => settingsPath = path;

        internal string settingsPath { get; }
        public IEnumerable<string> keywords { get; set; } = new string[0];

        public virtual void OnActivate(string searchContext, VisualElement rootElement) { }
        public virtual void OnGUI(string searchContext) { }
        public virtual void OnDeactivate() { }

        /// <summary>The display names of the properties the object's inspector shows.</summary>
        public static IEnumerable<string> GetSearchKeywordsFromSerializedObject(SerializedObject serializedObject) =>
            serializedObject.VisibleProperties().Select(p_property => p_property.displayName).ToArray();

        internal static SettingsProvider[] CreateAll() =>
            EditorTypes.Methods<SettingsProviderAttribute>()
                .Select(p_method =>
                {
                    try { return p_method.Key.Invoke(null, null) as SettingsProvider; }
                    catch (TargetInvocationException e) { Debug.LogError(e.InnerException); return null; }
                })
                .Where(p_provider => p_provider != null).ToArray();
    }

    public class AssetSettingsProvider : SettingsProvider
    {
        readonly Func<Editor> m_editorCreator;

        public AssetSettingsProvider(string settingsWindowPath, Func<Editor> editorCreator) : base(settingsWindowPath) =>
            m_editorCreator = editorCreator;

        public Editor settingsEditor { get; private set; }

        public override void OnActivate(string searchContext, VisualElement rootElement) => settingsEditor = m_editorCreator?.Invoke();

        public override void OnGUI(string searchContext)
        {
            if (settingsEditor) settingsEditor.OnInspectorGUI();
        }

        public override void OnDeactivate()
        {
            if (settingsEditor) UnityEngine.Object.DestroyImmediate(settingsEditor);
            settingsEditor = null;
        }
    }
}
