/*
 * Declares the native entry points of the in-core octree manager that OctopclTree owns: bounds,
 * node keys, per-node point and colour reads (coordinates relative to the octree origin), freeing
 * a node's points once read, rebuilding the tree from keys, sizes and node points sent back from
 * the meshes, and the visibility pass driven by ViewFrustum.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class Octree
    {
        [DllImport("octopcl", EntryPoint = "octopcl_octree_create_manager")]
        public static extern IntPtr create_manager();
        [DllImport("octopcl", EntryPoint = "octopcl_octree_delete_manager")]
        public static extern void delete_manager(IntPtr manager);

        [DllImport("octopcl", EntryPoint = "octopcl_octree_pc_origin")]
        public static extern void pc_origin(IntPtr manager, ref float x, ref float y, ref float z);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_pc_top")]
        public static extern void pc_top(IntPtr manager, ref float x, ref float y, ref float z);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_has_distance_field")]
        public static extern bool has_distance_field(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_has_ambient_field")]
        public static extern bool has_ambient_field(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_origin")]
        public static extern void origin(IntPtr manager, ref float x, ref float y, ref float z);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_top")]
        public static extern void top(IntPtr manager, ref float x, ref float y, ref float z);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_extend")]
        public static extern float extend(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_get_size")]
        public static extern ulong get_size(IntPtr manager);

        /// <summary>
        /// get_keys fills a pinned UInt64 array of get_nb_keys entries.
        /// </summary>
        [DllImport("octopcl", EntryPoint = "octopcl_octree_get_nb_keys")]
        public static extern uint get_nb_keys(IntPtr manager);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_get_keys")]
        public static extern void get_keys(IntPtr manager, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_node_get_nb_pc")]
        public static extern uint node_get_nb_pc(IntPtr manager, ulong key);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_node_free_pc")]
        public static extern void node_free_pc(IntPtr manager, ulong key);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_node_get_pc_size")]
        public static extern uint node_get_pc_size(IntPtr manager, ulong key, int id);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_node_get_pc_point")]
        public static extern void node_get_pc_point(IntPtr manager, ulong key, int id, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_node_get_pc_RGBA32")]
        public static extern void node_get_pc_RGBA32(IntPtr manager, ulong key, int id, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_get_aabb")]
        public static extern void get_aabb(IntPtr manager, ulong key, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_node_get_pc_distanceRGBA32")]
        public static extern void node_get_pc_distanceRGBA32(IntPtr manager, ulong key, int id, int colormap, float min_distance, float max_distance, IntPtr dst);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_node_get_pc_ambientRGBA32")]
        public static extern void node_get_pc_ambientRGBA32(IntPtr manager, ulong key, int id, IntPtr dst);

        /// <summary>
        /// Rebuilds the tree: keys and sizes are pinned UInt64 arrays of nb_keys entries, then each
        /// node gets its points (Vector3) and colours (Color32) through import_node.
        /// </summary>
        [DllImport("octopcl", EntryPoint = "octopcl_octree_import_octree")]
        public static extern void import_octree(IntPtr manager, float ox, float oy, float oz, float extend, int nb_keys, IntPtr keys, IntPtr sizes);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_import_node")]
        public static extern void import_node(IntPtr manager, ulong key, uint size, IntPtr points, IntPtr colors);

        [DllImport("octopcl", EntryPoint = "octopcl_octree_build_visiblity")]
        public static extern void build_visibility(IntPtr manager, int point_budget, float min_projected_size);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_is_visible_node")]
        public static extern int is_visible_node(IntPtr manager, ulong key);
        [DllImport("octopcl", EntryPoint = "octopcl_octree_get_visible_hierarchy")]
        public static extern void get_visible_hierarchy(IntPtr manager, IntPtr dst);
    }
}
