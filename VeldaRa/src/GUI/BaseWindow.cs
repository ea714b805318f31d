/*
 * Base for the extension's editor windows. OnEnable runs InitView, InitData and InitController in
 * that order, so subclasses look up their elements before filling them and before wiring handlers.
 * The default InitView clones a UXML template and attaches a USS stylesheet, both named after the
 * concrete window type and taken from the template and style directories.
 */
using VeldaRa.Core.Tools;
using UnityEditor;
using UnityEngine.UIElements;

namespace VeldaRa.GUI
{
    public abstract partial class BaseWindow : EditorWindow
    {
        /// <summary>
        /// Static, so one value is shared by every derived window type.
        /// </summary>
        protected static float Width { get; set; }
        protected static float Height { get; set; }

        protected VisualElement Root => rootVisualElement;

        protected virtual void OnEnable()
        {
            InitView();
            InitData();
            InitController();
        }

        protected virtual void InitView()
        {
            LoadVisualTreeAndStylesheet(GetType().Name);
        }

        protected virtual void InitData()
        {
        }

        protected virtual void InitController()
        {
        }

        private void LoadVisualTree(string p_fileName)
        {
            if(p_fileName == null) return;
            
            // For AboutWindow the path is the template directory + "AboutWindow.uxml". A missing
            // template leaves l_visualTree null, and CloneTree then throws.
            VisualTreeAsset l_visualTree = AssetDatabase.LoadAssetAtPath<VisualTreeAsset>(m_templateDir + p_fileName + TEMPLATE_EXTENSION);
            l_visualTree.CloneTree(rootVisualElement);
        }
        
        private void LoadStylesheet(string p_fileName)
        {
            if(p_fileName == null) return;
            
            StyleSheet l_styleSheet = AssetDatabase.LoadAssetAtPath<StyleSheet>(m_styleDir + p_fileName + STYLESHEET_EXTENSION);
            // A missing stylesheet is skipped, and one already attached is not added again, so
            // running this twice does not stack duplicates.
            if(l_styleSheet == null ||  this.Root.styleSheets.Contains(l_styleSheet))  return;
            Root.styleSheets.Add(l_styleSheet);
        }
        
        private void LoadVisualTreeAndStylesheet(string p_fileName)
        {
            LoadVisualTree(p_fileName);
            LoadStylesheet(p_fileName);
        }
        

        private const string TEMPLATE_EXTENSION = ".uxml";
        private const string STYLESHEET_EXTENSION = ".uss";

        private readonly string m_templateDir = DalnedexTools.DalnedexTemplate;
        private readonly string m_styleDir = DalnedexTools.DalnedexStyle;
    }
}
