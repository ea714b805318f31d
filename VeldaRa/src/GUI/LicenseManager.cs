/*
 * Runs an editor license window that moves its page content into a StackView, wires the buttons to
 * backend license calls, and redraws the status area after each call. InitView looks up every
 * named element and must come before InitData, which loads the logo and attaches click handlers to
 * those elements. One install button serves both roles: UpdateLicenseUI sets its text and the
 * cached install state from the backend status, and the click handlers branch on that state.
 * m_currInstallMode tracks which step of the activation flow is open, and stack pages 0 to 2
 * choose what the detail area shows.
 */
using System.Linq;
using VeldaRa.Components;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using RuntimeLicenseManager = Dalnedex.Runtime.Backend.LicenseManager;

namespace VeldaRa.GUI
{
    public partial class LicenseManager : BaseWindow
    {
        /// <summary>
        /// Step of the install flow held in m_currInstallMode; DetailsRightButtonClicked and
        /// ReturnButtonClicked switch on it to decide where a click leads.
        /// </summary>
        private enum LicenseMode
        {
            NONE,
            SERVER,
            STANDALONE,
            NODELOCK,
            NODELOCK_ONLINE,          
            NODELOCK_ONLINE_USER,
            NODELOCK_FILE
        }

        /// <summary>
        /// Cached form of the backend status, set in UpdateLicenseUI: INSTALLED for any status
        /// other than NOT_ACTIVATED.
        /// </summary>
        private enum LicenseState
        {
            NOT_INSTALLED,
            INSTALLED
        }

        private Label m_contactMessage;
        private Button m_detailsRightButton;
        private TitleHeader m_detailTitle;
        private Label m_infoGeneralMessage;
        private Label m_infoMessage;
        private Button m_interactInstallButton;

        private TextElement m_interactLicenseValidity;
        private Button m_interactUpdateButton;
        private VisualElement m_licenceStandaloneView;

        private VisualElement m_licenseModeView;
        private Button m_licenseStandaloneOnlineButton;
        private TextField m_productKeyField;

        /// <summary>
        /// Reset to NONE when the install button is pressed or an activation succeeds, so the next
        /// right-button press opens the product key step again.
        /// </summary>
        private LicenseMode m_currInstallMode = LicenseMode.NONE;

        /// <summary>
        /// Read by DetailsRightButtonClicked to choose between writing a deactivation request and
        /// starting installation, so it is only meaningful after UpdateLicenseUI has run.
        /// </summary>
        private LicenseState m_interactLicenseState = LicenseState.NOT_INSTALLED;

        private StackView m_stack;

        private Image m_dalnedexImage;

        #region Inits

        /// <summary>
        /// Sets the fixed window size once for the type, before Window uses it to place and size
        /// the window.
        /// </summary>
        static LicenseManager()
        {
            Width = 913;
            Height = 545;
        }
        
        public static void Window()
        {
            // Centres the window on the current screen resolution: on 1920 by 1080, x is 0.5 ×
            // (1920 − 913) = 503.5 and y is 0.5 × (1080 − 545) = 267.5.
            var _WindowPosition = new Rect(
                    0.5f * (Screen.currentResolution.width - Width),
                    0.5f * (Screen.currentResolution.height - Height),
                    Width, Height);

            // The true argument requests a utility window, and the rect fixes both its position
            // and its size.
            var _Window =
                GetWindowWithRect(typeof(LicenseManager), _WindowPosition, true, "Dalnedex License Manager") as LicenseManager;
            _Window.Show();
        }

        #endregion

        #region Init override

        protected override void InitView()
        {
            base.InitView();

            m_stack = new StackView();

            // Every child of the "stack" container is moved into the StackView, which is then put
            // back in that container, so the pages keep their order as indexes 0, 1 and 2.
            var _StackContainer = Root.Q<VisualElement>("stack");
            m_stack.Show(true);
            m_stack.AddToClassList("detailView");
            // Add content to stack
            foreach (var _StackContent in _StackContainer.Children().ToArray())
            {
                // The children are copied to an array first because Add reparents each element,
                // which would otherwise change the collection being enumerated.
                m_stack.Add(_StackContent);
            }

            // Shows page 0 before the stack is attached; Refresh at the end of InitView applies it
            // again.
            m_stack.Current = 0;
            _StackContainer.Add(m_stack);

            // Header
            m_dalnedexImage = Root.Q<Image>("dalnedexImage");
            var _DetailHeader = Root.Q<VisualElement>("titleHeader");
            m_detailTitle = new TitleHeader
            {
                Title = "Dalnedex license manager"
            };
            _DetailHeader.Add(m_detailTitle);

            // License management UI
            // Mode management
            m_licenseModeView = Root.Q<VisualElement>("licenseModeView");
            m_licenceStandaloneView = Root.Q<VisualElement>("licenseStandaloneContainer");
            // Commons
            m_interactLicenseValidity = Root.Q<TextElement>("dalnedexLicenseValidity");
            m_interactInstallButton = Root.Q<Button>("installdalnedexButton");
            m_interactUpdateButton = Root.Q<Button>("updatedalnedexButton");
            // The right button is looked up inside the mode view and the standalone controls
            // inside their container, so elements with the same name elsewhere in the tree are not
            // picked up.
            m_detailsRightButton = m_licenseModeView.Q<Button>("modeRightButton");
            // Standalone
            m_licenseStandaloneOnlineButton = m_licenceStandaloneView.Q<Button>("licenseStandaloneOnlineButton");
            m_productKeyField = m_licenceStandaloneView.Q<TextField>("productKeyField");

            m_usernameField = Root.Q<TextField>("usernameField");
            m_userPasswordField = Root.Q<TextField>("userPasswordField");

            // Footer
            m_contactMessage = Root.Q<Label>("contactMessage");
            m_infoMessage = Root.Q<Label>("infoMessage");
            m_infoGeneralMessage = Root.Q<Label>("infoGeneralMessage");

            // Refresh re-hides all pages and shows page 0 again; then the stack is hidden and the
            // status area is filled from the backend.
            m_stack.Refresh();
            m_stack.Show(false);
            UpdateLicenseUI();
        }

        protected override void InitData()
        {
            base.InitData();

            // Needs InitView to have assigned the image, buttons and header first, or these lines
            // throw.
            m_dalnedexImage.image =
                EditorGUIUtility.Load(Core.Tools.DalnedexTools.DalnedexUIPath + "\\Resources\\logo_dalnedex.png") as Texture2D;

            // Commons buttons actions
            m_interactInstallButton.clickable.clicked += () =>
            {
                InstallButtonClicked();
            };

            m_interactUpdateButton.clickable.clicked += () =>
            {
                UpdateInteractLicense();
            };

            // Details buttons actions
            m_detailsRightButton.clickable.clicked += DetailsRightButtonClicked;

            m_licenseStandaloneOnlineButton.clickable.clicked += StandaloneOnlineButtonClicked;

            // The header's RightButton is the first Button inside the TitleHeader and serves as
            // its back control.
            m_detailTitle.RightButton.clickable.clicked += ReturnButtonClicked;
        }

        /// <summary>
        /// Asks the backend for an online genuineness check and prints the outcome in the general
        /// message line. It always ends on page 2 with the stack shown and the status redrawn, and
        /// it returns the check result.
        /// </summary>
        private bool UpdateInteractLicense()
        {
            var result = false;


            result = RuntimeLicenseManager.VerifyInteractGenuineOnline(out var reason);

            if (!result)
            {
                ShowInfoGeneralMessage("Error : Can't update license\nReason : " + reason, new Color32(199, 48, 51, 255));
            }
            else
            {
                ShowInfoGeneralMessage("License update successful! That's a really good point. Enjoy Dalnedex!",new Color32(2, 184, 117, 255));
            }

            m_stack.Current = 2;
            m_stack.Show(true);
            UpdateLicenseUI();
            return result;
        }

        /// <summary>
        /// Starts with the detail header and the stack hidden, so only the status area and its
        /// buttons are visible.
        /// </summary>
        protected override void InitController()
        {
            base.InitController();

            ShowDetailsTitle(false);
            m_stack.Show(false);
        }

        #endregion

        #region Buttons action

        /// <summary>
        /// The same button uninstalls when the backend reports any status other than NOT_ACTIVATED,
        /// and otherwise opens the install step.
        /// </summary>
        private void InstallButtonClicked()
        {
            // Clears the flow step and the info line before branching, so a previous attempt
            // leaves nothing behind.
            m_currInstallMode = LicenseMode.NONE;
            m_infoMessage.style.display = DisplayStyle.None;
            UpdateLicenseUI();

            if (RuntimeLicenseManager.IsInteractLicenseInstalled() != RuntimeLicenseManager.XrSuiteLicenseStatus.NOT_ACTIVATED)
            {
                ShowDetailsTitle(true);
                // On success the state and page are reset. Either way, UpdateInteractLicense then
                // runs its online check and leaves page 2 showing its message.
                if (TryUninstallLicense(out var reason))
                {
                    m_interactLicenseState = LicenseState.NOT_INSTALLED;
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
                // The install button stays hidden until ReturnButtonClicked or a successful
                // activation shows it again.
                m_interactInstallButton.style.display = DisplayStyle.None;
                // Labels the right button "Standalone"; DetailsRightButtonClicked turns a press of
                // it into the product key step.
                SetDetailsButtonsTexts("License Server", "Standalone");
                ShowDetailsTitle(true);
                m_stack.Current = 1;
                m_stack.Show(true);
                m_stack.Refresh();
            }

            ShowContactMessage(false);
        }

        /// <summary>
        /// With a license installed, the right button writes an offline deactivation request;
        /// otherwise it advances the install flow.
        /// </summary>
        private void DetailsRightButtonClicked()
        {
            ShowContactMessage(false);
            if (m_interactLicenseState == LicenseState.INSTALLED)
            {
                // Create a offline deactivation request
                var _Path = EditorUtility.SaveFilePanel(
                    "Save Dalnedex deactivation file",
                    Application.dataPath,
                    "DeactivationRequest",
                    "xml");

                // A cancelled save dialog gives an empty path, so the method returns with the page
                // and header unchanged.
                if (string.IsNullOrEmpty(_Path))
                {
                    return;
                }

                if (RuntimeLicenseManager.InteractDeactivationRequestToFile(_Path, out var reason))
                {
                    EditorUtility.DisplayDialog("Deactivation successful",
                        "Please send the file to support@vendor.example", "Ok");
                }
                else
                {
                    Debug.LogError("Error : Can't uninstall license\nReason : " + reason);
                }

                // Whether writing succeeded or failed, the view goes back to page 0 with the stack
                // hidden, and the status is redrawn.
                m_stack.Current = 0;
                m_stack.Show(false);
                m_stack.Refresh();
                ShowDetailsTitle(false);
                UpdateLicenseUI();
            }
            else
            {
                // From NONE, the first press opens the product key step on page 1. In STANDALONE,
                // further presses change nothing, and the other modes have no case, so they only
                // refresh.
                switch (m_currInstallMode)
                {
                    case LicenseMode.STANDALONE:
                        break;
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

        /// <summary>
        /// On failure the mode and page stay as they are so the key can be corrected;
        /// TryActivateNodelockOnline has already shown the dialog.
        /// </summary>
        private void StandaloneOnlineButtonClicked()
        {
            // Nodelock online
            if (TryActivateNodelockOnline(true))
            {
                m_currInstallMode = LicenseMode.NONE;
                ShowDetailsTitle(false);
                m_stack.Show(false);
                UpdateLicenseUI();
                // Restores the install button that was hidden when the install step opened.
                m_interactInstallButton.style.display = DisplayStyle.Flex;
            }
        }

        /// <summary>
        /// Backs out one step of the flow. From NONE it closes the detail area and re-enables both
        /// buttons, and from NODELOCK_FILE it returns to the product key step on page 2. SERVER,
        /// STANDALONE and NODELOCK_ONLINE only get the shared restore and refresh.
        /// </summary>
        private void ReturnButtonClicked()
        {
            m_interactInstallButton.style.display = DisplayStyle.Flex;
            ShowContactMessage(false);
            switch (m_currInstallMode)
            {
                case LicenseMode.NONE:
                    m_stack.Show(false);
                    ShowDetailsTitle(false);
                    EnableButton(m_interactInstallButton, true);
                    EnableButton(m_interactUpdateButton, true);
                    break;
                case LicenseMode.SERVER:
                    {
                        break;
                    }
                case LicenseMode.STANDALONE:
                    {
                        break;
                    }
                case LicenseMode.NODELOCK_ONLINE:
                    {
                        break;
                    }
                case LicenseMode.NODELOCK_FILE:
                    {
                        m_currInstallMode = LicenseMode.STANDALONE;
                        SetDetailsTitle("Enter your product key to activate");
                        ShowContactMessage(true);
                        m_stack.Current = 2;
                        break;
                    }
            }

            m_stack.Refresh();
        }

        #endregion

        #region View setters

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

        /// <summary>
        /// Showing the contact line hides the info line, but hiding the contact line leaves the
        /// info line as it was.
        /// </summary>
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

        /// <summary>
        /// The colour is passed on each call; UpdateInteractLicense passes the same values that
        /// UpdateLicenseUI uses for its installed and error colours.
        /// </summary>
        private void ShowInfoGeneralMessage(string p_text, Color32 p_color)
        {
            m_infoGeneralMessage.text = p_text;
            m_infoGeneralMessage.style.display = DisplayStyle.Flex;
            m_infoGeneralMessage.style.color = new StyleColor(p_color);
        }

        /// <summary>
        /// Reads the backend status once and derives both the cached state and the text colour from
        /// it, then always re-enables both buttons.
        /// </summary>
        private void UpdateLicenseUI()
        {
            // Get license install state
            var licenseStatus = RuntimeLicenseManager.IsInteractLicenseInstalled();
            m_interactLicenseState = licenseStatus != RuntimeLicenseManager.XrSuiteLicenseStatus.NOT_ACTIVATED
                ? LicenseState.INSTALLED
                : LicenseState.NOT_INSTALLED;
            var greenColor = new StyleColor(
                new Color32(2, 184, 117, 255));
            var red = new StyleColor(new Color32(199, 48, 51, 255));

            var licenceValidityString = GetLicenseValidity();
            m_interactLicenseValidity.text = licenceValidityString;
            // Green is used only when the status is exactly VALID, while the state above
            // counts every status except NOT_ACTIVATED as installed. A status that is neither would
            // be marked installed yet coloured red.
            m_interactLicenseValidity.style.color = licenseStatus == RuntimeLicenseManager.XrSuiteLicenseStatus.VALID ? greenColor : red;
            if (m_interactLicenseState == LicenseState.INSTALLED)
            {
                // The install button doubles as the uninstall button, and the update button is
                // only shown while a license is installed.
                m_interactInstallButton.text = "Uninstall";
                m_interactUpdateButton.style.display = DisplayStyle.Flex;
            }
            else
            {
                m_interactInstallButton.text = "Install license";
                m_interactUpdateButton.style.display = DisplayStyle.None;
            }

            EnableButton(m_interactInstallButton, true);
            EnableButton(m_interactUpdateButton, true);
        }

        /// <summary>
        /// Enabled buttons get the first colour and disabled ones the second; SetEnabled(false)
        /// also stops the button from taking clicks.
        /// </summary>
        private void EnableButton(Button p_button, bool p_enable)
        {
            var enabledColor = new StyleColor(new Color32(53, 168, 224, 255));
            var disabledColor = new StyleColor(new Color32(192, 195, 196, 255));
            p_button.style.backgroundColor = p_enable ? enabledColor : disabledColor;
            p_button.SetEnabled(p_enable);
        }

        #endregion

        #region Control

        /// <summary>
        /// A valid key is seven groups of four uppercase letters or digits joined by hyphens, 34
        /// characters in all. Lowercase letters or a missing group fail the match.
        /// </summary>
        private bool IsCorrectProductKey()
        {
            return !string.IsNullOrEmpty(m_productKeyField.value) && 
                System.Text.RegularExpressions.Regex.IsMatch(m_productKeyField.value, "^([A-Z0-9]{4}-){6}([A-Z0-9]{4})$");
        }

        /// <summary>
        /// Trims the key and writes it back to the field, validates it, then asks the backend to
        /// activate it. p_activateNow is passed on and also picks "activated" or "saved" in the
        /// success dialog. An invalid key shows a dialog and returns false without any backend
        /// call.
        /// </summary>
        private bool TryActivateNodelockOnline(bool p_activateNow)
        {
            var res = false;
            m_productKeyField.value = m_productKeyField.value.Trim();
            if (IsCorrectProductKey())
            {
                res = RuntimeLicenseManager.ActivateInteractProductKey(m_productKeyField.value, p_activateNow, out var failureReason);

                if (res)
                {
                    EditorUtility.DisplayDialog("Product key saved",
                        "Product key successfully" + (p_activateNow ? " activated" : " saved"), "Ok");
                }
                else
                {
                    EditorUtility.DisplayDialog("Product key failed", "An error occured while saving product key: " + failureReason, "Ok");
                }
            }
            else
            {
                EditorUtility.DisplayDialog("Invalid product key",
                    "Maybe it's a typo? Contact us at support@vendor.example so we can help you!", "Ok");
            }

            return res;
        }

        /// <summary>
        /// Returns the backend's uninstall result and reason as they are.
        /// </summary>
        private bool TryUninstallLicense(out string p_reason)
        {
            var res = false;
            p_reason = string.Empty;

            res = RuntimeLicenseManager.UninstallInteractLicense(out p_reason);

            return res;
        }

        /// <summary>
        /// Returns the text the backend supplies for the validity label.
        /// </summary>
        private string GetLicenseValidity()
        {
            var result = "Oh no! Your license is invalid or expired. Contact us at support@vendor.example so we can help you.";

            result = RuntimeLicenseManager.GetInteractLicenseValidityText();
            
            return result;
        }
        #endregion

    }
}
