/*
 * Declares the native cloud-to-cloud distance tool: two octree managers in slots 0 and 1, init
 * prepares the nearest-point search, distance stores for each point of the slot 1 cloud its
 * distance to the nearest point of the slot 0 cloud (both posed in the world) as the slot 1
 * cloud's distance field (in its database when a streamed manager is given), and report gives
 * min, max, mean and variance.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class Cloud2CloudTool
    {
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2cloud_create_manager")]
        public static extern IntPtr create_manager();
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2cloud_delete_manager")]
        public static extern void delete_manager(IntPtr tool);
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2cloud_setOctreeServer")]
        public static extern void setOctreeServer(IntPtr tool, IntPtr manager, int slot);
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2cloud_init")]
        public static extern void init(IntPtr tool, float grid_size, float grid_size_interpolate);
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2cloud_distance")]
        public static extern void distance(IntPtr tool, IntPtr server_manager,
            float p1x, float p1y, float p1z, float q1x, float q1y, float q1z, float q1w,
            float p2x, float p2y, float p2z, float q2x, float q2y, float q2z, float q2w);
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2cloud_report")]
        public static extern void report(IntPtr tool, ref float min, ref float max, ref float mean, ref float variance);
    }
}
