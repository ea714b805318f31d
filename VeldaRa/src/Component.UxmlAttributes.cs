using UnityEngine.UIElements;

namespace VeldaRa {

    public abstract partial class Component {
        /// <summary>
        /// Get the attributes from a VisualElement
        /// </summary>
        /// <param name="p_bag">The uxml attributes</param>
        /// <param name="p_attributeName">The attribute's name</param>
        /// <returns>The value of the attribute</returns>
        protected static string GetAttributeValue(IUxmlAttributes p_bag, string p_attributeName) {
            return !p_bag.TryGetAttributeValue(p_attributeName, out string l_value) ? null : l_value;
        }
    }
}
