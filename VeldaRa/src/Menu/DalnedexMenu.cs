/*
 * Adds editor menu commands that put each point-cloud tool behind a licence check and then open
 * the matching window or run a positioning tool, plus About, licence manager and documentation
 * entries that have no check. Every tool command reads LicenseCheck first and returns at once when
 * it fails. The positioning tools fall back to a not-found dialog when they report false, and the
 * remaining static methods show fixed error dialogs.
 */
using System.Linq;
using VeldaRa.Core.Tools;
using VeldaRa.GUI;
using Dalnedex.Runtime.Core;
using generic = UnityEditor;
using UnityEngine;

namespace VeldaRa.Menu
{
    /// <summary>
    /// Lower priority numbers sort earlier in the Dalnedex menu, so import and the tools come before
    /// the licence manager, documentation and About entries.
    /// </summary>
    public static class DalnedexMenu
    {
        // licence checks
        private static bool LicenseCheck
        {
            // Reading this property has a side effect: when the licence is invalid it shows the
            // no-licence dialog before returning false, so each command reads it once, as its
            // first step.
            get
            {
                if (IsValidLicense()) return true;
                OpenInvalidLicensePopup();
                return false;
            }
        }

        // tools
        [generic.MenuItem("GameObject/Dalnedex/Edit PointCloud", false, 1)]
        public static void CutCropPcl()
        {
            if (!LicenseCheck) return;
            // The implicit Unity bool check is false both when nothing is selected and when the
            // selected object has been destroyed.
            if (!generic.Selection.activeGameObject)
            {
                generic.EditorUtility.DisplayDialog("[Point Cloud]", "Please select a point cloud to edit.", "ok");
                return;
            }
            var l_streamer = generic.Selection.activeGameObject.GetComponent<PointCloudStreamer>();
            // Only a selection carrying a PointCloudStreamer activates the editing tools; any
            // other object gets a dialog instead.
            if (l_streamer) PointCloudTools.Activate();
            else
                generic.EditorUtility.DisplayDialog("[Point Cloud]", "The selected object is not a point cloud.", "ok");
        }

        [generic.MenuItem("Dalnedex/Import Point Clouds", false, 10)]
        public static void ImportPcl()
        {
            if (!LicenseCheck) return;
            // The filename is stored on ImportWindow before the window opens, so the window
            // already has it when it appears.
            ImportWindow.s_filename = ImportWindow.GetPointCloudFilename();
            ImportWindow.Window();
        }

        [generic.MenuItem("Dalnedex/Tools/Compare", false, 11)]
        public static void ShowComputePclToMesh()
        {
            if (!LicenseCheck) return;
            CompareWindow.Window();
        }

        [generic.MenuItem("Dalnedex/Tools/Align to floor", false, 31)]
        public static void AlignFloor()
        {
            if (!LicenseCheck) return;
            // AlignFloor and CenterOrigin report success as a bool, and false shows the not-found
            // dialog.
            if (!PointCloudPositionTools.AlignFloor()) OpenPclNotFound();
        }

        [generic.MenuItem("Dalnedex/Tools/Center origin", false, 32)]
        public static void Recenter()
        {
            if (!LicenseCheck) return;
            if (!PointCloudPositionTools.CenterOrigin()) OpenPclNotFound();
        }

        // internals
        [generic.MenuItem("Dalnedex/About", false, 210)]
        public static void ShowAboutWindow()
        {
            // The About, licence manager and documentation entries skip LicenseCheck, so they stay
            // reachable without a licence, which is how a licence gets activated.
            AboutWindow.Window();
        }

        [generic.MenuItem("Dalnedex/License Manager", false, 200)]
        public static void ShowLicenceManager()
        {
            VeldaRa.GUI.LicenseManager.Window();
        }

        [generic.MenuItem("Dalnedex/Documentation", false, 205)]
        public static void ShowDocumentation()
        {
            Application.OpenURL("https://vendor.example/documentation/dalnedex");
        }

        private static bool IsValidLicense()
        {
            string Id;

            // Valid means CheckInteractLicense succeeds and at least one of the two tokens is
            // present; because && short-circuits, the token checks are skipped when the first call
            // fails.
            return Dalnedex.Runtime.Backend.LicenseManager.CheckInteractLicense(out Id) &&
                   (Dalnedex.Runtime.Backend.LicenseManager.ContainsToken("INTERACTCreator") ||
                    Dalnedex.Runtime.Backend.LicenseManager.ContainsToken("XRPointcloud"));
        }

        // popups
        public static void OpenInvalidLicensePopup()
        {
            generic.EditorUtility.DisplayDialog("No license found",
                "You have no valid Dalnedex license. Please go to Dalnedex > License Manager to activate one.", "Ok");
        }

        /// <summary>
        /// Private, and called only by the two positioning commands when they report false.
        /// </summary>
        private static void OpenPclNotFound()
        {
            generic.EditorUtility.DisplayDialog("No point cloud selected",
                "You have no valid point cloud selected in your hierarchy. Please select at least one point cloud.",
                "Ok");
        }

        public static void OpenErrorPclPopup()
        {
            generic.EditorUtility.DisplayDialog("Problem while importing point cloud", "Point cloud not found or corrupted.", "Ok");
        }

        public static void OpenErrorPclImportSpecialCharacter()
        {
            generic.EditorUtility.DisplayDialog("Path Encoding problem",
                "Could not load point cloud due to encoding issues. Try to remove any special characters from the path.",
                "Ok");
        }

        public static void FileInUseError()
        {
            generic.EditorUtility.DisplayDialog("Point cloud already loaded in scene",
                "Only one instance of a point cloud is accepted. If you still want to load it, duplicate your .db file in your streaming asset folder.",
                "Ok");
        }

        public static void BadExtension()
        {
            generic.EditorUtility.DisplayDialog("Extension file isn't supported",
                "File extension not recognized. Ensure your file is one of this extension: e57, pts, ptx, las, ply, db",
                "Ok");
        }
    }
}
