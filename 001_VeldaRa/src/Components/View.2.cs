using UnityEngine.UIElements;

namespace VeldaRa.Components {
    public class View : Component {
        #region Initialization

        protected class UxmlFactory : UxmlFactory<View, UxmlTraits> { }
        public class UxmlTraits : VisualElement.UxmlTraits {
            readonly UxmlBoolAttributeDescription m_show = new UxmlBoolAttributeDescription { name = "show" };

            public override System.Collections.Generic.IEnumerable<UxmlChildElementDescription> uxmlChildElementsDescription {
                get { yield break; }
            }

            public override void Init(VisualElement p_ve, IUxmlAttributes p_bag, CreationContext p_cc) {
                base.Init(p_ve, p_bag, p_cc);

                (p_ve as View).Show(m_show.GetValueFromBag(p_bag, p_cc));
            }
        }

        #endregion

        #region Methods

        public void Show(bool p_show) {
            style.display = p_show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void ReplaceBy(View p_newView) {
            Show(false);
            p_newView.Show(true);
        }

        #endregion
    }
}
