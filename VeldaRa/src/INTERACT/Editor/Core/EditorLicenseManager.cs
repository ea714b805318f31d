/*
 * Runs an editor action only when the license check passes; otherwise it shows a blocking dialog
 * instead.
 */
#nullable enable
using UnityEditor;

namespace INTERACT.Editor.Core;

/// <summary>
/// Provides a central utility to validate if the INTERACT license is valid.
/// </summary>
public static class EditorLicenseManager
{
    /// <summary>
    /// The callback is never invoked on failure, so a null callback only throws when the license is
    /// valid.
    /// </summary>
    public static void Validate(System.Action p_action)
    {
        if (IsValidLicense()) p_action.Invoke();
        else OpenInvalidLicensePopup();
    }

    private static bool IsValidLicense()
    {
        // Short-circuits, so the token lookup is skipped when the license check fails; its out
        // value is discarded.
        return Dalnedex.Runtime.Backend.LicenseManager.CheckInteractLicense(out _) 
               && Dalnedex.Runtime.Backend.LicenseManager.ContainsToken("INTERACTCreator");
    }
    
    private static void OpenInvalidLicensePopup()
    {
        EditorUtility.DisplayDialog("No license found", "You have no valid INTERACT license. Please go to INTERACT > License Manager to activate one.", "Ok");
    }
}
