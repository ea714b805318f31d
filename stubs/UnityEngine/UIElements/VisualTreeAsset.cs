// Stands in for UI Toolkit's assets (UnityEngine.UIElements): VisualTreeAsset, a parsed UXML file whose
// CloneTree builds a fresh element tree into a target, and StyleSheet, a USS file kept as text (no
// selector matching). The UXML loader accepts Unity's forms: a <UXML> root; tags prefixed by an xmlns
// naming a C# namespace (xmlns:ui="UnityEngine.UIElements", xmlns:uie="UnityEditor.UIElements",
// xmlns:VeldaRa="VeldaRa.Components"), fully qualified tags (<VeldaRa.Components.View>), or bare
// built-in names. Each element comes from the UxmlFactory<T,TTraits> declared for its type (nested and
// non-public ones included) found by reflection over the loaded assemblies, else from its
// parameterless constructor and VisualElement.UxmlTraits; <Style> tags are skipped.
// Stand-in-only hooks (internal, used by the editor stand-in's AssetDatabase and by tests):
// VisualTreeAsset.FromFile(path) / FromText(uxml, name), StyleSheet.FromFile(path) / FromText(uss,
// name) and StyleSheet.text. They return null, after logging the reason, for an unreadable file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : ScriptableObject
    {
        XElement m_uxml;

        internal static VisualTreeAsset FromFile(string p_path)
        {
            var l_path = p_path.Replace('\\', '/');
            return File.Exists(l_path) ? FromText(File.ReadAllText(l_path), Path.GetFileNameWithoutExtension(l_path)) : null;
        }

        internal static VisualTreeAsset FromText(string p_uxml, string p_name)
        {
            XElement l_root;
            try
            {
                l_root = XDocument.Parse(p_uxml).Root;
            }
            catch (XmlException e)
            {
                Debug.LogError($"{p_name}.uxml: invalid UXML: {e.Message}");
                return null;
            }
            if (l_root.Name.LocalName != "UXML")
            {
                Debug.LogError($"{p_name}.uxml: the root element must be <UXML>, not <{l_root.Name.LocalName}>");
                return null;
            }
            var l_asset = CreateInstance<VisualTreeAsset>();
            l_asset.name = p_name;
            l_asset.m_uxml = l_root;
            return l_asset;
        }

        /// <summary>Builds the template's elements anew and appends them to target.</summary>
        public void CloneTree(VisualElement target)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            foreach (var l_node in m_uxml.Elements())
            {
                var l_element = Create(l_node);
                if (l_element != null)
                    target.Add(l_element);
            }
        }

        VisualElement Create(XElement p_node)
        {
            var l_tag = p_node.Name.LocalName;
            if (l_tag == "Style")
                return null;
            var l_fullName = p_node.Name.NamespaceName.Length > 0 ? p_node.Name.NamespaceName + "." + l_tag : l_tag;
            var l_type = UxmlElementTypes.Find(l_fullName);
            if (l_type == null)
            {
                Debug.LogError($"{name}.uxml: element <{l_fullName}> has no factory");
                return null;
            }
            var l_element = UxmlElementTypes.Create(l_type, new AttributeBag(p_node), new CreationContext());
            foreach (var l_childNode in p_node.Elements())
            {
                var l_child = Create(l_childNode);
                if (l_child != null)
                    l_element.Add(l_child);
            }
            return l_element;
        }

        class AttributeBag : IUxmlAttributes
        {
            readonly XElement m_node;

            internal AttributeBag(XElement p_node) => m_node = p_node;

            public bool TryGetAttributeValue(string attributeName, out string value)
            {
                value = m_node.Attributes().FirstOrDefault(a => !a.IsNamespaceDeclaration && a.Name.LocalName == attributeName)?.Value;
                return value != null;
            }
        }
    }

    public class StyleSheet : ScriptableObject
    {
        internal string text { get; private set; }

        internal static StyleSheet FromFile(string p_path)
        {
            var l_path = p_path.Replace('\\', '/');
            return File.Exists(l_path) ? FromText(File.ReadAllText(l_path), Path.GetFileNameWithoutExtension(l_path)) : null;
        }

        internal static StyleSheet FromText(string p_uss, string p_name)
        {
            var l_sheet = CreateInstance<StyleSheet>();
            l_sheet.name = p_name;
            l_sheet.text = p_uss;
            return l_sheet;
        }
    }

    /// <summary>Finds element types and their UXML factories by reflection.</summary>
    internal static class UxmlElementTypes
    {
        static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
        static readonly HashSet<Assembly> s_scanned = new HashSet<Assembly>();
        static readonly Dictionary<Type, IElementFactory> s_factories = new Dictionary<Type, IElementFactory>();

        /// <summary>The element type named "Namespace.Name"; a bare name is tried as a built-in.</summary>
        internal static Type Find(string p_fullName)
        {
            ScanNewAssemblies();
            if (s_types.TryGetValue(p_fullName, out var l_type))
                return l_type;
            if (p_fullName.IndexOf('.') < 0)
                foreach (var l_namespace in new[] { "UnityEngine.UIElements.", "UnityEditor.UIElements." })
                    if (s_types.TryGetValue(l_namespace + p_fullName, out l_type))
                        return l_type;
            return null;
        }

        internal static VisualElement Create(Type p_type, IUxmlAttributes p_bag, CreationContext p_cc)
        {
            var l_factory = FindFactory(p_type);
            if (l_factory != null)
                return l_factory.Create(p_bag, p_cc);
            VisualElement l_element;
            try
            {
                l_element = (VisualElement)Activator.CreateInstance(p_type, true);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            new VisualElement.UxmlTraits().Init(l_element, p_bag, p_cc);
            return l_element;
        }

        static void ScanNewAssemblies()
        {
            var l_engine = typeof(VisualElement).Assembly;
            foreach (var l_assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!s_scanned.Add(l_assembly) || l_assembly.IsDynamic)
                    continue;
                if (l_assembly != l_engine && l_assembly.GetReferencedAssemblies().All(n => n.Name != l_engine.GetName().Name))
                    continue;
                foreach (var l_type in LoadableTypes(l_assembly))
                {
                    if (!typeof(VisualElement).IsAssignableFrom(l_type) || l_type.IsAbstract || l_type.IsGenericTypeDefinition)
                        continue;
                    var l_key = l_type.Namespace + "." + l_type.Name;
                    if (!s_types.ContainsKey(l_key))
                        s_types.Add(l_key, l_type);
                }
            }
        }

        static IEnumerable<Type> LoadableTypes(Assembly p_assembly)
        {
            try
            {
                return p_assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>
        /// The factory creating exactly p_type: one nested in it (any access) first, else one declared
        /// anywhere in its assembly; null if none.
        /// </summary>
        static IElementFactory FindFactory(Type p_type)
        {
            if (s_factories.TryGetValue(p_type, out var l_factory))
                return l_factory;
            var l_all = BindingFlags.Public | BindingFlags.NonPublic;
            var l_candidate = p_type.GetNestedTypes(l_all).Concat(LoadableTypes(p_type.Assembly))
                .FirstOrDefault(t => !t.IsAbstract && !t.IsGenericTypeDefinition && Creates(t, p_type));
            l_factory = l_candidate == null ? null : (IElementFactory)Activator.CreateInstance(l_candidate, true);
            s_factories[p_type] = l_factory;
            return l_factory;
        }

        static bool Creates(Type p_factory, Type p_element)
        {
            for (var l_base = p_factory.BaseType; l_base != null; l_base = l_base.BaseType)
                if (l_base.IsGenericType && l_base.GetGenericTypeDefinition() == typeof(UxmlFactory<,>))
                    return l_base.GetGenericArguments()[0] == p_element;
            return false;
        }
    }
}
