/*
 * Keeps one static licence session over LSLicenseXRSuite. Initialize picks floating-server mode
 * when a server IP and positive port are known and FlexLM is off, and node-lock mode otherwise.
 * The activation, server-setup and request-file methods first rewrite the stored server settings,
 * then reinitialise, then call the matching library operation. CheckInteractLicense caches a
 * passing result in the session flags, so later calls skip the library until the expiry callback
 * or an uninstall clears them. The status, validity-text and token queries all go through that
 * check and read the shared s_licenseDefinition.
 */
using Dalnedex.License;
using UnityEngine;

namespace Dalnedex.Runtime.Backend
{
    public static class LicenseManager
    {
        public enum XrSuiteLicenseMode
        {
            UNDEFINED,
            LIME_LM_NODELOCK,
            LIME_LM_SERVER,
            OLD_XDE,
        };

        /// <summary>
        /// Stays UNDEFINED until Initialize first runs. While it is UNDEFINED,
        /// CheckInteractLicenseInternal matches no branch and reports false with an empty reason,
        /// and UninstallInteractLicense simply returns true.
        /// </summary>
        public static XrSuiteLicenseMode LicenseMode { get; private set; } = XrSuiteLicenseMode.UNDEFINED;
        
        /// <summary>
        /// Derived by GetInteractLicenseStatus: VALID when the check passes, EXPIRED when a failing
        /// definition carries an end year above 2000, and NOT_ACTIVATED otherwise.
        /// </summary>
        public enum XrSuiteLicenseStatus
        {
            VALID,
            EXPIRED,
            NOT_ACTIVATED
        };

        /// <summary>
        /// Floating-server settings, which are read from PlayerPrefs only when running in the
        /// editor. In a player build they keep their initial empty or zero values, so Initialize
        /// always chooses node-lock there.
        /// </summary>
        private static string s_serverIp = "";
        private static int s_serverPort;
        private static bool s_serverFlexLm;

        /// <summary>
        /// s_initialized marks a successful Initialize. s_isLicenseTested and s_isLicenseChecked
        /// hold a cached pass. s_licenseUncheckedReason is the message returned on cached calls.
        /// s_isLicenseTested becomes true only on a pass, so a failing licence is checked again on
        /// every call.
        /// </summary>
        private static bool s_initialized;
        private static bool s_isLicenseTested;
        private static string s_licenseUncheckedReason = "";
        private static bool s_isLicenseChecked;
        private static LSLicenseXRSuite.LicenseDefinition s_licenseDefinition;

        /// <summary>
        /// Expiry callback given to LSLicenseXRSuite.Init. Clearing the three flags makes the next
        /// CheckInteractLicense reinitialise and test again instead of returning the cached pass.
        /// </summary>
        private static void LicenseExpired()
        {
            s_initialized = false;
            s_isLicenseTested = false;
            s_isLicenseChecked = false;
            Debug.LogError("License expired. Please update the license and restart Unity");
        }

        /// <summary>
        /// Always false, so ConfigureInteractLicenseServer rejects every FlexLM request.
        /// s_serverFlexLm can only become true from an isFlexLM value of 1 that is already stored.
        /// </summary>
        public static bool FlexLmForXrSuiteAllowed => false;


        /// <summary>
        /// Resets the session flags and reinitialises the library in the mode implied by the server
        /// settings. On failure p_reason carries the library message and s_initialized stays false.
        /// Example: a non-empty IP with port 5000 and FlexLM off gives SERVER mode and registers
        /// that server in user storage. The same IP with port 0 gives NODELOCK.
        /// </summary>
        private static bool Initialize(out string p_reason)
        {
            p_reason = "";
            s_initialized = false;
            s_isLicenseTested = false;
            s_licenseUncheckedReason = "";

            // Only the editor reloads the settings here. When the keys are missing, GetString
            // returns "" and GetInt returns 0, which leads to node-lock.
            if (Application.isEditor)
            {
                s_serverIp = PlayerPrefs.GetString("interactFloatingIp");
                s_serverPort = PlayerPrefs.GetInt("interactFloatingPort");
                s_serverFlexLm = PlayerPrefs.GetInt("isFlexLM")==1;
            }

            if (!s_serverFlexLm && !string.IsNullOrEmpty(s_serverIp) && !s_serverIp.Equals("noip") && s_serverPort > 0)
            {
                LicenseMode = XrSuiteLicenseMode.LIME_LM_SERVER;

                if (!LSLicenseXRSuite.Init(LSLicenseXRSuite.LicenseMode.SERVER, LicenseExpired, out p_reason))
                    return false;

                // The port is narrowed to ushort for the library call, so values above 65535 wrap.
                if (!LSLicenseXRSuite.SetLicenseServer(LSLicenseXRSuite.LsLicenseStorage.USER, s_serverIp, (ushort)s_serverPort, out p_reason))
                    return false;
            }
            else
            {
                LicenseMode = XrSuiteLicenseMode.LIME_LM_NODELOCK;
                if(!LSLicenseXRSuite.Init(LSLicenseXRSuite.LicenseMode.NODELOCK, LicenseExpired, out p_reason))
                    return false;
            }

            s_initialized = true;
            return true;
        }

        public static void Release()
        {
            LSLicenseXRSuite.Release();
        }

        /// <summary>
        /// Clears the stored server settings so that Initialize, in the editor, falls back to
        /// node-lock. It then saves the key to user storage and activates it at once only if
        /// p_activateNow is set. Initialize has reset the test flags, so the next check queries the
        /// library again.
        /// </summary>
        public static bool ActivateInteractProductKey(string p_key, bool p_activateNow, out string p_reason)
        {
            PlayerPrefs.SetString("interactFloatingIp","");
            PlayerPrefs.SetInt("interactFloatingPort", 0);
            PlayerPrefs.SetInt("isFlexLM", 0);
            var initialized = Initialize(out p_reason);
            s_licenseUncheckedReason = p_reason;
            if (!initialized)
                return false;

            if (!LSLicenseXRSuite.SaveProductKey(LSLicenseXRSuite.LsLicenseStorage.USER, p_key, out p_reason))
                return false;

            if (p_activateNow)
                if (!LSLicenseXRSuite.ActivateLicense(out p_reason))
                    return false;

            return true;
        }

        /// <summary>
        /// Returns true whenever the online check succeeds. It then reinitialises so the next
        /// CheckInteractLicense tests again, and p_reason holds Initialize's message.
        /// </summary>
        public static bool VerifyInteractGenuineOnline(out string p_reason)
        {
            p_reason = "";
            if (!LSLicenseXRSuite.VerifyGenuineOnline())
            {
                p_reason = "Unable to contact INTERACT license server";
                return false;
            }

            Initialize(out p_reason);
            s_licenseUncheckedReason = p_reason;
            return true;
        }

        /// <summary>
        /// Saves the address before reinitialising, because Initialize reads these PlayerPrefs in
        /// the editor. A request for FlexLM fails without reinitialising, but the IP and port have
        /// already been written.
        /// </summary>
        public static bool ConfigureInteractLicenseServer(string p_ip, int p_port, out string p_reason, bool p_useFlexLm=false)
        {
            p_reason = string.Empty;
            PlayerPrefs.SetString("interactFloatingIp",p_ip);
            PlayerPrefs.SetInt("interactFloatingPort",p_port);
            if (!p_useFlexLm)
                PlayerPrefs.SetInt("isFlexLM", 0);
            else
            {
                if (FlexLmForXrSuiteAllowed)
                    PlayerPrefs.SetInt("isFlexLM", 1);
                else
                {
                    p_reason = "Unable to define license server";
                    return false;
                }
            }

            var initialized = Initialize(out p_reason);
            s_licenseUncheckedReason = p_reason;
            return initialized;
        }

        /// <summary>
        /// Reports the in-memory server fields only after a successful Initialize. Otherwise it
        /// returns empty values and false.
        /// </summary>
        public static bool GetServerConfig(out string p_serverIp, out int p_serverPort, out bool p_serverFlexLm)
        {
            if (s_initialized)
            {
                p_serverIp = s_serverIp;
                p_serverPort = s_serverPort;
                p_serverFlexLm = s_serverFlexLm;
                return true;
            }

            p_serverIp = "";
            p_serverPort = 0;
            p_serverFlexLm = false;
            return false;
        }

        /// <summary>
        /// Uses the same reset-to-node-lock sequence as key activation, then activates from the
        /// licence file at p_path.
        /// </summary>
        public static bool InteractActivateFromFile(string p_path, out string p_reason)
        {
            PlayerPrefs.SetString("interactFloatingIp","");
            PlayerPrefs.SetInt("interactFloatingPort",0);
            PlayerPrefs.SetInt("isFlexLM", 0);
            var initialized = Initialize(out p_reason);
            s_licenseUncheckedReason = p_reason;
            if (!initialized) return false;

            return LSLicenseXRSuite.ActivateFromFile(p_path, out p_reason);
        }

        /// <summary>
        /// Reinitialises with the server settings cleared, then writes an activation request to
        /// p_path.
        /// </summary>
        public static bool InteractActivationRequestToFile(string p_path, out string p_reason)
        {
            PlayerPrefs.SetString("interactFloatingIp","");
            PlayerPrefs.SetInt("interactFloatingPort",0);
            PlayerPrefs.SetInt("isFlexLM", 0);
            var initialized = Initialize(out p_reason);
            s_licenseUncheckedReason = p_reason;
            if (!initialized)
                return false;

            return LSLicenseXRSuite.ActivationRequestToFile(p_path, out p_reason);
        }
        
        /// <summary>
        /// Unlike the activation paths, this keeps the stored server settings, so it reinitialises
        /// in whichever mode they select before writing the deactivation request.
        /// </summary>
        public static bool InteractDeactivationRequestToFile(string p_path, out string p_reason)
        {
            var initialized = Initialize(out p_reason);
            s_licenseUncheckedReason = p_reason;
            if (!initialized)
                return false;

            return LSLicenseXRSuite.DeactivateLicenseRequestToFile(p_path, true, out p_reason);
        }

        /// <summary>
        /// Only a SERVER session drops a lease here, and a failure is only logged. In any other
        /// mode the call does nothing.
        /// </summary>
        public static void DropInteractLicense()
        {
            if (LicenseMode == XrSuiteLicenseMode.LIME_LM_SERVER)
            {
                string p_reason;
                if (!LSLicenseXRSuite.DropLeaseToServer(out p_reason))
                    Debug.LogError("Error : " + p_reason);
            }
        }

        /// <summary>
        /// Clears the session flags first, so any later check reinitialises. In SERVER mode it
        /// drops the lease and releases the library. In the editor it also deletes the stored
        /// settings so the next Initialize falls back to node-lock. It returns true whatever the
        /// lease drop reported in p_reason. In NODELOCK mode it returns the library's deactivation
        /// result. In UNDEFINED mode it returns true.
        /// </summary>
        public static bool UninstallInteractLicense(out string p_reason)
        {
            // Interact must be reinitialized after this macro
            p_reason = "";
            s_initialized = false;
            s_isLicenseTested = false;
            s_isLicenseChecked = false;
            
            if (LicenseMode == XrSuiteLicenseMode.LIME_LM_SERVER)
            {
                LSLicenseXRSuite.DropLeaseToServer(out p_reason);
                LSLicenseXRSuite.Release();
                if (Application.isEditor)
                {
                    PlayerPrefs.DeleteKey("interactFloatingIp");
                    PlayerPrefs.DeleteKey("interactFloatingPort");
                    PlayerPrefs.DeleteKey("isFlexLM");
                }
                return true;
            }

            if(LicenseMode == XrSuiteLicenseMode.LIME_LM_NODELOCK)
            {
                if (LSLicenseXRSuite.DeactivateLicense(true, out p_reason))
                    return true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Has three paths. If not initialised, it runs Initialize and then the test. If
        /// initialised without a cached pass, it tests and stores the reason. Otherwise it returns
        /// the cached result and reason without calling the library. Example: after one passing
        /// test, calls keep returning true from the cache until LicenseExpired or
        /// UninstallInteractLicense clears the flags.
        /// </summary>
        public static bool CheckInteractLicense(out string p_reason)
        {
            if (!s_initialized)
            {
                var initialized = Initialize(out p_reason);
                s_licenseUncheckedReason = p_reason;
                if (!initialized)
                    return false;

                return CheckInteractLicenseInternal(out p_reason);
            }
            if (!s_isLicenseTested)
            {
                var retVal = CheckInteractLicenseInternal(out p_reason);
                s_licenseUncheckedReason = p_reason;
                return retVal;
            }


            p_reason = s_licenseUncheckedReason;
            return s_isLicenseChecked;
        }

        /// <summary>
        /// Both modes make the same CheckLicense call, which also refreshes s_licenseDefinition.
        /// SUCCEEDED or WARNING counts as a pass and is cached. Any other return leaves both flags
        /// false.
        /// </summary>
        private static bool CheckInteractLicenseInternal(out string p_reason)
        {
            s_isLicenseTested = false;
            s_isLicenseChecked = false;

            p_reason = string.Empty;

            if (LicenseMode == XrSuiteLicenseMode.LIME_LM_SERVER)
            {
                var licenseTestResult=LSLicenseXRSuite.CheckLicense(out s_licenseDefinition, out p_reason);
                if (licenseTestResult is LSLicenseXRSuite.LicenseReturn.SUCCEEDED or LSLicenseXRSuite.LicenseReturn.WARNING)
                {
                    s_isLicenseChecked = true;
                    s_isLicenseTested = true;
                    return s_isLicenseChecked;
                }
            }
            else if (LicenseMode == XrSuiteLicenseMode.LIME_LM_NODELOCK)
            {
                var licenseTestResult = LSLicenseXRSuite.CheckLicense(out s_licenseDefinition, out p_reason);
                if (licenseTestResult is LSLicenseXRSuite.LicenseReturn.SUCCEEDED or LSLicenseXRSuite.LicenseReturn.WARNING)
                {
                    s_isLicenseChecked = true;
                    s_isLicenseTested = true;
                    return s_isLicenseChecked;
                }
            }

            return s_isLicenseChecked;
        }

        /// <summary>
        /// Runs the check, which may be served from the cache, and copies out the shared
        /// definition. A failed check is split by end date: an end year above 2000 gives EXPIRED,
        /// and anything else gives NOT_ACTIVATED.
        /// </summary>
        public static XrSuiteLicenseStatus GetInteractLicenseStatus(out LSLicenseXRSuite.LicenseDefinition p_licenseDefinition)
        {
            var b = CheckInteractLicense(out _);
            p_licenseDefinition = s_licenseDefinition;
            if (b)
                return XrSuiteLicenseStatus.VALID;

            if (s_licenseDefinition.endDate.m_year > 2000)
                return XrSuiteLicenseStatus.EXPIRED;

            return XrSuiteLicenseStatus.NOT_ACTIVATED;
        }

        public static XrSuiteLicenseStatus IsInteractLicenseInstalled()
        {
           var retVal = GetInteractLicenseStatus(out s_licenseDefinition);
           return retVal;
        }
        

        /// <summary>
        /// Builds a one-line description. A valid SERVER licence shows the server address, or an
        /// empty string if the server config is unavailable. A valid node-lock licence shows its
        /// end date as year-month-day without zero padding.
        /// </summary>
        public static string GetInteractLicenseValidityText()
        {
           var status = GetInteractLicenseStatus(out s_licenseDefinition);

           if (status == XrSuiteLicenseStatus.VALID)
           {
               if (LicenseMode == XrSuiteLicenseMode.LIME_LM_SERVER)
               {
                   if(GetServerConfig(out string serverIp, out int serverPort,out bool serverFlexLm))
                   {
                       if (!serverFlexLm)
                           return $"Connected {serverIp}:{serverPort} with LimeLM";
                       return $"Connected {serverIp}:{serverPort} with FlexLM";
                   }
                   return string.Empty;
               }
               else
               {
                   return $"Valid until : {s_licenseDefinition.endDate.m_year}-{s_licenseDefinition.endDate.m_month}-{s_licenseDefinition.endDate.m_day}";
               }

              
           }

           if (status == XrSuiteLicenseStatus.EXPIRED)
           {
               return $"Your license is expired since : {s_licenseDefinition.endDate.m_year}-{s_licenseDefinition.endDate.m_month}-{s_licenseDefinition.endDate.m_day}";
           }

           return "No active license";
        }

        /// <summary>
        /// Searches the tokens only for a VALID licence. Names must match exactly, including case.
        /// </summary>
        public static bool ContainsToken(string p_tokenToFind)
        {
            var status = GetInteractLicenseStatus(out s_licenseDefinition);
            if (status != XrSuiteLicenseStatus.VALID)
                return false;
            foreach (var token in s_licenseDefinition.tokens)
                if (token.m_name == p_tokenToFind)
                    return true;
            return false;
        }
    }
}
