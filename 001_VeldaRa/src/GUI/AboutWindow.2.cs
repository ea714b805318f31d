using System.Linq;
using UnityEditor;
using UnityEditor.PackageManager;
using UnityEngine;
using UnityEngine.UIElements;

namespace VeldaRa.GUI {

    /// <summary>
    /// Represent an windows about in Unity.
    /// </summary>
    public class AboutWindow : BaseWindow {
        private Label m_version;
        private Label m_title;

        private Image m_logo;

        private VisualElement m_licenceStandaloneView;

        static AboutWindow() {
            Width = 400;
            Height = 200;
        }

        public static void Window() {
            AboutWindow l_wnd = GetWindow<AboutWindow>();

            //Set the title of the window
            l_wnd.titleContent = new GUIContent("About");

            //Set a minimum size for the window
            l_wnd.minSize = new Vector2(400, 200);
            l_wnd.maxSize = new Vector2(400, 200);
        }

        protected override void InitView() {
            base.InitView();

            m_version = Root.Q<Label>("Version");
            m_title = Root.Q<Label>("Title");
            m_logo = Root.Q<Image>("logo");
            m_logo.image = EditorGUIUtility.Load("Packages\\com.dalralix.dalnedex\\Editor\\Menu\\Resources\\logo_dalnedex.png") as Texture;
            
            m_licenceStandaloneView = Root.Q<VisualElement>("AboutContainer");

            InitData();
        }

        protected override void InitData() {
            base.InitData();
            
            m_title.text = "Version";
            m_version.text = GetVersion("Dalnedex");
        }

        private static string GetVersion(string p_displayName) {
            var l_info = AssetDatabase.FindAssets("package")
                .Select(AssetDatabase.GUIDToAssetPath)
                .Where(x => AssetDatabase.LoadAssetAtPath<TextAsset>(x) != null)
                .Select(UnityEditor.PackageManager.PackageInfo.FindForAssetPath)
                .First(p_pkg => p_pkg?.displayName == p_displayName);
            
            return l_info.version;
        }
    }
}
