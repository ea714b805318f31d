/*
 * Steps an Image through numbered loading textures: each LoadingSpinner call shows the current
 * frame and then advances, resetting to 0 before loading once the count is reached.
 */
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;

namespace VeldaRa.GUI {
    public partial class CompareWindow {
        private Image m_loadingImage;
        private int m_imageNb = 150;
        private int m_currentImage = 0;

        private void LoadingSpinner() {
            // With m_imageNb at 150, the shown indexes run from 0 to 149.
            if (m_imageNb == m_currentImage)
                m_currentImage = 0;
            m_loadingImage.image = EditorGUIUtility.Load($"Packages\\com.dalralix.dalnedex\\Editor\\Menu\\Resources\\loading\\animation-dalnedex-chargement_00{m_currentImage}.png") as Texture2D;
            m_currentImage++;
        }
    }
}
