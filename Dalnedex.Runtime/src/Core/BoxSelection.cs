/*
 * Declares the native oriented box used to crop or remove points. set_box takes the box corners
 * (scale already applied), then its translation and rotation in the cloud's local space. The crop
 * and remove calls work on a plain point cloud, an in-core octree or a streamed database; the
 * database crop writes a new file at the given path.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class BoxSelection
    {
        [DllImport("octopcl", EntryPoint = "octopcl_create_box")]
        public static extern IntPtr create_box();
        [DllImport("octopcl", EntryPoint = "octopcl_set_box")]
        public static extern void set_box(IntPtr box, float ox, float oy, float oz, float tx, float ty, float tz,
            float px, float py, float pz, float qx, float qy, float qz, float qw);
        [DllImport("octopcl", EntryPoint = "octopcl_delete_box")]
        public static extern void delete_box(IntPtr box);

        [DllImport("octopcl", EntryPoint = "octopcl_crop")]
        public static extern void crop(IntPtr dest_manager, IntPtr src_manager, IntPtr box);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_crop")]
        public static extern void octree_crop(IntPtr dest_manager, IntPtr src_manager, IntPtr box);
        [DllImport("octopcl", EntryPoint = "octopcl_server_crop")]
        public static extern void server_crop(string db_path, IntPtr src_manager, IntPtr box);

        [DllImport("octopcl", EntryPoint = "octopcl_remove_points")]
        public static extern void remove_points(IntPtr manager, IntPtr box);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_remove_points")]
        public static extern void octree_remove_points(IntPtr manager, IntPtr box);
        [DllImport("octopcl", EntryPoint = "octopcl_server_remove_points")]
        public static extern void server_remove_points(IntPtr manager, IntPtr box);
    }
}
