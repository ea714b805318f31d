/*
 * Wraps a native licensing library through P/Invoke, turning its fixed-size UTF-16 buffers and
 * C-style callbacks into managed strings and delegates. Each public method that reports a reason
 * allocates unmanaged buffers of StringLength characters, calls the native entry point, copies the
 * text back into out strings and then frees the buffers. Init hands the native side an expiry
 * notifier, and CheckLicenseAsync hands it a result notifier. Both notifiers are kept in static
 * fields so the delegates stay reachable while native code holds their function pointers. When
 * native code calls back, the data is copied into managed objects and the caller's delegate runs
 * on a newly started thread.
 */
namespace Dalnedex.License
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// All members are static, so the callback fields are shared by the whole process, and each new
    /// registration replaces the previous one.
    /// </summary>
    public class LSLicenseXRSuite
    {
        /// <summary>
        /// Passed by value to the native Init and returned by GetLicenseMode, so the declaration
        /// order fixes the integer values NODELOCK = 0 and SERVER = 1.
        /// </summary>
        public enum LicenseMode
        {
            NODELOCK,
            SERVER
        }

        /// <summary>
        /// Marshalled as a plain int in both directions, so SUCCEEDED = 0, WARNING = 1 and ERROR =
        /// 2 follow from the declaration order, and reordering the members would change what native
        /// results map to.
        /// </summary>
        public enum LicenseReturn
        {
            SUCCEEDED,
            WARNING,
            ERROR
        }

        /// <summary>
        /// Embedded by value in LicenseDefinition with default sequential layout, so the field
        /// order year, month, day is part of the native layout.
        /// </summary>
        public struct Date
        {
            public Date(int y, int m, int d)
            {
                m_year = y;
                m_month = m;
                m_day = d;
            }
            public int m_year;
            public int m_month;
            public int m_day;
        };

        /// <summary>
        /// Unicode layout makes m_name an inline UTF-16 array rather than a pointer, so each Token
        /// occupies a fixed size inside LicenseDefinition.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Token
        {
            public Token(string name, bool enabled)
            {
                m_name = name;
                m_enabled = enabled;
            }
            /// <summary>
            /// Inline buffer of 256 UTF-16 characters, which is 512 bytes; the marshaller keeps one
            /// slot for the terminator, so at most 255 characters survive.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = StringLength)]
            public string m_name;
            /// <summary>
            /// Marshalled as a single byte instead of the default four-byte Win32 BOOL, which keeps
            /// the struct size matched to a one-byte native bool.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool m_enabled;
        };

        /// <summary>
        /// Filled by the native check calls; the field order and every SizeConst define the byte
        /// layout, so adding, removing or reordering fields shifts every later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LicenseDefinition
        {
            public Date startDate;
            public Date endDate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = StringLength)]
            public string customerCompany;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = StringLength)]
            public string customerName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = StringLength)]
            public string customerEmail; 
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = StringLength)]
            public string customerPhone; 
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = StringLength)]
            public string customerSite;
            /// <summary>
            /// A count reported alongside the array; the array itself always carries
            /// MaxNumberOfToken slots, whatever this count holds.
            /// </summary>
            public int numberOfTokens;
            /// <summary>
            /// Stored inline as exactly MaxNumberOfToken Token structs, so a definition coming from
            /// native code arrives as a 20-element array.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxNumberOfToken)]
            public Token[] tokens;
        };

        /// <summary>
        /// Used both as the inline string size in the structs and as the character count of every
        /// reason buffer, which is allocated as StringLength * 2 bytes because each UTF-16
        /// character takes two bytes.
        /// </summary>
        public const int StringLength = 256;
        public const int MaxNumberOfToken = 20;

        /// <summary>
        /// The Internal delegate types are the native-facing signatures with Cdecl convention; the
        /// public ones are what callers supply.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate void LSLicenseExpiredCallbackInternal();
        public delegate void LSLicenseExpiredCallback();
        /// <summary>
        /// Replaced on every Init call; LicenseExpired reads it when the notification arrives, so
        /// the latest registration is the one that receives it.
        /// </summary>
        private static LSLicenseExpiredCallback m_licenseExpired = null;
        /// <summary>
        /// Holds the delegate whose function pointer was given to native code; without this
        /// reference the garbage collector could reclaim it while native code may still call it.
        /// </summary>
        private static LSLicenseExpiredCallbackInternal m_licenseExpiredInternal = null;

        /// <summary>
        /// Receives the reason as a raw pointer, because the text is native memory that
        /// CheckLicenseCallback must copy before returning.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate void LSCheckLicenseCallbackInternal(
            LicenseReturn rc, 
            LicenseDefinition licenseDefinition, 
            IntPtr reason);
        public delegate void LSCheckLicenseCallback(
            LicenseReturn rc, 
            LicenseDefinition licenseDefinition, 
            System.String reason);
        /// <summary>
        /// Read when the native result arrives rather than when the check starts, so a later
        /// CheckLicenseAsync call redirects any result still pending.
        /// </summary>
        private static LSCheckLicenseCallback m_checkLicenseCallback = null;
        private static LSCheckLicenseCallbackInternal m_checkLicenseCallbackInternal = null;


        /// <summary>
        /// Receives the expiry notifier and writes its message into the caller-allocated reason
        /// buffer.
        /// </summary>
        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_Init(
            LicenseMode licenseMode,
            LSLicenseExpiredCallbackInternal callback,
            IntPtr reason);

        [DllImport("LSLicenseXRSuite", EntryPoint = "LSLicenseXRSuite_Release", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        public static extern void Release();

        [DllImport("LSLicenseXRSuite", EntryPoint = "LSLicenseXRSuite_GetLicenseMode", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        public static extern LicenseMode GetLicenseMode();

        /// <summary>
        /// The definition is copied into the managed struct through the out parameter using the
        /// layout declared above.
        /// </summary>
        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        private static extern LicenseReturn LSLicenseXRSuite_CheckLicense(
            out LicenseDefinition licenseDefinition,
            IntPtr reason);

        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_CheckLicenseAsync(
            LSCheckLicenseCallbackInternal callback);

        [DllImport("LSLicenseXRSuite", EntryPoint = "LSLicenseXRSuite_VerifyGenuineOnline", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool VerifyGenuineOnline();

        [DllImport("LSLicenseXRSuite", EntryPoint = "LSLicenseXRSuite_AskTrialLicense", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool AskTrialLicense(out uint trialDays);

        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_SaveProductKey(
            LsLicenseStorage storage,
            System.String productKey,
            IntPtr reason);

        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_ActivateLicense(IntPtr reason);

        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_ActivationRequestToFile(
            System.String requestFile,
            IntPtr reason);

        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_ActivateFromFile(
            System.String activationFile,
            IntPtr reason);

        /// <summary>
        /// The flag crosses the boundary as one byte, matching the return values marshalled the
        /// same way.
        /// </summary>
        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_DeactivateLicense(
            [MarshalAs(UnmanagedType.I1)] bool eraseProductKey,
            IntPtr reason);

        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_DeactivateLicenseRequestToFile(
            System.String requestFile,
            [MarshalAs(UnmanagedType.I1)] bool eraseProductKey,
            IntPtr reason);

        public enum LSLicenseInstallationMode
        {
            ONLINE,
            OFFLINE
        }

        /// <summary>
        /// Writes into three separate caller-allocated buffers, each sized StringLength characters.
        /// </summary>
        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_GetExtraData(
            out LSLicenseInstallationMode installationMode, 
            IntPtr computerName,
            IntPtr userName,
            IntPtr reason);

        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_SetLicenseServer(
            LsLicenseStorage storage,
            System.String ipServer,
            UInt16 portServer,
            IntPtr reason);

        /// <summary>
        /// Selects where SaveProductKey and SetLicenseServer store their setting, SYSTEM = 0 or
        /// USER = 1.
        /// </summary>
        public enum LsLicenseStorage 
        {
            SYSTEM,
            USER
        };

        [DllImport("LSLicenseXRSuite", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LSLicenseXRSuite_DropLeaseToServer(IntPtr reason);


        /// <summary>
        /// Called from native code on its own thread; handing the user delegate to a new thread
        /// lets the native call return at once instead of waiting on application code. With no
        /// registered callback the notification is dropped.
        /// </summary>
        private static void LicenseExpired()
        {
            if (m_licenseExpired != null)
            {
                Thread thread = null;
                thread = new Thread(m_licenseExpired.Invoke);
                thread.Start();
            }
        }

        /// <summary>
        /// The reason pointer is copied into a managed string before this method returns, which
        /// keeps it readable after the native buffer has gone. The work object captures the
        /// callback as it is now, and with no callback no thread is started.
        /// </summary>
        private static void CheckLicenseCallback(LicenseReturn rc, LicenseDefinition licenseDefinition, IntPtr reason)
        {
            CheckLicenseWork checkLicenseWork = new CheckLicenseWork(rc, licenseDefinition, 
                Marshal.PtrToStringUni(reason), m_checkLicenseCallback);
            if (m_checkLicenseCallback != null)
            {
                Thread thread = new Thread(checkLicenseWork.Work);
                thread.Start();
            }
        }

        /// <summary>
        /// Both static fields are assigned before the native call, so the delegate passed in is
        /// already rooted if native code fires it during initialisation.
        /// </summary>
        public static bool Init(LicenseMode licenseMode, LSLicenseExpiredCallback callback, out string reason)
        {
            m_licenseExpired = callback;
            m_licenseExpiredInternal = LicenseExpired;
            // 256 characters × 2 bytes = 512 bytes; native code writes a terminated UTF-16 string
            // here, and PtrToStringUni reads up to the terminator.
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_Init(licenseMode, m_licenseExpiredInternal, (IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        /// <summary>
        /// Blocking counterpart of CheckLicenseAsync, returning the result and definition directly
        /// on the calling thread.
        /// </summary>
        public static LicenseReturn CheckLicense(out LicenseDefinition licenseDefinition, out string reason)
        {
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            LicenseReturn rc = LSLicenseXRSuite_CheckLicense(out licenseDefinition, (IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        /// <summary>
        /// The returned bool only reports whether native code accepted the request; the actual
        /// result comes later through CheckLicenseCallback and then the caller's delegate on a new
        /// thread.
        /// </summary>
        public static bool CheckLicenseAsync(LSCheckLicenseCallback callback)
        {
            m_checkLicenseCallback = callback;
            m_checkLicenseCallbackInternal = CheckLicenseCallback;
            return LSLicenseXRSuite_CheckLicenseAsync(m_checkLicenseCallbackInternal);
        }

        public static bool SaveProductKey(
            LsLicenseStorage storage,
            System.String productKey,
            out string reason)
        {
            // Same buffer pattern as Init: allocate, call, copy the text, then free, with the copy
            // always made before the free.
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_SaveProductKey(storage, productKey, (IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        public static bool ActivateLicense(out string reason)
        {
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_ActivateLicense((IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }
        
        /// <summary>
        /// Writes an activation request to the given path, for the file-based flow that
        /// ActivateFromFile completes.
        /// </summary>
        public static bool ActivationRequestToFile(string requestFile, out string reason)
        {
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_ActivationRequestToFile(requestFile, (IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        public static bool ActivateFromFile(string activationFile, out string reason)
        {
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_ActivateFromFile(activationFile, (IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        /// <summary>
        /// When eraseProductKey is true, the flag asks native code to remove the stored product key
        /// as part of deactivation.
        /// </summary>
        public static bool DeactivateLicense(bool eraseProductKey, out string reason)
        {
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_DeactivateLicense(eraseProductKey, (IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        public static bool DeactivateLicenseRequestToFile(string requestFile, bool eraseProductKey, out string reason)
        {
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_DeactivateLicenseRequestToFile(requestFile, eraseProductKey, (IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        /// <summary>
        /// Each of the three buffers is copied into its string and freed straight after; the out
        /// installationMode is filled directly by the marshaller.
        /// </summary>
        public static bool GetExtraData(out LSLicenseInstallationMode installationMode, out string computerName, out string userName, out string reason)
        {
            IntPtr pComputerName = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            IntPtr pUserName = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_GetExtraData(out installationMode, (IntPtr)pComputerName, (IntPtr)pUserName, (IntPtr)pReason);
            computerName = Marshal.PtrToStringUni(pComputerName);
            Marshal.FreeHGlobal(pComputerName);
            userName = Marshal.PtrToStringUni(pUserName);
            Marshal.FreeHGlobal(pUserName);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        /// <summary>
        /// The port is a UInt16, so only values from 0 to 65535 can be passed.
        /// </summary>
        public static bool SetLicenseServer(LsLicenseStorage storage, System.String ipServer, UInt16 portServer, out System.String reason)
        {
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_SetLicenseServer(storage, ipServer, portServer, (IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        public static bool DropLeaseToServer(out System.String reason)
        {
            IntPtr pReason = Marshal.AllocHGlobal(LSLicenseXRSuite.StringLength * 2);
            bool rc = LSLicenseXRSuite_DropLeaseToServer((IntPtr)pReason);
            reason = Marshal.PtrToStringUni(pReason);
            Marshal.FreeHGlobal(pReason);
            return rc;
        }

        /// <summary>
        /// Carries one check result to the thread that runs the caller's delegate, so the thread
        /// needs no access to native memory or the static fields.
        /// </summary>
        private class CheckLicenseWork
        {
            public LicenseReturn m_rc;
            public LicenseDefinition m_licenseDefinition;
            public string m_reason;
            public LSCheckLicenseCallback m_callback = null;

            public CheckLicenseWork(LicenseReturn rc, LicenseDefinition licenseDefinition, string reason, LSCheckLicenseCallback callback)
            {
                m_rc = rc;
                m_licenseDefinition = licenseDefinition;
                m_reason = reason;
                m_callback = callback;
            }

            /// <summary>
            /// Runs on the thread started in CheckLicenseCallback, passing the stored result,
            /// definition and already-copied reason.
            /// </summary>
            public void Work()
            {
                if (m_callback != null)
                    m_callback(m_rc, m_licenseDefinition, m_reason);
            }
        }
    }
}
