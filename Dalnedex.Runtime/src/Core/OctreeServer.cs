/*
 * Declares the native entry points of the streamed octree manager that PointCloudStreamer owns:
 * a database loaded by DBImporter, its bounds and fields, per-node point, normal and colour reads,
 * the visibility pass driven by ViewFrustum with its recycled and visible node lists, and vacuum,
 * which compacts the database after points were removed. Node coordinates are relative to the
 * octree origin.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class OctreeServer
    {
        [DllImport("octopcl", EntryPoint = "octopcl_server_create_manager")]
        public static extern IntPtr create_manager();
        [DllImport("octopcl", EntryPoint = "octopcl_server_delete_manager")]
        public static extern void delete_manager(IntPtr manager);

        [DllImport("octopcl", EntryPoint = "octopcl_server_has_distance_field")]
        public static extern bool has_distance_field(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_server_has_ambient_field")]
        public static extern bool has_ambient_field(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_server_has_normal_field")]
        public static extern bool has_normal_field(IntPtr manager);

        /// <summary>
        /// origin, top and extend give the octree cube; pc_origin and pc_top the corners of the
        /// points themselves.
        /// </summary>
        [DllImport("octopcl", EntryPoint = "octopcl_server_origin")]
        public static extern void origin(IntPtr manager, ref float x, ref float y, ref float z);
        [DllImport("octopcl", EntryPoint = "octopcl_server_top")]
        public static extern void top(IntPtr manager, ref float x, ref float y, ref float z);
        [DllImport("octopcl", EntryPoint = "octopcl_server_extend")]
        public static extern float extend(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_size")]
        public static extern ulong get_size(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_server_pc_origin")]
        public static extern void pc_origin(IntPtr manager, ref float x, ref float y, ref float z);
        [DllImport("octopcl", EntryPoint = "octopcl_server_pc_top")]
        public static extern void pc_top(IntPtr manager, ref float x, ref float y, ref float z);

        /// <summary>
        /// Per-node reads of point cloud id in node key. dst is a pinned array of get_pc_size
        /// elements (Vector3 or Color32); get_aabb writes four floats, centre x, y, z and edge.
        /// </summary>
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_nb_pc")]
        public static extern uint get_nb_pc(IntPtr manager, ulong key);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_pc_size")]
        public static extern uint get_pc_size(IntPtr manager, ulong key, int id);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_pc_point")]
        public static extern void get_pc_point(IntPtr manager, ulong key, int id, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_pc_normal")]
        public static extern void get_pc_normal(IntPtr manager, ulong key, int id, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_pc_RGBA32")]
        public static extern void get_pc_RGBA32(IntPtr manager, ulong key, int id, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_pc_distanceRGBA32")]
        public static extern void get_pc_distanceRGBA32(IntPtr manager, ulong key, int id, int colormap, float min_distance, float max_distance, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_pc_ambientRGBA32")]
        public static extern void get_pc_ambientRGBA32(IntPtr manager, ulong key, int id, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_pc_scalarRGBA32")]
        public static extern void get_pc_scalarRGBA32(IntPtr manager, ulong key, int id, float min_scalar, float max_scalar, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_aabb")]
        public static extern void get_aabb(IntPtr manager, ulong key, IntPtr dst);

        /// <summary>
        /// Streaming: recycle marks nodes to drop, build_visibility chooses the nodes to show, and
        /// the key lists are copied into pinned ulong arrays sized by the matching count.
        /// </summary>
        [DllImport("octopcl", EntryPoint = "octopcl_server_recycle")]
        public static extern void recycle(IntPtr manager, int max_points_in_memory);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_nb_recycle_nodes")]
        public static extern uint get_nb_recycle_nodes(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_recycle_node_keys")]
        public static extern void get_recycle_node_keys(IntPtr manager, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_server_set_downstream_chunk")]
        public static extern void set_downstream_chunk(IntPtr manager, int chunk);
        [DllImport("octopcl", EntryPoint = "octopcl_server_build_visiblity")]
        public static extern void build_visibility(IntPtr manager, int point_budget, float min_projected_size);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_nb_visible_nodes")]
        public static extern uint get_nb_visible_nodes(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_visible_node_keys")]
        public static extern void get_visible_node_keys(IntPtr manager, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_server_is_visible_node")]
        public static extern int is_visible_node(IntPtr manager, ulong key);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_visible_hierarchy_size")]
        public static extern uint get_visible_hierarchy_size(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_server_get_visible_hierarchy")]
        public static extern void get_visible_hierarchy(IntPtr manager, IntPtr dst);

        [DllImport("octopcl", EntryPoint = "octopcl_server_vacuum")]
        public static extern void vacuum(IntPtr manager);
    }
}
