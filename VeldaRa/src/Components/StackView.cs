/*
 * Shows at most one child page at a time by switching its display between Flex and None; an index
 * of -1 means no page is visible. Setting Current hides the old page and shows the new one.
 * Refresh applies the page again after children change, and the UXML "current" attribute sets the
 * page Refresh falls back to.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace VeldaRa.Components
{
    public class StackView : View
    {
        /// <summary>
        /// The constructor sets this to -1 through HideAll, so the initializer of 0 never marks a
        /// visible page.
        /// </summary>
        private int m_current;
        public StackView() => SetupElements();

        // ReSharper disable once UnusedMember.Local
        private int Initial { get; set; }

        public int Current
        {
            get { return m_current; }
            set
            {
                if (m_current != -1)
                {
                    ShowPage(m_current, p_show: false);
                }

                m_current = value;
                // An index past the last child stores -1 instead: with three pages, setting 5
                // hides the old page and shows none.
                if (m_current < childCount)
                {
                    ShowPage(m_current, p_show: true);
                }
                else
                {
                    m_current = -1;
                }
            }
        }

        /// <summary>
        /// Hides every child, including ones added since the last change, then shows the remembered
        /// page again, or Initial if none was showing.
        /// </summary>
        public void Refresh()
        {
            var current = m_current;
            HideAll();
            Current = current == -1 ? Initial : current;
        }

        private void HideAll()
        {
            m_current = -1;
            foreach (var child in Children())
            {
                child.style.display = DisplayStyle.None;
            }
        }

        private void SetupElements()
        {
            Initial = 0;

            HideAll();
        }

        private void ShowPage(int p_index, bool p_show)
        {
            // ReSharper disable once PossibleNullReferenceException
            var page = Children().ToArray()[p_index];

            page.style.display = p_show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ReSharper disable once UnusedType.Global
        protected class UxmlFactory : UxmlFactory<StackView, UxmlTraits>
        {
        }

        // ReSharper disable once UnusedType.Global
        protected class UxmlTraits : View.UxmlTraits
        {
            private readonly UxmlIntAttributeDescription m_current = new UxmlIntAttributeDescription {name = "current"};

            public override IEnumerable<UxmlChildElementDescription> uxmlChildElementsDescription
            {
                // Describes no child element types to the UXML schema.
                get { yield break; }
            }

            /// <summary>
            /// Copies the "current" attribute into Initial after the base traits are applied.
            /// </summary>
            public override void Init(VisualElement p_ve, IUxmlAttributes p_bag, CreationContext p_cc)
            {
                base.Init(p_ve, p_bag, p_cc);

                (p_ve as StackView).Initial = m_current.GetValueFromBag(p_bag, p_cc);
            }
        }
    }
}
