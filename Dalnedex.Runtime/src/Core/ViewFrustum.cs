/*
 * Declares the native entry points that pass a camera to an octree manager, streamed or in-core,
 * before its visibility pass: vertical field of view in degrees and aspect, orthographic mode and
 * size, clip planes, pixel size (height first), and the pose relative to the octree origin.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class ViewFrustum
    {
        [DllImport("octopcl", EntryPoint = "octopcl_set_camera_intrinsics")]
        public static extern void set_camera_intrinsics(IntPtr manager, float field_of_view, float aspect);
        [DllImport("octopcl", EntryPoint = "octopcl_set_camera_orthographic")]
        public static extern void set_camera_orthographic(IntPtr manager, bool orthographic);
        [DllImport("octopcl", EntryPoint = "octopcl_set_camera_orthographic_size")]
        public static extern void set_camera_orthographic_size(IntPtr manager, float size);
        [DllImport("octopcl", EntryPoint = "octopcl_set_camera_clip_plane")]
        public static extern void set_camera_clip_plane(IntPtr manager, float near, float far);
        [DllImport("octopcl", EntryPoint = "octopcl_set_camera_pixel_size")]
        public static extern void set_camera_pixel_size(IntPtr manager, int pixel_height, int pixel_width);
        [DllImport("octopcl", EntryPoint = "octopcl_set_camera_position")]
        public static extern void set_camera_position(IntPtr manager, float x, float y, float z, float qx, float qy, float qz, float qw);
    }
}
