/*
 * Declares the native clash-detection scene: meshes and point clouds registered by integer id,
 * their world poses, and per-pair queries. update marks a pair intersected when enough cloud
 * points lie within the resolution of the mesh's triangles.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnedex.Runtime.Core
{
    public class InterferenceScene
    {
        [DllImport("octopcl", EntryPoint = "octopcl_interference_create_scene_manager")]
        public static extern IntPtr create_scene_manager();
        [DllImport("octopcl", EntryPoint = "octopcl_interference_delete_scene_manager")]
        public static extern void delete_scene_manager(IntPtr scene);
        [DllImport("octopcl", EntryPoint = "octopcl_interference_set_params")]
        public static extern void set_params(IntPtr scene, float resolution, int min_point_intersected);

        [DllImport("octopcl", EntryPoint = "octopcl_interference_add_octree")]
        public static extern void add_octree(IntPtr scene, int uid, IntPtr octree_manager);
        [DllImport("octopcl", EntryPoint = "octopcl_interference_add_octree_server")]
        public static extern void add_octree_server(IntPtr scene, int uid, string path_to_db);
        /// <summary>
        /// vertices is a pinned Vector3 array, indices a pinned int array of 3 * triangle_count.
        /// </summary>
        [DllImport("octopcl", EntryPoint = "octopcl_interference_add_mesh")]
        public static extern void add_mesh(IntPtr scene, int uid, int vertex_count, IntPtr vertices, int triangle_count, IntPtr indices, float sx, float sy, float sz);

        [DllImport("octopcl", EntryPoint = "octopcl_interference_update")]
        public static extern void update(IntPtr scene);
        [DllImport("octopcl", EntryPoint = "octopcl_interference_set_mesh_position")]
        public static extern void set_mesh_position(IntPtr scene, int mesh_uid, float x, float y, float z, float qx, float qy, float qz, float qw);
        [DllImport("octopcl", EntryPoint = "octopcl_interference_set_octree_position")]
        public static extern void set_octree_position(IntPtr scene, int cloud_uid, float x, float y, float z, float qx, float qy, float qz, float qw);
        [DllImport("octopcl", EntryPoint = "octopcl_interference_set_intersection_query")]
        public static extern void set_intersection_query(IntPtr scene, int cloud_uid, int mesh_uid, bool on);
        [DllImport("octopcl", EntryPoint = "octopcl_interference_is_intersected")]
        public static extern bool is_intersected(IntPtr scene, int cloud_uid, int mesh_uid);
    }
}
