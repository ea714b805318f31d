/*
 * Adds per-product license helpers to the license window, each switching on a Software value so
 * that only INTERACT reaches the backend, and any other value falls through to a default result.
 * The file helpers open an editor file panel, pass the chosen path to the backend and report the
 * outcome in a dialog. The two click handlers advance m_currInstallMode and the stack page, then
 * redraw the status through UpdateLicenseUI.
 */
using System;

using UnityEditor;

using UnityEngine;
using UnityEngine.UIElements;

using RuntimeLicenseManager = Dalnedex.Runtime.Backend.LicenseManager;

namespace VeldaRa.GUI
{
    public partial class LicenseManager
    {
        private enum Software
        {
            NONE,
            INTERACT
        }

        private const string TITLE_NODE_LOCK = "%% license: node-locked installation";
        private const string TITLE_UNINSTALL_MODE = "%% license: choose uninstall mode";

        /// <summary>
        /// Starts at NONE, for which the software switches below take no case.
        /// </summary>
        private Software m_currSoftware = Software.NONE;
        private TextField m_usernameField;
        private TextField m_userPasswordField;

        private void DetailsLeftButtonClicked()
        {
            ShowContactMessage(false);
            // Uninstalls only when INTERACT is current and the cached state says installed; any
            // other combination advances the install flow instead.
            if (m_currSoftware == Software.INTERACT && m_interactLicenseState == LicenseState.INSTALLED)
            {
                if (TryUninstallLicense(Software.INTERACT, out string reason))
                {
                    // On success the state, software and page are reset and the stack and header
                    // are hidden, matching the uninstall path of InstallButtonClicked.
                    m_interactLicenseState = LicenseState.NOT_INSTALLED;

                    m_currSoftware = Software.NONE;
                    m_stack.Current = 1;
                    m_stack.Show(false);
                    m_stack.Refresh();
                    ShowDetailsTitle(false);

                    UpdateLicenseUI();
                }
                else
                {
                    // A failure is only logged; UpdateLicenseUI still redraws from the backend
                    // status, so the label shows whatever state remains.
                    Debug.Log("interact License failed to uninstalled: " + reason); 
                    UpdateLicenseUI();
                }
            }
            else
            {
                // NODELOCK with INTERACT moves to NODELOCK_ONLINE on page 2, and NODELOCK_ONLINE
                // moves to NODELOCK_ONLINE_USER on page 3; other modes change nothing before the
                // refresh.
                switch (m_currInstallMode)
                {
                    case LicenseMode.NODELOCK:
                        switch (m_currSoftware)
                        {
                            case Software.INTERACT:
                                m_currInstallMode = LicenseMode.NODELOCK_ONLINE;
                                SetDetailsTitle("Enter your product key to activate");
                                ShowContactMessage(true);
                                m_stack.Current = 2;
                                break;
                        }
                        break;
                    case LicenseMode.NODELOCK_ONLINE:
                        m_currInstallMode = LicenseMode.NODELOCK_ONLINE_USER;
                        m_stack.Current = 3;
                        break;
                }
                m_stack.Refresh();
            }
        }

        private void ConnectButtonClicked()
        {
            ShowContactMessage(false);
            switch (m_currInstallMode)
            {
                // Only NODELOCK_ONLINE attempts activation; a failure leaves the mode and page
                // unchanged for a retry, and TryActivateNodelockOnline has already shown its
                // dialog.
                case LicenseMode.STANDALONE:
                    break;
                case LicenseMode.NODELOCK_ONLINE:
                    if (TryActivateNodelockOnline(true))
                    {
                        m_currSoftware = Software.NONE;
                        m_currInstallMode = LicenseMode.NONE;
                        ShowDetailsTitle(false);
                        m_stack.Show(false);
                        UpdateLicenseUI();
                    }
                    break;
            }
            m_stack.Refresh();
        }

        /// <summary>
        /// Hides the contact line first, so the two footer lines are not shown together.
        /// </summary>
        private void ShowInfoMessage(string p_text, Color32 p_color)
        {
            m_contactMessage.style.display = DisplayStyle.None;

            m_infoMessage.text = p_text;
            m_infoMessage.style.display = DisplayStyle.Flex;
            m_infoMessage.style.color = new StyleColor(p_color);
        }

        private bool IsCorrectUserPasswordForm()
        {
            // Whitespace-only values pass, since only null and empty strings are rejected.
            return !String.IsNullOrEmpty(m_usernameField.value) && !String.IsNullOrEmpty(m_userPasswordField.value);
        }

        private bool TryRequestLicenseFile()
        {
            // Stays false when the software has no case or the save panel is cancelled, which
            // gives an empty path.
            bool success = false;
            switch (m_currSoftware)
            {
                case Software.INTERACT:
                string file = EditorUtility.SaveFilePanel("Save activation request file", "", "ActivationRequest.xml", "XML file;*.xml");
                    if (!String.IsNullOrEmpty(file))
                    {
                        success = RuntimeLicenseManager.InteractActivationRequestToFile(file, out string reason);
                        if (success)
                            EditorUtility.DisplayDialog("Generation Succeed", "The activation file has been successfully generated.", "Ok");
                        else
                            EditorUtility.DisplayDialog("Generation Failed", "An error occured while generating the file: " + reason, "Ok");
                    }
                    break;
            }
            return success;
        }

        private bool TryInstallLicense()
        {
            // Stays false for a software without a case or a cancelled open panel; the dialogs
            // appear only once a file was chosen.
            bool success = false;
            switch (m_currSoftware)
            {
                case Software.INTERACT:
                    string file = EditorUtility.OpenFilePanel("Open activation file", "", "XML file;*.xml");
                    if (!String.IsNullOrEmpty(file))
                    {
                        success = RuntimeLicenseManager.InteractActivateFromFile(file, out string reason);
                        if (success)
                            EditorUtility.DisplayDialog("Installation Succeed", "The installation code has been installed.", "Ok");
                        else
                            EditorUtility.DisplayDialog("Installation Failed", "An error occured while installing: " + reason, "Ok");
                    }
                    break;
            }
            return success;
        }

        bool TryUninstallLicense(Software p_soft, out string p_reason)
        {
            bool success = false;
            // The out parameter must be assigned on every path, so it starts empty for software
            // without a case.
            p_reason = String.Empty;
            switch (p_soft)
            {
                case Software.INTERACT:
                    success = RuntimeLicenseManager.UninstallInteractLicense(out p_reason);
                    break;
            }

            return success;
        }

        string GetLicenseValidity(Software p_soft)
        {
            // Returned as is for any software without a case; INTERACT replaces it with the
            // backend text.
            string validity = "Your license is invalid or expired";
            switch (p_soft)
            {
                case Software.INTERACT:
                    validity = RuntimeLicenseManager.GetInteractLicenseValidityText();
                    break;
            }
            return validity;
        }
    }
}
