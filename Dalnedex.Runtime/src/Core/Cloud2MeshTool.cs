/*
 * Declares the native cloud-to-mesh distance tool: meshes are added with their world pose and
 * scale, the cloud comes from an octree manager, init prepares the triangle search, distance
 * stores each point's distance to the nearest triangle as the cloud's distance field (in its
 * database when a streamed manager is given), and report gives min, max, mean and variance.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class Cloud2MeshTool
    {
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2mesh_create_manager")]
        public static extern IntPtr create_manager();
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2mesh_delete_manager")]
        public static extern void delete_manager(IntPtr tool);
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2mesh_clear")]
        public static extern void clear(IntPtr tool);
        /// <summary>
        /// normals may be IntPtr.Zero when the mesh has none.
        /// </summary>
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2mesh_add_mesh")]
        public static extern void add_mesh(IntPtr tool, int vertex_count, IntPtr vertices, IntPtr normals, int triangle_count, IntPtr triangles,
            float px, float py, float pz, float qx, float qy, float qz, float qw, float sx, float sy, float sz);
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2mesh_setOctreeServer")]
        public static extern void setOctreeServer(IntPtr tool, IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2mesh_init")]
        public static extern void init(IntPtr tool, float grid_size);
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2mesh_distance")]
        public static extern void distance(IntPtr tool, IntPtr server_manager, bool signed_distance,
            float px, float py, float pz, float qx, float qy, float qz, float qw);
        [DllImport("octopcl", EntryPoint = "octopcl_cloud2mesh_report")]
        public static extern void report(IntPtr tool, ref float min, ref float max, ref float mean, ref float variance);
    }
}
