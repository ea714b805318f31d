/*
 * Resolves folder paths for a package installed under an XDE folder in the project. Root finds and
 * caches that folder, and searches under Assets when the default path is missing. Assemblies and
 * Plugins build absolute paths under its bin folder in the editor, or under Application.dataPath
 * in a player build. Plugins picks the x86_64 or x86 subfolder by whichever exists, and CheckDll
 * tests for a DLL in the resulting folder.
 */
using System.IO;
using UnityEngine;

namespace VeldaRa.Core
{
    public class Root
    {
        public static string Path
        {
            get
            {
                // The cached path is re-checked on each access, so a moved folder triggers a new
                // search.
                if (!Directory.Exists(s_xdeFolder))
                {
                    // Finds every folder named XDE at any depth under Assets, relative to the
                    // current directory.
                    string[] directories = Directory.GetDirectories("Assets", "XDE", SearchOption.AllDirectories);

                    if (directories.Length == 0)
                    {
                        UnityEngine.Debug.LogError("No XDE directory found, XDE folder should not be renamed");
                        // Nothing is cached here, so the search repeats on the next access.
                        return "";
                    }
                    else if (directories.Length > 1)
                    {
                        UnityEngine.Debug.LogError("More than one XDE directory found, please clean up your Asset folder");
                    }
                    // With several matches the first one returned is used and cached.
                    s_xdeFolder = directories[0];
                }

                return s_xdeFolder;
            }
        }

        /// <summary>
        /// Default relative location, tried before any search and replaced by the first folder
        /// found.
        /// </summary>
        private static string s_xdeFolder = "Assets" + System.IO.Path.DirectorySeparatorChar + "XDE";
    }

    public class Assemblies
    {
        public static string Path
        {
            get
            {
                System.Text.StringBuilder path = new System.Text.StringBuilder();
                // In a player build the result is dataPath followed by Managed, and Root is not
                // consulted.
                if (!Application.isEditor)
                {
                    path.Append(Application.dataPath);
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                    path.Append("Managed");
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                }
                else
                {
                    // In the editor the path is absolute: the current directory, the Root path,
                    // then bin and assemblies, each followed by a separator. For example, with
                    // Root at Assets/XDE the result ends in Assets/XDE/bin/assemblies/.
                    path.Append(Directory.GetCurrentDirectory());
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                    path.Append(Root.Path);
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                    path.Append("bin");
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                    path.Append("assemblies");
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                }
                return path.ToString();
            }
        }
    }

    public class Plugins
    {
        private const string BUILD_TYPE32 = "x86";
        private const string BUILD_TYPE64 = "x86_64";

        public static string Path
        {
            get 
            { 
                System.Text.StringBuilder path = new System.Text.StringBuilder();
                if(!Application.isEditor)
                {  
                    // In a player build native libraries are expected directly under
                    // dataPath/Plugins, with no architecture subfolder.
                    path.Append(Application.dataPath);
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                    path.Append("Plugins");
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                }
                else
                {   
                    path.Append(Directory.GetCurrentDirectory());
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                    path.Append(Root.Path);
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                    path.Append("bin");
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                    path.Append("Plugins");
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                    // Appends the architecture folder name from GetBuildType, which is empty when
                    // neither folder exists.
                    path.Append(GetBuildType());
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                }
                return path.ToString();
            }
        }

        /// <summary>
        /// Always checks the editor layout under Root's bin/Plugins. x86_64 is tested first, so
        /// when both folders exist the 64-bit one wins. When neither exists it logs an error and
        /// returns an empty string.
        /// </summary>
        public static string GetBuildType()
        {
            System.Text.StringBuilder path = new System.Text.StringBuilder();
            path.Append(Directory.GetCurrentDirectory());
            path.Append(System.IO.Path.DirectorySeparatorChar);
            path.Append(Root.Path);
            path.Append(System.IO.Path.DirectorySeparatorChar);
            path.Append("bin");
            path.Append(System.IO.Path.DirectorySeparatorChar);
            path.Append("Plugins");
            path.Append(System.IO.Path.DirectorySeparatorChar);
            // Both candidates share the same prefix built above, and only the final folder name
            // differs.
            string path64 = path.ToString() + BUILD_TYPE64;
            if (Directory.Exists(path64))
            {
                return BUILD_TYPE64;
            }
            string path32 = path.ToString() + BUILD_TYPE32;
            if (Directory.Exists(path32))
            {
                return BUILD_TYPE32;
            }
            UnityEngine.Debug.LogError("plugins directory does not exists. Did you import XDE unitypackage ?");
            return string.Empty;
        }

        /// <summary>
        /// p_dllName is given without extension, since .dll is appended. Reading Path here also
        /// runs the Root search and the architecture check in the editor.
        /// </summary>
        public static bool CheckDll(string p_dllName)
        {
             return File.Exists(
                string.Format("{0}{1}{2}.dll",
                Path,
                System.IO.Path.DirectorySeparatorChar,
                p_dllName));
        }
    }
}
