using UnityEngine;
using UnityEditor;

#if UNITY_EDITOR

using System.Collections.Generic;

using System;
using System.IO;

using Dalnedex.Runtime.Core;

namespace VeldaRa.Core
{
    //
    // Simple instance holding the paths of the server project
    //
    [System.Serializable]
    public class OctopclSettings : ScriptableObject
    {
        private const string FNAME = "OctopclSettings";
        private const string PATH = "Assets\\Resources\\" + FNAME + ".asset";

        [Tooltip("Location of the source, as in cmake")]
        public string m_serverSourceDir;
        [Tooltip("Location of the generation dir, as in cmake")]
        public string m_serverBinDsir;

        [Tooltip("Relative path to the scripts in unity's Asset folder. (Complete path is XXX/Assets/$scriptDir)")]
        public string m_scriptDir;

        [Tooltip("Configuration used for the update/import")]
        public CONFIGURATION m_configuration = CONFIGURATION.Release;

        public enum CONFIGURATION
        {
            Release,
            RelWithDebInfo,
            Debug
        }

        public static OctopclSettings GetSettings()
        {
            OctopclSettings r = AssetDatabase.LoadAssetAtPath<OctopclSettings>(PATH);
            if (r != null)
                return r;

            Debug.LogWarning("Please edit the 'OctopclSettings' file in asset folder and set the paths of your server project");
            r = ScriptableObject.CreateInstance<OctopclSettings>();
            MakeAllSettings.CreateGenericAsset(r, FNAME, PATH);

            if (AssetDatabase.LoadAssetAtPath<OctopclSettings>(PATH) == null)
                AssetDatabase.CreateAsset(r, PATH);
            AssetDatabase.SaveAssets();
            return r;
        }


        /*
         * Update only
         */
        public static void Refresh()
        {
            Import(false);
        }

        /*
         * Import
         */
        public static void Import()
        {
            Import(true);
        }


        /*
         * Export only
         */
        public static void ExportShaders()
        {
            Debug.LogError("You seem to be using the raw scripts in unity. This function is not available");
        }

        /*
         * Export only
         */
        public static void ExportScripts()
        {
            ExportScriptsImpl();
        }

        /*
         * Implementation
         */
        private static void Import(bool p_allowImport)
        {
            char sep       = Path.DirectorySeparatorChar;
            string cfgPath = Assemblies.Path;

            OctopclSettings settings = OctopclSettings.GetSettings();
            string serverSrcPath     = settings.m_serverSourceDir;
            string serverBuildPath   = settings.m_serverBinDsir;
            string config            = settings.m_configuration.ToString();

            if (string.IsNullOrEmpty(serverSrcPath) || string.IsNullOrEmpty(serverBuildPath))
            {
                Debug.LogError("The source and build folder of xsm MUST be provided");
                return;
            }

            if (!Directory.Exists(serverSrcPath))
            {
                Debug.LogError("The source folder " + serverSrcPath + " does not exist");
                return;
            }

            if (!Directory.Exists(serverBuildPath))
            {
                Debug.LogError("The build folder " + serverBuildPath + " does not exist");
                return;
            }

            // Build path
            string dllPathBin    = string.Format("{0}{1}out{2}{3}{4}bin{5}"                     , serverBuildPath, sep, sep, config, sep, sep);
            // Source path
            string dllPathSource = string.Format("{0}src_unity{1}resources{2}meta{3}"        , serverSrcPath, sep, sep, sep);

            string[] files;

            // Refresh exe
            string srcPath = Plugins.Path;
            files = Directory.GetFiles(srcPath, "*.exe");
            RefreshFiles(files, dllPathBin, "exes");

            // Refresh dll
            files = Directory.GetFiles(srcPath, "*.dll");
            RefreshFiles(files, dllPathBin, "dlls");

            AssetDatabase.Refresh();
        }

        private static void RefreshFiles(string[] p_files, string p_srcPath, string p_extension)
        {
            List<string> all     = new List<string>();
            List<string> missing = new List<string>();
            List<string> lock_   = new List<string>();

            foreach (string path in p_files)
            {
                string name    = Path.GetFileName(path);
                string newPath = p_srcPath + name;

                try
                {
                    if (File.Exists(newPath))
                    {
                        File.Copy(newPath, path, true);
                        all.Add(name);
                    }
                    else
                    {
                        Debug.LogWarning("Cannot find " + newPath);
                        missing.Add(name);
                    }
                } catch (IOException)
                {
                    lock_.Add(name);
                }

            }

            if (all.Count > 0)
                Debug.Log(all.Count + " " + p_extension + " were updated : " + string.Join(",", all.ToArray()));
            if (lock_.Count > 0)
                Debug.LogError(lock_.Count + " " + p_extension + " filed to be updated (IO exception: Try restarting Unity) : " + string.Join(",", lock_.ToArray()));
            if (missing.Count > 0)
                Debug.LogWarning(missing.Count + " " + p_extension + " cannot be updated (Source file not found) : " + string.Join(",", missing.ToArray()));
        }

        static int CopyDllAndPdb(string p_srcPath, string p_destPath, string p_metaPath, string p_baseName, bool p_allowImport)
        {
            bool allCopied = true;
            bool log = true;

            char sep = Path.DirectorySeparatorChar;


            string metaPath = p_metaPath + p_baseName + ".dll.meta";
            string newMetaPath = p_destPath + p_baseName + ".dll.meta";

            if (File.Exists(newMetaPath))
            {
                File.Copy(p_srcPath + p_baseName + ".dll", p_destPath + p_baseName + ".dll", true);
                log = false;
            }
            
            else if (p_allowImport)
            {
                log = true;
                if (File.Exists(metaPath))
                {
                    File.Copy(metaPath, newMetaPath);
                    File.Copy(p_srcPath + p_baseName + ".dll", p_destPath + p_baseName + ".dll", true);
                }
                else
                {
                    Debug.LogError("The meta file of " + metaPath + " does not exists");
                    allCopied = false;
                }
            }

            string pdbPath = string.Format("{0}pdb{1}{2}.pdb.meta", p_metaPath, sep, p_baseName);
            string newPdbPath = p_destPath + p_baseName + ".pdb.meta";

            if (File.Exists(newPdbPath))
            {
                File.Copy(p_srcPath + p_baseName + ".pdb", p_destPath + p_baseName + ".pdb", true);
            }

            else if (p_allowImport)
            {
                if (File.Exists(pdbPath))
                {
                    File.Copy(pdbPath, newPdbPath);
                    File.Copy(p_srcPath + p_baseName + ".pdb", p_destPath + p_baseName + ".pdb", true);
                }
                else
                {
                    Debug.LogError("The meta file of " + metaPath + " does not exists");
                    allCopied = false;
                }
            }

            return allCopied ? (log ? 2 : 1) : 0;

        }

        private static void ExportShadersImpl()
        {
            char sep                 = Path.DirectorySeparatorChar;
            OctopclSettings settings = OctopclSettings.GetSettings();
            if (string.IsNullOrEmpty(settings.m_serverSourceDir))
            {
                Debug.LogError("The source folder of xsm MUST be provided");
                return;
            }

            string unity_path = string.Format("{0}{1}Resources{2}Materials{3}", Application.dataPath, sep, sep, sep);
            string src_path = string.Format("{0}src_unity{1}scripts{2}Assets{3}Resources{4}Materials{5}", settings.m_serverSourceDir, sep, sep, sep, sep, sep);

            if (!Directory.Exists(unity_path))
            {
                Debug.LogError("The source folder " + unity_path + " does not exist");
                return;
            }
            if (!Directory.Exists(src_path))
            {
                Debug.LogError("The destination folder " + src_path + " does not exist");
                return;
            }

            // Remove all meta
            string[] unity_mat_fullpath = Directory.GetFiles(unity_path, "*");
            List<string> unity_mat = new List<string>();
            foreach (string f in unity_mat_fullpath)
                if (!f.EndsWith(".meta"))
                    unity_mat.Add(Path.GetFileName(f));

            foreach (string f in unity_mat)
            {
                if (File.Exists(src_path + sep + f))
                {
                    File.Copy(unity_path + f, src_path + f, true);
                }
                else
                {
                    if (File.Exists(unity_path + f + ".meta"))
                    {
                        File.Copy(unity_path + f + ".meta", src_path + f + ".meta", true);
                        File.Copy(unity_path + f, src_path + f, true);
                    }
                    else
                        Debug.LogWarning("The meta file " + f + ".meta cannot be copied. Is it hidden ?");
                }
            }

            if (unity_mat.Count > 0)
                Debug.Log(unity_mat.Count + " materials updated : " + string.Join(",", unity_mat.ToArray()));

        }

        private static void ExportScriptsImpl()
        {
            char sep                 = Path.DirectorySeparatorChar;
            OctopclSettings settings = OctopclSettings.GetSettings();

            string unityPath = Application.dataPath + sep + settings.m_scriptDir + sep;
            string srcPath   = settings.m_serverSourceDir + "src_unity" + sep + "scripts" + sep;

            if (settings.m_scriptDir == "")
            {
                Debug.LogError("The value `scriptDir` MUST be provided");
                return;
            }

            //Check if the directory exists
            if (!Directory.Exists(unityPath))
            {
                Debug.LogError("The source folder " + unityPath + " does not exist");
                return;
            }
            if (!Directory.Exists(srcPath))
            {
                Debug.LogError("The destination folder " + srcPath + " does not exist");
                return;
            }

            Debug.Log("Exporting scripts from " + unityPath + " to " + srcPath);

            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(unityPath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(unityPath, srcPath));

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(unityPath, "*.*", SearchOption.AllDirectories))
            {
                if (newPath.Contains("Resources"))
                {
                    if (Path.GetExtension(newPath) != ".meta" || !File.Exists(newPath.Replace(unityPath, srcPath)))
                        File.Copy(newPath, newPath.Replace(unityPath, srcPath), true);
                }
                else if (Path.GetExtension(newPath) != ".meta")
                {
                    File.Copy(newPath, newPath.Replace(unityPath, srcPath), true);
                }

            }
        }
    }
}
#endif
