/*
 * A UI Toolkit element whose visibility is switched through its display style, and which UXML
 * markup can create, reading a boolean show attribute once at creation.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace VeldaRa.Components
{
    public partial class View : Component
    {
        public void Show(bool p_show)
        {
            // None takes the element out of layout, so a hidden view uses no space; Flex puts it
            // back.
            style.display = (p_show) ? DisplayStyle.Flex : DisplayStyle.None;
        }

        protected new class UxmlFactory : UxmlFactory<View, UxmlTraits> { }

        protected new class UxmlTraits : Component.UxmlTraits
        {
            readonly UxmlBoolAttributeDescription m_show = new UxmlBoolAttributeDescription { name = "show" };

            public override IEnumerable<UxmlChildElementDescription> uxmlChildElementsDescription
            {
                get { yield break; }
            }

            public override void Init(VisualElement p_ve, IUxmlAttributes p_bag, CreationContext p_cc)
            {
                // An absent show attribute reads as false, so a view made from markup starts
                // hidden unless show is set.
                base.Init(p_ve, p_bag, p_cc);

                (p_ve as View).Show(m_show.GetValueFromBag(p_bag, p_cc));
            }
        }
    }
}
