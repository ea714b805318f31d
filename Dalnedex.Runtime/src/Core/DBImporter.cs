/*
 * Imports a database file into a native manager through one entry point. Only .db or .DB paths are
 * accepted, and the call is skipped when the manager handle is zero.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;


namespace Dalnedex.Runtime.Core
{
    public class DBImporter
    {
        [DllImport("octopcl", EntryPoint = "octopcl_import_DB")]
        public static extern void import_DB(IntPtr manager, string filename);

        /// <summary>
        /// Mixed-case suffixes such as .Db are not matched.
        /// </summary>
        public static string[] file_extensions = new string[] { ".db", ".DB" };
        public static bool IsValidExtension(string path)
        {
            for (int i = 0; i < file_extensions.Length; i++)
            {
                if (path.EndsWith(file_extensions[i])) return true;
            }
            return false;
		}

        public static void Import(IntPtr manager, string file_path)
        {
            if (manager == IntPtr.Zero)
                return;

            if (file_path.EndsWith(".db") || file_path.EndsWith(".DB"))
            {
                import_DB(manager, Path.GetFullPath(file_path));
            }
        }
    }
}
