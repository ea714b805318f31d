using UnityEngine;
using UnityEditor;
using UnityEngine.UIElements;

namespace VeldaRa.Components {
    public class TitleHeader : Component {
        #region Initialization

        protected class UxmlFactory : UxmlFactory<TitleHeader, UxmlTraits> { }
        protected class UxmlTraits : VisualElement.UxmlTraits {
            readonly UxmlStringAttributeDescription m_title = new UxmlStringAttributeDescription { name = "title" };

            public override System.Collections.Generic.IEnumerable<UxmlChildElementDescription> uxmlChildElementsDescription {
                get { yield break; }
            }

            public override void Init(VisualElement p_ve, IUxmlAttributes p_bag, CreationContext p_cc) {
                base.Init(p_ve, p_bag, p_cc);

                (p_ve as TitleHeader).Title = m_title.GetValueFromBag(p_bag, p_cc);
            }
        }

        public TitleHeader() {
            SetupElements();
        }

        #endregion



        #region Components

        private Image m_backButtonImage = null;
        private Texture2D m_background = null;
        private TextElement m_title = null;

        #endregion



        #region Data and Status

        public string Title {
            get { return m_title.text; }
            set { m_title.text = value; }
        }

        public Button RightButton { get; private set; } = null;

        #endregion



        #region Private methods

        /// <summary>
        /// Get a reference to all self components
        /// </summary>
        private void SetupElements() {
            m_title = this.Q<TextElement>();
            RightButton = this.Q<Button>();
            m_backButtonImage = this.Q<Image>();
            m_background = EditorGUIUtility.Load("TitleHeader.png") as Texture2D;

            style.backgroundImage = m_background;
            m_backButtonImage.style.backgroundImage = EditorGUIUtility.Load("left-arrow.png") as Texture2D;
        }

        #endregion
    }
}
