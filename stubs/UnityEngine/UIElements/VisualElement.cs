// Stands in for UI Toolkit's VisualElement (UnityEngine.UIElements): a tree node with a name, USS
// classes, inline style, style sheets and an enabled state, plus its nested UxmlFactory/UxmlTraits and
// the Q<T> query. No layout or rendering: VisualTreePrinter shows the tree as text.
// Stand-in-only hooks (internal, for the editor host and tests): name, parent, Remove, Clear,
// ClassListContains, enabledSelf, enabledInHierarchy, displayedInHierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        readonly List<VisualElement> m_children = new List<VisualElement>();
        internal readonly List<string> classList = new List<string>();
        internal readonly List<StyleSheet> styleSheetList = new List<StyleSheet>();
        readonly InlineStyle m_style = new InlineStyle();
        internal readonly List<Delegate> changeCallbacks = new List<Delegate>();

        internal string name { get; set; }
        internal VisualElement parent { get; private set; }
        internal bool enabledSelf { get; private set; } = true;
        internal bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        internal bool displayedInHierarchy =>
            m_style.display.value != DisplayStyle.None && (parent == null || parent.displayedInHierarchy);

        public IStyle style => m_style;

        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        public int childCount => m_children.Count;

        /// <summary>Appends the child, taking it away from its previous parent first.</summary>
        public void Add(VisualElement child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            if (child == this)
                throw new ArgumentException("Cannot add an element to itself");
            child.parent?.Remove(child);
            child.parent = this;
            m_children.Add(child);
        }

        internal void Remove(VisualElement child)
        {
            if (child == null || child.parent != this)
                throw new ArgumentException("This VisualElement is not my child");
            m_children.Remove(child);
            child.parent = null;
        }

        internal void Clear()
        {
            foreach (var l_child in m_children)
                l_child.parent = null;
            m_children.Clear();
        }

        public IEnumerable<VisualElement> Children() => m_children.ToArray();

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classList.Contains(className))
                classList.Add(className);
        }

        internal bool ClassListContains(string className) => classList.Contains(className);

        public void SetEnabled(bool value) => enabledSelf = value;

        public class UxmlFactory : UxmlFactory<VisualElement, UxmlTraits>
        {
        }

        /// <summary>
        /// Applies the attributes every element takes: name, class and an inline style (display
        /// only). Text and field values are applied here too, standing in for the traits of
        /// TextElement and of the fields.
        /// </summary>
        public class UxmlTraits : UnityEngine.UIElements.UxmlTraits
        {
            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);
                if (bag.TryGetAttributeValue("name", out var l_name))
                    ve.name = l_name;
                if (bag.TryGetAttributeValue("class", out var l_classes))
                    foreach (var l_class in l_classes.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        ve.AddToClassList(l_class);
                if (bag.TryGetAttributeValue("style", out var l_style))
                    ve.m_style.ApplyInline(l_style);
                if (ve is TextElement l_text && bag.TryGetAttributeValue("text", out var l_textValue))
                    l_text.text = l_textValue;
                if (ve is IFieldView l_field)
                {
                    if (bag.TryGetAttributeValue("label", out var l_label))
                        l_field.label = l_label;
                    if (bag.TryGetAttributeValue("value", out var l_value))
                        l_field.TrySetValueFromString(l_value, false);
                }
            }
        }
    }

    /// <summary>The style sheets attached to one element.</summary>
    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement m_element;

        internal VisualElementStyleSheetSet(VisualElement element) => m_element = element;

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null)
                throw new ArgumentNullException(nameof(styleSheet));
            if (!m_element.styleSheetList.Contains(styleSheet))
                m_element.styleSheetList.Add(styleSheet);
        }

        public bool Contains(StyleSheet styleSheet) => m_element.styleSheetList.Contains(styleSheet);
    }

    public static class UQueryExtensions
    {
        /// <summary>
        /// The first element, the root itself included, then depth first in child order, that is a
        /// T (subclasses count) with the given name (any name when null) and every given class.
        /// </summary>
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));
            if (e is T l_match && (name == null || e.name == name) && HasClasses(e, classes))
                return l_match;
            foreach (var l_child in e.Children())
            {
                var l_found = l_child.Q<T>(name, classes);
                if (l_found != null)
                    return l_found;
            }
            return null;
        }

        static bool HasClasses(VisualElement e, string[] classes)
        {
            if (classes != null)
                foreach (var l_class in classes)
                    if (!e.ClassListContains(l_class))
                        return false;
            return true;
        }
    }
}
