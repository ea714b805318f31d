/*
 * Declares the native distance selection, which keeps the points whose distance field lies
 * between a minimum and a maximum; the database crop writes those points to a new file.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class DistanceSelection
    {
        [DllImport("octopcl", EntryPoint = "octopcl_create_distance_selection")]
        public static extern IntPtr create_distance_selection();
        [DllImport("octopcl")]
        public static extern void octopcl_server_distance_crop(string crop_db_path, IntPtr src_manager, IntPtr selection, float min_distance, float max_distance);
        [DllImport("octopcl", EntryPoint = "octopcl_delete_distance_selection")]
        public static extern void delete_distance_selection(IntPtr selection);
    }
}
