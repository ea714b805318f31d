using System.Linq;
using UnityEngine.UIElements;

namespace VeldaRa.Components {
    public class StackView : View {
        #region Initialization

        protected class UxmlFactory : UxmlFactory<StackView, UxmlTraits> { }
        protected class UxmlTraits : View.UxmlTraits {
            readonly UxmlIntAttributeDescription m_current = new UxmlIntAttributeDescription { name = "current" };

            public override System.Collections.Generic.IEnumerable<UxmlChildElementDescription> uxmlChildElementsDescription {
                get { yield break; }
            }

            public override void Init(VisualElement p_ve, IUxmlAttributes p_bag, CreationContext p_cc) {
                base.Init(p_ve, p_bag, p_cc);

                (p_ve as StackView).Initial = m_current.GetValueFromBag(p_bag, p_cc);
            }
        }

        public StackView() {
            SetupElements();
        }

        #endregion



        #region Data and Status

        private int m_current = 0;
        private int Initial { get; set; }
        public int Current {
            get { return m_current; }
            set {
                if (m_current != -1) ShowPage(m_current, false);
                m_current = value;

                if (m_current < childCount) ShowPage(m_current, true);
                else m_current = -1;
            }
        }

        #endregion



        #region Methods

        public void Refresh() {
            int last = m_current;
            HideAll();
            Current = last == -1 ? Initial : last;
        }

        #endregion



        #region Private Methods

        private void HideAll() {
            m_current = -1;
            foreach (VisualElement child in Children())
                child.style.display = DisplayStyle.None;
        }

        protected void SetupElements() {
            Initial = 0;
            HideAll();
        }

        private void ShowPage(int p_index, bool p_show) {
            VisualElement page = Children().ToArray()[p_index];
            page.style.display = p_show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        #endregion
    }
}
