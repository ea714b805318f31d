/*
 * Exposes the native library's own licence check and error message, which comes back as a raw
 * IntPtr for the caller to read.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class Licence
    {
        [DllImport("octopcl", EntryPoint = "octopcl_check_licence")]
        public static extern bool check_licence();

        [DllImport("octopcl", EntryPoint = "octopcl_get_error_msg")]
        public static extern System.IntPtr get_error_msg();
    }
}
