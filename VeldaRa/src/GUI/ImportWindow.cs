/*
 * Collects a point-cloud file path and two options, normal import and bilateral filtering, and
 * passes them to PointCloudLoader.ImportPcl. It closes on success or opens the matching
 * DalnedexMenu error. InitView finds the template controls and adds an import-type enum field in
 * code. InitData fills the read-only path field from the static s_filename, wires the buttons and
 * copies the toggle states into flags that callbacks keep current.
 */
using VeldaRa.Core;
using VeldaRa.Core.Tools;
using VeldaRa.Menu;

using UnityEditor;
using UnityEditor.UIElements;
using UnityEngine;
using UnityEngine.UIElements;

namespace VeldaRa.GUI
{
    public class ImportWindow : BaseWindow
    {
        private VisualElement m_container;

        private bool     m_bilateralFiltering;
        private bool     m_normalImport;
        private Button   m_importButton;
        private Toggle   m_normalToggle;
        private Toggle   m_bilateralToggle;
        private Button   m_filepicker;
        private TextField m_filepathField;
        /// <summary>
        /// Public and static, so the last chosen path is shared by every ImportWindow. It keeps its
        /// value after the window closes, until the script domain reloads.
        /// </summary>
        public static string s_filename;
        private VisualElement m_importTypeContainer;
        private EnumField m_importType;
        private enum ImportType
        {
            INCORE,
            OUTOFCORE
        }
        

        public static void Window()
        {
            var w = GetWindow<ImportWindow>();
            w.titleContent = new GUIContent("Import");
            w.minSize = new Vector2(400f, 250f);
            w.titleContent.image = EditorGUIUtility.Load(DalnedexTools.DalnedexUIPath + "Resources\\logo_dalnedex.png") as Texture2D;
        }

        protected override void InitView()
        {
            base.InitView();

            m_container = Root.Q<VisualElement>("MainContainer");
            m_importButton = m_container.Q<Button>("import");
            m_filepicker = m_container.Q<Button>("filepicker");
            m_normalToggle = m_container.Q<Toggle>("normals");
            m_bilateralToggle = m_container.Q<Toggle>("bilateral");
            m_filepathField = m_container.Q<TextField>("filepath");
            m_importTypeContainer = m_container.Q<VisualElement>("importtype");
            
            m_importType = new EnumField();
            // Defaults to OUTOFCORE.
            m_importType.Init(ImportType.OUTOFCORE);
            m_importTypeContainer.Add(m_importType);
        }

        

        protected override void InitData()
        {
            base.InitData();
            
            // Read-only, so the user can change the path only through the file picker button.
            m_filepathField.isReadOnly = true;
            m_filepathField.value      = s_filename;

            m_importButton.clicked += Import;
            // A cancelled file dialog returns an empty string, which the path field callback below
            // rejects.
            m_filepicker.clicked += () => { m_filepathField.value = GetPointCloudFilename(); };


            // Seeds the flags from the toggles' initial values, because the callbacks only fire on
            // later changes.
            m_normalImport        = m_normalToggle.value;
            m_bilateralFiltering = m_bilateralToggle.value;

            m_bilateralToggle.RegisterValueChangedCallback(p_evt => { m_bilateralFiltering = p_evt.newValue; });

            m_normalToggle.RegisterValueChangedCallback(p_evt =>
            {
                m_normalImport = p_evt.newValue;
            });

            m_filepathField.RegisterValueChangedCallback(p_evt =>
            {
                if (!string.IsNullOrEmpty(p_evt.newValue)) // If user take a empty file ( user cancel the popup ), Take the previous file.
                    s_filename = p_evt.newValue;
                else
                    m_filepathField.value = p_evt.previousValue;
            });
        }

        public static string GetPointCloudFilename()
        {
            // Pairs of display name and extension, in the form OpenFilePanelWithFilters expects;
            // "*" in the first pair shows every file.
            string[] l_filters = {
                    "all files", "*",
                    "point cloud e57", "e57",
                    "point cloud ptx", "ptx",
                    "point cloud pts", "pts",
                    "point cloud las", "las",
                    "point cloud ply", "ply",
                    "Dalnedex db", "db"
            };


            // An empty directory argument lets the panel open at its default location.
            return EditorUtility.OpenFilePanelWithFilters("Select File", "", l_filters);
        }

        private void Import()
        {
            // Only SUCCESS closes the window. Known errors open a DalnedexMenu message, while
            // ABORT_BY_USER, the INCORE cases and UNDEFINED leave the window open with no message
            // from here.
            switch (PointCloudLoader.ImportPcl(s_filename, m_normalImport, m_bilateralFiltering))
            {
                case LoadingError.SUCCESS:
                    Close();
                    break;
                case LoadingError.BAD_EXTENSION_FILE:
                    DalnedexMenu.BadExtension();
                    break;
                case LoadingError.SPECIAL_CHARACTERS:
                    DalnedexMenu.OpenErrorPclImportSpecialCharacter();
                    break;
                case LoadingError.NO_FILE_PATH:
                    DalnedexMenu.OpenErrorPclPopup();
                    break;
                case LoadingError.FILE_IN_USE:
                    DalnedexMenu.FileInUseError();
                    break;
                case LoadingError.ABORT_BY_USER:
                    /* don't close the window */
                    break;
                case LoadingError.INCORE_INIT:
                    break;
                case LoadingError.INCORE_LOADFILE:
                    break;
                case LoadingError.UNDEFINED:
                    break;
            }
        }

        private void OnDisable()
        {
            // Import is a method group, so removing it matches the handler added in InitData.
            m_importButton.clicked -= Import;
            m_filepicker.clicked   -= () => { m_filepathField.value = GetPointCloudFilename(); };
            m_bilateralToggle.UnregisterValueChangedCallback(p_evt => { m_bilateralFiltering = p_evt.newValue; });

            m_normalToggle.UnregisterValueChangedCallback(p_evt => { m_normalImport = p_evt.newValue; });

            m_filepathField.UnregisterValueChangedCallback(p_evt =>
            {
                if (!string.IsNullOrEmpty(p_evt.newValue))// If user take a empty file ( user cancel the popup ), Take the previous file.
                    s_filename = p_evt.newValue;
                else
                    m_filepathField.value = p_evt.previousValue;
            });
        }
    }
}
