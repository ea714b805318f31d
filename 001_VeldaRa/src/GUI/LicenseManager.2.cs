using VeldaRa.Components;
using VeldaRa.Core.Tools;

using System;
using System.Linq;
using System.Text.RegularExpressions;

using UnityEditor;

using UnityEngine;
using UnityEngine.UIElements;

using RuntimeLicenseManager = Dalnedex.Runtime.Backend.LicenseManager;

namespace VeldaRa.GUI
{
    public class LicenseManager : BaseWindow
    {
        private enum Software
        {
            NONE,
            INTERACT
        }

        private enum LicenseState
        {
            NOT_INSTALLED,
            INSTALLED
        }

        private enum LicenseMode : int
        {
            NONE,
            SERVER,
            STANDALONE,
            NODELOCK,
            NODELOCK_ONLINE,
            NODELOCK_FILE,
            NODELOCK_ONLINE_USER,
        }
    
        private const string TITLE_NODE_LOCK = "%% license: node-locked installation";
        private const string TITLE_UNINSTALL_MODE = "%% license: choose uninstall mode";

        private Texture2D m_checkmark;

        private LicenseMode m_currInstallMode = LicenseMode.NONE;
        private Software m_currSoftware = Software.NONE;

        private Label m_contactMessage;
        private Button m_detailsRightButton;
        private TitleHeader m_detailTitle;
        private Label m_infoGeneralMessage;
        private Label m_infoMessage;

        private LicenseState m_interactLicenseState = LicenseState.NOT_INSTALLED;
        private Button m_interactInstallButton;
        private TextElement m_interactLicenseValidity;
        private Button m_interactUpdateButton;

        private VisualElement m_licenceStandaloneView;
        private VisualElement m_licenseModeView;
        private Button m_licenseStandaloneOnlineButton;

        private TextField m_productKeyField;

        private StackView m_stack;
        private Image m_dalnedexImage;
        private Toggle m_useFlexLmToggle;
        private TextField m_usernameField;
        private TextField m_userPasswordField;

        static LicenseManager()
        {
            Width = 913;
            Height = 545;   
        }
        
        public static void Window()
        {
            var rect = new Rect(0.5f * (Screen.currentResolution.width - Width),
                                0.5f * (Screen.currentResolution.height - Height),
                                Width,
                                Height);
            var window = (LicenseManager)GetWindowWithRect(typeof(LicenseManager), rect, true, "Dalnedex License Manager");
            window.Show();
        }

        protected override void InitView()
        {
            base.InitView();
            
            m_stack = new StackView();
            VisualElement parent = Root.Q<VisualElement>("stack");

            m_stack.Show();
            m_stack.AddToClassList("detailView");
            foreach (VisualElement child in parent.Children().ToArray())
            {
                m_stack.Add(child);
            }
            m_stack.Current = 0;
            parent.Add(m_stack);

            m_dalnedexImage = Root.Q<Image>("dalnedexImage");

            VisualElement header = Root.Q<VisualElement>("titleHeader");

            m_detailTitle = new TitleHeader();
            m_detailTitle.Title = "Dalnedex license manager";
            header.Add(m_detailTitle);

            m_licenseModeView = Root.Q<VisualElement>("licenseModeView");
            m_licenceStandaloneView = Root.Q<VisualElement>("licenseStandaloneContainer");

            m_interactLicenseValidity = Root.Q<TextElement>("dalnedexLicenseValidity");
            m_interactInstallButton = Root.Q<Button>("installdalnedexButton");
            m_interactUpdateButton = Root.Q<Button>("updatedalnedexButton");

            m_detailsRightButton = m_licenseModeView.Q<Button>("modeRightButton");

            m_licenseStandaloneOnlineButton = m_licenceStandaloneView.Q<Button>("licenseStandaloneOnlineButton");

            m_productKeyField = m_licenceStandaloneView.Q<TextField>("productKeyField");

            m_usernameField = Root.Q<TextField>("usernameField");
            m_userPasswordField = Root.Q<TextField>("userPasswordField");

            m_contactMessage = Root.Q<Label>("contactMessage");
            m_infoMessage = Root.Q<Label>("infoMessage");

            m_useFlexLmToggle = Root.Q<Toggle>("serverUseFlexLM");

            m_infoGeneralMessage = Root.Q<Label>("infoGeneralMessage");

            m_stack.Refresh();
            m_stack.Show(false);

            UpdateLicenseUI();
        }

        protected override void InitData()
        {
            base.InitData();
            
            m_dalnedexImage.image = EditorGUIUtility.Load(DalnedexTools.DalnedexUIPath + "\\Resources\\logo_dalnedex.png") as Texture2D;

            m_interactInstallButton.clickable.clicked += () => InstallButtonClicked(Software.INTERACT);
            m_interactUpdateButton.clickable.clicked += () => UpdateInteractLicense();
            
            m_detailsRightButton.clickable.clicked += DetailsRightButtonClicked;
            
            m_licenseStandaloneOnlineButton.clickable.clicked += StandaloneOnlineButtonClicked;
            
            m_useFlexLmToggle.RegisterValueChangedCallback((x) => FlexLmClicked());
            
            m_detailTitle.RightButton.clickable.clicked += ReturnButtonClicked;
        }

        private bool UpdateInteractLicense()
        {
            bool success = RuntimeLicenseManager.VerifyInteractGenuineOnline(out string reason);
            if (!success)
                ShowInfoGeneralMessage("Error : Can't update license\nReason : " + reason, new Color32(199, 48, 51, 255));
            else
                ShowInfoGeneralMessage("License update successful", new Color32(2, 184, 117, 255));
            m_stack.Current = 2;
            m_stack.Show();
            UpdateLicenseUI();

            return success;
        }

        protected override void InitController()
        {
            base.InitController();
            
            ShowDetailsTitle(false);
            m_stack.Show(false);
        }

        private void InstallButtonClicked(Software p_soft)
        {
            m_currSoftware = p_soft;
            m_currInstallMode = LicenseMode.NONE;
            m_infoMessage.style.display = DisplayStyle.None;
            UpdateLicenseUI();

            switch (m_currSoftware)
            {
                case Software.INTERACT:
                    if (RuntimeLicenseManager.IsInteractLicenseInstalled() != RuntimeLicenseManager.XrSuiteLicenseStatus.Invalid)
                    {
                        ShowDetailsTitle(true);
                        if (TryUninstallLicense(Software.INTERACT, out string reason))
                        {
                            m_interactLicenseState = LicenseState.NOT_INSTALLED;

                            m_currSoftware = Software.NONE;
                            m_stack.Current = 1;
                            m_stack.Show(false);
                            m_stack.Refresh();
                            ShowDetailsTitle(false);

                            UpdateLicenseUI();
                        }

                        UpdateInteractLicense();
                    }
                    else
                    {
                        m_interactInstallButton.style.display = DisplayStyle.None;
                        SetDetailsButtonsTexts("License Server", "Standalone");
                        ShowDetailsTitle(true);
                        m_stack.Current = 1;
                        m_stack.Show();
                        m_stack.Refresh();
                    }
                    break;
            }

            ShowContactMessage(false);
        }

        private void DetailsLeftButtonClicked()
        {
            ShowContactMessage(false);
            if (m_currSoftware == Software.INTERACT && m_interactLicenseState == LicenseState.INSTALLED)
            {
                if (TryUninstallLicense(Software.INTERACT, out string reason))
                {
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
                    Debug.Log("interact License failed to uninstalled: " + reason); 
                    UpdateLicenseUI();
                }
            }
            else
            {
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

        private void DetailsRightButtonClicked()
        {
            ShowContactMessage(false);
            if (m_currSoftware == Software.INTERACT && m_interactLicenseState == LicenseState.INSTALLED)
            {
                string file = string.Empty;

                file = EditorUtility.SaveFilePanel("Save Interact Desactivation file", Application.dataPath, "DeactivationRequest", "xml");
                if (!string.IsNullOrEmpty(file))
                {
                    if (!RuntimeLicenseManager.InteractDeactivationRequestToFile(file, out string reason))
                        Debug.LogError("Error : Can't uninstall license\nReason : " + reason);
                    else
                        EditorUtility.DisplayDialog("Deactivation successful", "Please send the file to support@vendor.example", "Ok");
                    m_stack.Current = 0;
                    m_stack.Show(false);
                    m_stack.Refresh();
                    ShowDetailsTitle(false);

                    UpdateLicenseUI();
                }
            }
            else
            {
                switch (m_currInstallMode)
                {
                    case LicenseMode.NONE:
                        m_currInstallMode = LicenseMode.STANDALONE;
                        SetDetailsTitle("Enter your product key to activate");
                        ShowContactMessage(true);
                        m_stack.Current = 1;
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

        private void StandaloneOnlineButtonClicked()
        {
            if (TryActivateNodelockOnline(true))
            {
                m_currSoftware = Software.NONE;
                m_currInstallMode = LicenseMode.NONE;
                ShowDetailsTitle(false);
                m_stack.Show(false);
                UpdateLicenseUI();

                m_interactInstallButton.style.display = DisplayStyle.Flex;
            }
        }
        
        private void ReturnButtonClicked()
        {
            m_interactInstallButton.style.display = DisplayStyle.Flex;

            ShowContactMessage(false);
            switch (m_currInstallMode)
            {
                case LicenseMode.NONE:
                    m_stack.Show(false);
                    ShowDetailsTitle(false);
                    m_currSoftware = Software.NONE;
                    EnableButton(m_interactInstallButton, true);
                    EnableButton(m_interactUpdateButton, true);
                    break;
                case LicenseMode.SERVER:
                    break;
                case LicenseMode.NODELOCK_FILE:
                    switch (m_currSoftware)
                    {
                        case Software.INTERACT:
                            m_currInstallMode = LicenseMode.STANDALONE;
                            SetDetailsTitle("Enter your product key to activate");
                            ShowContactMessage(true);
                            m_stack.Current = 2;
                            break;
                    }
                    break;
            }
            m_stack.Refresh();
        }

        private void ShowDetailsTitle(bool p_show)
        {
            m_detailTitle.style.display = p_show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void SetDetailsTitle(string p_title)
        {
            m_detailTitle.Title = p_title;
        }

        private void SetDetailsButtonsTexts(string p_leftButton, string p_rightButton)
        {
            m_detailsRightButton.text = p_rightButton;
        }

        private void ShowContactMessage(bool p_show)
        {
            if (p_show)
            {
                m_contactMessage.style.display = DisplayStyle.Flex;
                m_infoMessage.style.display = DisplayStyle.None;
            }
            else
            {
                m_contactMessage.style.display = DisplayStyle.None;
            }
        }

        private void ShowInfoMessage(string p_text, Color32 p_color)
        {
            m_contactMessage.style.display = DisplayStyle.None;

            m_infoMessage.text = p_text;
            m_infoMessage.style.display = DisplayStyle.Flex;
            m_infoMessage.style.color = new StyleColor(p_color);
        }

        private void ShowInfoGeneralMessage(string p_text, Color32 p_color)
        {
            m_infoGeneralMessage.text = p_text;
            m_infoGeneralMessage.style.display = DisplayStyle.Flex;
            m_infoGeneralMessage.style.color = new StyleColor(p_color);
        }

        private void UpdateLicenseUI()
        {
            RuntimeLicenseManager.XrSuiteLicenseStatus status = RuntimeLicenseManager.IsInteractLicenseInstalled();

            m_interactLicenseState = status == RuntimeLicenseManager.XrSuiteLicenseStatus.Invalid ? LicenseState.NOT_INSTALLED : LicenseState.INSTALLED;

            StyleColor green = new StyleColor(new Color32(2, 184, 117, 255));
            StyleColor red = new StyleColor(new Color32(199, 48, 51, 255));

            String strValidity = GetLicenseValidity(Software.INTERACT);
            m_interactLicenseValidity.text = strValidity;
            m_interactLicenseValidity.style.color = status == RuntimeLicenseManager.XrSuiteLicenseStatus.Valid ? green : red;

            if (m_interactLicenseState == LicenseState.INSTALLED)
            {
                m_interactInstallButton.text = "Uninstall";
                m_interactUpdateButton.style.display = DisplayStyle.Flex;
            }
            else
            {
                m_interactInstallButton.text = "Install license";
                m_interactUpdateButton.style.display = DisplayStyle.None;
            }

            switch (m_currSoftware)
            {
                case Software.NONE:
                    EnableButton(m_interactInstallButton, true);
                    EnableButton(m_interactUpdateButton, true);
                    break;
                case Software.INTERACT:
                    EnableButton(m_interactInstallButton, true);
                    EnableButton(m_interactUpdateButton, false);
                    break;
            }
        }

        private void EnableButton(Button p_button, bool p_enable)
        {
            StyleColor blue = new StyleColor(new Color32(53, 168, 224, 255));
            StyleColor grey = new StyleColor(new Color32(192, 195, 196, 255));

            p_button.style.backgroundColor = p_enable ? blue : grey;
            p_button.SetEnabled(p_enable);
        }

        private void FlexLmClicked()
        {
            VisualElement checkmarkElement = m_useFlexLmToggle.ElementAt(0);

            checkmarkElement.style.backgroundImage = m_useFlexLmToggle.value ? m_checkmark : null;
            checkmarkElement.style.unityBackgroundImageTintColor = Color.black;
        }

        private bool IsCorrectUserPasswordForm()
        {
            return !String.IsNullOrEmpty(m_usernameField.value) && !String.IsNullOrEmpty(m_userPasswordField.value);
        }

        private bool IsCorrectProductKey()
        {
            return !String.IsNullOrEmpty(m_productKeyField.value) && Regex.IsMatch(m_productKeyField.value, @"^([A-Z0-9]{4}-){6}([A-Z0-9]{4})$");
        }

        private bool TryActivateNodelockOnline(bool p_activateNow)
        {
            bool success = false;
            m_productKeyField.value = m_productKeyField.value.Trim();
            if (IsCorrectProductKey())
            {
                switch (m_currSoftware)
                {
                    case Software.INTERACT:
                        success = RuntimeLicenseManager.ActivateInteractProductKey(m_productKeyField.value, p_activateNow, out string reason);
                        if(success)
                            EditorUtility.DisplayDialog("Product key saved", "Product key successfully" + (p_activateNow ? " activated" : " saved"), "Ok");
                        else
                            EditorUtility.DisplayDialog("Product key failed", "An error occured while saving product key: " + reason, "Ok");
                        break;
                }
            }
            else
            {
                EditorUtility.DisplayDialog("Product key failed", "Invalid product key", "Ok");
            }
            return success;
        }

        private bool TryRequestLicenseFile()
        {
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
