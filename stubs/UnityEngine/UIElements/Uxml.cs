// Stands in for UI Toolkit's UXML factory API (UnityEngine.UIElements): UxmlFactory<TCreated,TTraits>,
// UxmlTraits, IUxmlAttributes, CreationContext and the typed attribute descriptions. The UXML loader
// (VisualTreeAsset) finds each element's factory by reflection and creates it as Unity does:
// constructor, then the traits' Init, then the child elements.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// CreationContext carries no data in this stub, unlike Unity's, which holds the target element
    /// and the tree asset being cloned.
    /// </summary>
    public interface IUxmlAttributes
    {
        bool TryGetAttributeValue(string attributeName, out string value);
    }

    public struct CreationContext
    {
    }

    public class UxmlChildElementDescription
    {
    }

    public abstract class UxmlTraits
    {
        public virtual IEnumerable<UxmlChildElementDescription> uxmlChildElementsDescription
        {
            get { yield break; }
        }

        public virtual void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
        {
        }
    }

    internal interface IElementFactory
    {
        VisualElement Create(IUxmlAttributes p_bag, CreationContext p_cc);
    }

    public class UxmlFactory<TCreatedType, TTraits> : IElementFactory
        where TCreatedType : VisualElement, new()
        where TTraits : UxmlTraits, new()
    {
        readonly TTraits m_traits = new TTraits();

        VisualElement IElementFactory.Create(IUxmlAttributes p_bag, CreationContext p_cc)
        {
            var l_element = new TCreatedType();
            m_traits.Init(l_element, p_bag, p_cc);
            return l_element;
        }
    }

    public abstract class UxmlAttributeDescription
    {
        public string name { get; set; }

        internal bool TryGetValue(IUxmlAttributes p_bag, out string p_value)
        {
            p_value = null;
            return name != null && p_bag != null && p_bag.TryGetAttributeValue(name, out p_value);
        }
    }

    public class UxmlBoolAttributeDescription : UxmlAttributeDescription
    {
        /// <summary>
        /// defaultValue is internal in this stub, so project trait code cannot set it, unlike
        /// Unity, where each attribute description's defaultValue is a public property.
        /// </summary>
        internal bool defaultValue { get; set; }

        public bool GetValueFromBag(IUxmlAttributes bag, CreationContext cc) =>
            TryGetValue(bag, out var l_text) && bool.TryParse(l_text.Trim(), out var l_value) ? l_value : defaultValue;
    }

    public class UxmlIntAttributeDescription : UxmlAttributeDescription
    {
        internal int defaultValue { get; set; }

        public int GetValueFromBag(IUxmlAttributes bag, CreationContext cc) =>
            TryGetValue(bag, out var l_text) && int.TryParse(l_text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l_value)
                ? l_value
                : defaultValue;
    }

    public class UxmlStringAttributeDescription : UxmlAttributeDescription
    {
        internal string defaultValue { get; set; } = "";

        public string GetValueFromBag(IUxmlAttributes bag, CreationContext cc) =>
            TryGetValue(bag, out var l_text) ? l_text : defaultValue;
    }
}
