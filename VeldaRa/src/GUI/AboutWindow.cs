/*
 * Shows a fixed-size window with the package logo and the installed version of the package whose
 * display name is "Dalnedex". BaseWindow.OnEnable drives it: InitView loads the layout, looks up
 * the labels and logo, and then fills them through InitData.
 */
using VeldaRa.Core.Tools;
using System.Linq;
using UnityEditor;
using UnityEditor.PackageManager;
using UnityEngine;
using UnityEngine.UIElements;

namespace VeldaRa.GUI
{
    public class AboutWindow : BaseWindow
    {

        /// <summary>
        /// Width and Height are static on BaseWindow, so the values set here are shared by every
        /// window type.
        /// </summary>
        static AboutWindow()
        {
            Width = 400f;
            Height = 200f;
        }

        public static void Window()
        {
            var w = GetWindow<AboutWindow>();
            w.titleContent = new GUIContent("About");
            w.minSize = new UnityEngine.Vector2(400f, 200f);
            w.maxSize = new UnityEngine.Vector2(400f, 200f);
        }

        private Image m_logo;

        private Label m_title;

        private Label m_version;

        protected override void InitView()
        {
            base.InitView();

            m_version = Root.Q<Label>("Version");
            m_title = Root.Q<Label>("Title");

            m_logo = Root.Q<Image>("logo");
            m_logo.image =
                EditorGUIUtility.Load("Packages\\com.dalralix.dalnedex\\Editor\\Menu\\Resources\\logo_dalnedex.png")
                as Texture;

            InitData();
        }

        protected override void InitData()
        {
            base.InitData();

            m_title.text = "Version";
            m_version.text = GetVersion("Dalnedex");
        }

        private static string GetVersion(string p_displayName)
        {
            // Takes every asset matching "package", keeps those that load as a TextAsset, and maps
            // each to the PackageInfo owning its path. It then takes the first with the given
            // display name; First throws InvalidOperationException when none matches.
            return AssetDatabase.FindAssets("package").Select(AssetDatabase.GUIDToAssetPath)
                    .Where(x => AssetDatabase.LoadAssetAtPath<TextAsset>(x) != null)
                    .Select(UnityEditor.PackageManager.PackageInfo.FindForAssetPath).First(p_pkg => p_pkg?.displayName == p_displayName).version;
        }
    }
}
