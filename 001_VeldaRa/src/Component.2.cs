using UnityEditor;
using UnityEngine.UIElements;
using VeldaRa.Core.Tools;
using UnityEngine;

namespace VeldaRa {

    /// <summary>
    /// Represent an abstraction of a component in Unity.
    /// </summary>
    public abstract class Component : VisualElement {
        private static readonly string BASE_PATH = DalnedexTools.DalnedexComponent;

        protected Component() {
            InitComponent();
        }

        private void InitComponent() {
            LoadUxml(GetType()).CloneTree(this);
            styleSheets.Add(LoadStylesheet(GetType()));
        }

        /// <summary>
        /// Load the uxml of a component
        /// </summary>
        /// <param name="p_type">The type of the component</param>
        /// <returns>The VisualTreeAsset</returns>
        private static VisualTreeAsset LoadUxml(System.Type p_type) {
            return AssetDatabase.LoadAssetAtPath<VisualTreeAsset>($"{BASE_PATH}{p_type.Name}/{p_type.Name}.uxml");
        }

        /// <summary>
        /// Load the uss of a component
        /// </summary>
        /// <param name="p_type">The type of the component</param>
        /// <returns>The stylesheet</returns>
        private static StyleSheet LoadStylesheet(System.Type p_type) {
            return AssetDatabase.LoadAssetAtPath<StyleSheet>($"{DalnedexTools.DalnedexSyle}Components.uss");
        }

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
