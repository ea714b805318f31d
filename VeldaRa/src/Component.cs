/*
 * Base for UI Toolkit elements that build themselves when constructed. Each subclass clones the
 * UXML named after its own type into itself and gets the stylesheet shared by all components.
 */
using VeldaRa.Core.Tools;
using UnityEditor;
using UnityEngine.UIElements;

namespace VeldaRa
{
    public abstract partial class Component : VisualElement
    {
        private static readonly string BasePath = DalnedexTools.DalnedexComponent;

        protected Component()
        {
            InitComponent();
        }

        private void InitComponent()
        {
            // GetType() gives the concrete subclass, so a class Foo loads BasePath +
            // "Foo/Foo.uxml". A missing asset leaves null, and CloneTree then throws inside the
            // constructor.
            LoadUxml(GetType()).CloneTree(this);
            styleSheets.Add(LoadStylesheet(GetType()));
        }

        private static VisualTreeAsset LoadUxml(System.Type p_type)
        {
            return AssetDatabase.LoadAssetAtPath<VisualTreeAsset>(BasePath + p_type.Name + "/" + p_type.Name + ".uxml");
        }

        private static StyleSheet LoadStylesheet(System.Type p_type)
        {
            // Every component gets the same Components.uss from the style directory.
            return AssetDatabase.LoadAssetAtPath<StyleSheet>(DalnedexTools.DalnedexStyle + "Components.uss");
        }
    }
}
