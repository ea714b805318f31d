/*
 * Wraps the native exporters that write a manager's points to PTS or LAS, either as stored or with
 * seven transform doubles forwarded unchanged. The wrappers choose the entry point from the file
 * extension and make the path full. They do nothing when the manager handle is zero or the
 * extension is not one of the four listed.
 */
using System;
using System.IO;
using UnityEngine;
using System.Runtime.InteropServices;



namespace Dalnedex.Runtime.Core
{
    public class Exporter
    {
        [DllImport("octopcl", EntryPoint = "octopcl_export_PTS")]
        public static extern void export_PTS(IntPtr manager, string filename, bool invert_YZ);

        [DllImport("octopcl", EntryPoint = "octopcl_export_LAS")]
        public static extern void export_LAS(IntPtr manager, string filename, bool invert_YZ);


        [DllImport("octopcl", EntryPoint = "octopcl_export_and_transform_PTS")]
        public static extern void export_and_transform_PTS(IntPtr manager, string filename, bool invert_YZ,
            double x, double y, double z,
            double qx, double qy, double qz, double qw);
        [DllImport("octopcl", EntryPoint = "octopcl_export_and_transform_LAS")]
        public static extern void export_and_transform_LAS(IntPtr manager, string filename, bool invert_YZ,
            double x, double y, double z,
            double qx, double qy, double qz, double qw);
        
        /// <summary>
        /// Uses the same exact-suffix matching as the importer list, so only lowercase or uppercase
        /// suffixes pass.
        /// </summary>
        public static string[] file_extensions = new string[]
            { ".pts", ".PTS", ".las", ".LAS"};
        public static bool IsValidExtension(string path)
        {
            for (int i = 0; i < file_extensions.Length; i++)
            {
                if (path.EndsWith(file_extensions[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Example: "out/cloud.LAS" goes to export_LAS with its full path, while "cloud.laz" writes
        /// nothing.
        /// </summary>
        public static void Export(IntPtr manager, string file_path, bool invert_YZ)
        {
            if (manager == IntPtr.Zero)
                return;

            if (file_path.EndsWith(".pts") || file_path.EndsWith(".PTS"))
            {
                export_PTS(manager, Path.GetFullPath(file_path), invert_YZ);
            }
            else if (file_path.EndsWith(".las") || file_path.EndsWith(".LAS"))
            {
                export_LAS(manager, Path.GetFullPath(file_path), invert_YZ);
            }
        }

        /// <summary>
        /// Uses the same dispatch as Export, with the transform values passed through as given.
        /// </summary>
        public static void export_and_transform(IntPtr manager, string file_path, bool invert_YZ, double x,
            double y, double z,
            double qx, double qy, double qz, double qw)
        {
            if (manager == IntPtr.Zero)
                return;

            if (file_path.EndsWith(".pts") || file_path.EndsWith(".PTS"))
            {
                export_and_transform_PTS(manager, Path.GetFullPath(file_path), invert_YZ, x, y, z, qx, qy, qz, qw);
            }
            else if (file_path.EndsWith(".las") || file_path.EndsWith(".LAS"))
            {
                export_and_transform_LAS(manager, Path.GetFullPath(file_path), invert_YZ, x, y, z, qx, qy, qz, qw);
            }
        }
    }

}
