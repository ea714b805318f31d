/*
 * Declares the native importer entry points and thin wrappers around them. The handle-based flow
 * creates a plain, octree or octree-database importer and sets options on it such as YZ inversion,
 * normals and bilateral filtering. It then imports a file into a manager or converts a file into a
 * database file, and Delete takes the handle back. The older per-format functions import straight
 * into a manager and are chosen by file extension. Every wrapper makes paths full before calling
 * native code and skips the call when a required handle is zero.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;


namespace Dalnedex.Runtime.Core
{
    public class Importer
    {
        /// <summary>
        /// The handles from these three calls are what the option setters, ImportFile, CreateDBFile
        /// and Delete take.
        /// </summary>
        [DllImport("octopcl", EntryPoint = "octopcl_create_importer")]
        public static extern IntPtr Create();
        [DllImport("octopcl", EntryPoint = "octopcl_create_octree_importer")]
        public static extern IntPtr CreateOctree();
        [DllImport("octopcl", EntryPoint = "octopcl_create_octree_db_importer")]
        public static extern IntPtr CreateOctreeDB();
        [DllImport("octopcl", EntryPoint = "octopcl_delete_importer")]
        public static extern void Delete(IntPtr importer);
        [DllImport("octopcl", EntryPoint = "octopcl_importer_import_file")]
        public static extern void ImportFile(IntPtr importer, IntPtr manager, string file_path);
        [DllImport("octopcl", EntryPoint = "octopcl_importer_create_db")]
        public static extern void CreateDBFile(IntPtr importer, string file_path, string db_file_path);
        [DllImport("octopcl", EntryPoint = "octopcl_importer_invert_YZ")]
        public static extern void InvertYZ(IntPtr importer, bool state);
        [DllImport("octopcl", EntryPoint = "octopcl_importer_normals")]
        public static extern void ComputeNormals(IntPtr importer, bool state);
        [DllImport("octopcl", EntryPoint = "octopcl_importer_bilateral_filter")]
        public static extern void BilateralFilter(IntPtr importer, bool state, float radius, float sigma_color, int neighbors);

        /// <summary>
        /// Legacy direct imports. Each reads one format into the manager, with YZ inversion passed
        /// on every call instead of set on an importer.
        /// </summary>
        [Obsolete("Obsolete importer")]
        [DllImport("octopcl", EntryPoint = "octopcl_import_PTS")]
        public static extern void import_PTS(IntPtr manager, string filename, bool invert_YZ);
        [Obsolete("Obsolete importer")]
        [DllImport("octopcl", EntryPoint = "octopcl_import_PTX")]
        public static extern void import_PTX(IntPtr manager, string filename, bool invert_YZ);
        [Obsolete("Obsolete importer")]
        [DllImport("octopcl", EntryPoint = "octopcl_import_E57")]
        public static extern void import_E57(IntPtr manager, string filename, bool invert_YZ);
        [Obsolete("Obsolete importer")]
        [DllImport("octopcl", EntryPoint = "octopcl_import_LAS")]
        public static extern void import_LAS(IntPtr manager, string filename, bool invert_YZ);
        [Obsolete("Obsolete importer")]
        [DllImport("octopcl", EntryPoint = "octopcl_import_PLY")]
        public static extern void import_PLY(IntPtr manager, string filename, bool invert_YZ);
        [Obsolete("Obsolete importer")]
        [DllImport("octopcl", EntryPoint = "octopcl_import_CSV")]
        public static extern void import_CSV(IntPtr manager, string filename, bool invert_YZ);

        /// <summary>
        /// Only PTS and LAS have an import-with-transform entry point. The seven doubles are passed
        /// through unchanged.
        /// </summary>
        [DllImport("octopcl", EntryPoint = "octopcl_import_and_transform_PTS")]
        public static extern void import_and_transform_PTS(IntPtr manager, string filename, bool invert_YZ,
            double x, double y, double z,
            double qx, double qy, double qz, double qw);

        [DllImport("octopcl", EntryPoint = "octopcl_import_and_transform_LAS")]
        public static extern void import_and_transform_LAS(IntPtr manager, string filename, bool invert_YZ,
            double x, double y, double z,
            double qx, double qy, double qz, double qw);

        /// <summary>
        /// Matching uses exact suffixes, so only all-lowercase or all-uppercase forms pass and
        /// ".Las" is rejected. The array is public and mutable, so entries added at run time are
        /// also accepted.
        /// </summary>
        public static string[] file_extensions = new string[]
            {".pts", ".PTS", ".ptx", ".PTX", ".e57", ".E57", ".las", ".LAS",".laz",".LAZ", ".ply", ".PLY", ".csv", ".CSV"};
        /// <summary>
        /// A null path throws NullReferenceException from EndsWith.
        /// </summary>
        public static bool IsValidExtension(string path)
        {
            for (int i = 0; i < file_extensions.Length; i++)
            {
                if (path.EndsWith(file_extensions[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Relative paths are resolved against the process working directory by Path.GetFullPath
        /// before reaching native code.
        /// </summary>
        public static void ImportFilePath(IntPtr importer, IntPtr manager, string file_path)
        {
            if (manager == IntPtr.Zero || importer == IntPtr.Zero)
                return;

            ImportFile(importer, manager, Path.GetFullPath(file_path));
        }


        /// <summary>
        /// Both paths are made full, and a zero importer handle makes the call do nothing.
        /// </summary>
        public static void CreateDBFilePath(IntPtr importer, string file_path, string db_file_path)
        {
            if (importer == IntPtr.Zero)
                return;

            CreateDBFile(importer, Path.GetFullPath(file_path), Path.GetFullPath(db_file_path));
        }


        /// <summary>
        /// Dispatches on extension. Extensions without a branch here, such as .laz, import nothing.
        /// </summary>
        [Obsolete("Obsolete importer")]
        public static void Import(IntPtr manager, string file_path, bool invert_YZ)
        {
            if (manager == IntPtr.Zero)
                return;

            if (file_path.EndsWith(".pts") || file_path.EndsWith(".PTS"))
            {
                import_PTS(manager, Path.GetFullPath(file_path), invert_YZ);
            }
            else if (file_path.EndsWith(".ptx") || file_path.EndsWith(".PTX"))
            {
                import_PTX(manager, Path.GetFullPath(file_path), invert_YZ);
            }
            else if (file_path.EndsWith(".e57") || file_path.EndsWith(".E57"))
            {
                import_E57(manager, Path.GetFullPath(file_path), invert_YZ);
            }
            else if (file_path.EndsWith(".las") || file_path.EndsWith(".LAS"))
            {
                import_LAS(manager, Path.GetFullPath(file_path), invert_YZ);
            }
            else if (file_path.EndsWith(".ply") || file_path.EndsWith(".PLY"))
            {
                import_PLY(manager, Path.GetFullPath(file_path), invert_YZ);
            }
            else if (file_path.EndsWith(".csv") || file_path.EndsWith(".CSV"))
            {
                import_CSV(manager, Path.GetFullPath(file_path), invert_YZ);
            }
        }

        /// <summary>
        /// Only .pts and .las paths in either case reach native code, and any other path is ignored
        /// without error.
        /// </summary>
        public static void import_and_transform(IntPtr manager, string file_path, bool invert_YZ, double x,
            double y, double z,
            double qx, double qy, double qz, double qw)
        {
            if (manager == IntPtr.Zero)
                return;

            if (file_path.EndsWith(".pts") || file_path.EndsWith(".PTS"))
            {
                import_and_transform_PTS(manager, Path.GetFullPath(file_path), invert_YZ, x, y, z, qx, qy, qz, qw);
            }
            else if (file_path.EndsWith(".las") || file_path.EndsWith(".LAS"))
            {
                import_and_transform_LAS(manager, Path.GetFullPath(file_path), invert_YZ, x, y, z, qx, qy, qz, qw);
            }
        }
    }
}
