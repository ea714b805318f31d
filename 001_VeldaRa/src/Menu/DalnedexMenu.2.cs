using UnityEngine;
using UnityEditor;
using VeldaRa.GUI;
using VeldaRa.Core;
using Dalnedex.Runtime.Backend;
using Dalnedex.Runtime.Core;
using VeldaRa.Core.Tools;

/// <summary>
/// Handle creation of Dalnedex Menu Items in Unity Editor
/// </summary>

namespace VeldaRa.Menu {

    public static class DalnedexMenu {
        private static bool LicenseCheck { get { if (!IsValidLicense()) { OpenInvalidLicensePopup(); return false; } else return true; } }

        #region Pointcloud Side Menu

        [MenuItem("GameObject/Dalnedex/Edit PointCloud", false, 1)]
        public static void CutCropPcl() {
            if (!LicenseCheck) return;
            if (Selection.activeGameObject == null) EditorUtility.DisplayDialog("[Point Cloud]", "Please select a point cloud to edit.", "ok");
            else {
                PointCloudStreamer p = Selection.activeGameObject.GetComponent<PointCloudStreamer>();

                if (p != null) PointCloudTools.Activate();
                else EditorUtility.DisplayDialog("[Point Cloud]", "The selected object is not a point cloud.", "ok");
            }
        }
        #endregion

        #region Dalnedex Toolbar
        [MenuItem("Dalnedex/Import Point Clouds", false, 10)]
        public static void ImportPcl() {
            if (!LicenseCheck) return;
            switch (PointCloudLoader.ImportPcl()) {
                case LoadingError.SUCCESS:
                    break;
                case LoadingError.BAD_EXTENSION_FILE:
                    BadExtension();
                    break;
                case LoadingError.SPECIAL_CHARACTERS:
                    OpenErrorPclImportSpecialCharacter();
                    break;
                case LoadingError.NO_FILE_PATH:
                    OpenErrorPclPopup();
                    break;
                case LoadingError.FILE_IN_USE:
                    FileInUseError();
                    break;
                case LoadingError.ABORT_BY_USER:
                default:
                    break;
            }
        }

        [MenuItem("Dalnedex/Tools/Compare", false, 11)]
        public static void ShowComputPclToMesh() {
            if (!LicenseCheck) return;
            CompareWindow.Window();
        }

        [MenuItem("Dalnedex/Tools/Align to floor", false, 31)]
        public static void AlignFloor() {
            if (!LicenseCheck) return;
            if (!PointCloudPositionTools.AlignFloor()) OpenPclNotFound();
        }

        [MenuItem("Dalnedex/Tools/Center origin", false, 32)]
        public static void Recenter() {
            if (!LicenseCheck) return;
            if (!PointCloudPositionTools.CenterOrigin()) OpenPclNotFound();
        }

        [MenuItem("Dalnedex/About", false, 210)]
        public static void ShowAboutWindow() {
            AboutWindow.Window();
        }

        [MenuItem("Dalnedex/License Manager", false, 200)]
        public static void ShowLicenceManager() {
            VeldaRa.GUI.LicenseManager.Window();
        }

        [MenuItem("Dalnedex/Documentation", false, 205)]
        public static void ShowDocumentation() {
            Application.OpenURL("https://dalnedex-docs.example/documentation/dalnedex");
        }
        #endregion

        #region Utils 
        static private bool IsValidLicense()
        {
            string error;
            return (Dalnedex.Runtime.Backend.LicenseManager.CheckInteractLicense(out error) &&
                (Dalnedex.Runtime.Backend.LicenseManager.ContainsToken("INTERACTCreator") || Dalnedex.Runtime.Backend.LicenseManager.ContainsToken("XRPointcloud")));
     
        }

        public static void OpenInvalidLicensePopup() {
            EditorUtility.DisplayDialog("No license found", "You have no valid Dalnedex license. Please go to Dalnedex > License Manager to activate one.", "Ok");
        }
        
        public static void OpenPclNotFound() {
            EditorUtility.DisplayDialog("No point cloud selected", "You have no valid point cloud selected in your hierarchy. Please select at least one point cloud.", "Ok");
        }

        public static void OpenErrorPclPopup() {
            EditorUtility.DisplayDialog("Problem while importing point cloud", "Point cloud not found or corrupted.", "Ok");
        }

        public static void OpenErrorPclImportSpecialCharacter() {
            EditorUtility.DisplayDialog("Path Encoding problem", "Could not load pointcloud due to encoding issues. Try to remove any special characters from the path.", "Ok");
        }

        public static void FileInUseError() {
            EditorUtility.DisplayDialog("Point cloud already loaded in scene", "Only one instance of a pointcloud is accepted. If you still want to load it, duplicate your .db file in your streaming asset folder.", "Ok");
        }

        public static void BadExtension() {
            EditorUtility.DisplayDialog("Extension file isn't supported", "File extension not recognized. Ensure your file is one of this extension: e57, pts, pts, ptx, las, db", "Ok");
        }
        #endregion
    }
}
