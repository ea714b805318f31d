/*
 * Builds a footer of buttons from UXML: the traits read a count attribute, create that many
 * buttons labelled from per-index attributes, and register each one with the footer. The footer
 * keeps the buttons in order, so callers can fetch one by index and attach click actions to it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VeldaRa.Components
{
    public class ButtonsFooter : Component
    {
        protected class UxmlFactory : UxmlFactory<ButtonsFooter, UxmlTraits> { }
        
        protected class UxmlTraits : VisualElement.UxmlTraits
        {
            private readonly UxmlIntAttributeDescription m_count = new UxmlIntAttributeDescription { name = "count" };
            
            public override IEnumerable<UxmlChildElementDescription> uxmlChildElementsDescription
            {
                // Yields nothing, so the element declares no UXML child elements; its buttons come
                // only from attributes.
                get { yield break; }
            }
            
            public override void Init(VisualElement p_ve, IUxmlAttributes p_bag, CreationContext p_cc)
            {
                base.Init(p_ve, p_bag, p_cc);

                var footer = (ButtonsFooter)p_ve;
                var buttonsCount = m_count.GetValueFromBag(p_bag, p_cc);

                // A count of zero or less creates no buttons.
                for (var i = 0; i < buttonsCount; i++)
                {
                    var buttonName = GetButtonNameAttribute(p_bag, i);
                    // A missing or empty name attribute falls back to the label "Default".
                    var button = new Button {text = String.IsNullOrEmpty(buttonName) ? BUTTONS_DEFAULT_NAME : buttonName};
                    footer.AddButton(button);
                }
            }
        }

        private const string BUTTONS_NAME_PATTERN = "button{i}";
        private const string BUTTONS_DEFAULT_NAME = "Default";
        
        private readonly List<Button> m_buttons = new List<Button>();
        
        private void AddButton(Button p_button)
        {
            // Adding to the list and the hierarchy together lets GetButtonAtIndex map an index to
            // the button added at that position.
            m_buttons.Add(p_button);
            base.Add(p_button);
        }
        
        public void AddOnClickActionTo(Button p_button, Action p_action)
        {
            if (p_button != null && p_action != null)
                p_button.clickable.clicked += p_action;
        }

        public Button GetButtonAtIndex(int p_index)
        {
            return p_index < m_buttons.Count ? m_buttons[p_index] : null;
        }

        private static string GetButtonNameAttribute(IUxmlAttributes p_bag, int p_index)
        {
            if (p_index < 0) return null;

            // Index 2 gives the attribute name button2.
            var name = BUTTONS_NAME_PATTERN.Replace("{i}", p_index.ToString());
            return GetAttributeValue(p_bag, name);
        }
    }
}
