/*
 * Builds a header element from its own child text, button and image, and gives it a background
 * texture and an arrow image on the button. The title can be set from code or from the UXML
 * "title" attribute. RightButton is exposed so windows can attach a click handler.
 */
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;

namespace VeldaRa.Components
{
    /**
     * A reusable component that allows to set a title for a View
     */

    // ReSharper disable once UnusedType.Global
    public class TitleHeader : Component
    {
        private Image m_backButtonImage;
        private Texture2D m_background;
        private TextElement m_title;


        public TitleHeader() => SetupElements();

        public string Title
        {
            get { return m_title.text; }
            set => m_title.text = value;
        }
        public Button RightButton { get; private set; }

        /// <summary>
        /// Takes the first TextElement, Button and Image already under this element. The Image is
        /// used right away and the title setter relies on the text element, so both must exist when
        /// the constructor runs or these calls throw.
        /// </summary>
        private void SetupElements()
        {
            m_title = this.Q<TextElement>();
            RightButton = this.Q<Button>();
            m_backButtonImage = this.Q<Image>();

            // Textures are loaded by file name from the editor resources.
            m_background = EditorGUIUtility.Load("TitleHeader.png") as Texture2D;
            style.backgroundImage = m_background;
            m_backButtonImage.style.backgroundImage = EditorGUIUtility.Load("left-arrow.png") as Texture2D;
        }

        // ReSharper disable once UnusedType.Global
        protected class UxmlFactory : UxmlFactory<TitleHeader, UxmlTraits>
        {
        }

        // ReSharper disable once UnusedType.Global
        protected class UxmlTraits : VisualElement.UxmlTraits
        {
            private readonly UxmlStringAttributeDescription m_title = new UxmlStringAttributeDescription {name = "title"};

            public override IEnumerable<UxmlChildElementDescription> uxmlChildElementsDescription
            {
                get { yield break; }
            }

            /// <summary>
            /// Applies the "title" attribute through the Title setter, replacing any text set
            /// earlier.
            /// </summary>
            public override void Init(VisualElement p_ve, IUxmlAttributes p_bag, CreationContext p_cc)
            {
                base.Init(p_ve, p_bag, p_cc);

                (p_ve as TitleHeader).Title = m_title.GetValueFromBag(p_bag, p_cc);
            }
        }
    }
}
