/*
 * Passes a database name, endpoint and realm to the native library for a manager, skipping the
 * call when the handle is zero.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class WanDBConnector
    {
        [DllImport("octopcl")]
        public static extern void octopcl_wan_DB(IntPtr manager, string dbname, string endPoint, string realm);

        public static void Connect(IntPtr manager, string dbname, string endPoint, string realm)
        {
            if (manager == IntPtr.Zero)
                return;
            octopcl_wan_DB(manager, dbname, endPoint, realm);
        }
    }
}
