using VeldaRa.Core.Tools;
using Dalnedex.Runtime.Backend;
using Dalnedex.Runtime.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace VeldaRa.Core
{
    /// <summary>
    /// class for import point clouds in Unity
    /// </summary>
    public class PointCloudLoader
    {
        private static float s_progress;

        /// <summary>
        /// Import a in core point cloud
        /// </summary>
        /// <param name="p_settings">A proper <see cref="PointCloudSettings"/> reference</param>
        /// <returns></returns>
        private static LoadingError ImportInCorePointCloud(PointCloudSettings p_settings)
        {
            // create a game object
            GameObject go = new GameObject(Path.GetFileNameWithoutExtension(p_settings.m_filePath));

            // add the Octopcl component
            OctopclTree tree = go.AddComponent<OctopclTree>();
            s_progress += .1f;

            PointCloudAppearance appear = go.GetComponent<PointCloudAppearance>();
            s_progress += .1f;

            // set the file path from the settings
            tree.file_path = p_settings.m_filePath;
            // set the point budget
            tree.pointBudget = (int)p_settings.m_pointBudget;

            // default appearance elevation
            appear.appearance = Appearance.ELEVATION;

            s_progress += .1f;
            // initialize the octopcl component in order to run processes
            UnityEditor.EditorUtility.DisplayProgressBar("Initializing import..", "Initializing", 0.1f);
            if (!tree.Initialize())
                return LoadingError.INCORE_INIT;
            s_progress += .1f;
            // load the file, create the OctopclKd tree
            UnityEditor.EditorUtility.DisplayProgressBar("Processing file...", "Processing file", 0.3f);
            if (!tree.LoadFile())
                return LoadingError.INCORE_LOADFILE;

            s_progress += .2f;
            // initialize the shader on the appeareance component
            UnityEditor.EditorUtility.DisplayProgressBar("Creating point cloud...", "Creating Point Cloud", 0.7f);

            appear.UpdateMaterial();
            s_progress += .1f;

            // import/convert the loaded file
            tree.ImportOctree();

            s_progress += .1f;
            UnityEditor.EditorUtility.ClearProgressBar();

            return LoadingError.SUCCESS;
        }

        private static void InitPointCloudGo(GameObject p_go, PointCloudSettings p_settings, bool p_isProgressing = false)
        {
            PointCloudStreamer streamer = p_go.AddComponent<PointCloudStreamer>();
            PointCloudAppearance appearance = p_go.GetComponent<PointCloudAppearance>();

            streamer.file_path = Path.Combine("\\StreamingAssets",
                Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db").Replace(Application.dataPath, "");
            streamer.pointBudget = p_settings.m_pointBudget;
            streamer.pointBudgetMem = p_settings.m_pointBudgetMem;

            // default appearance elevation
            appearance.appearance = Appearance.ELEVATION;
            if (p_isProgressing) s_progress += .1f;

            streamer.Initialize();
            if (p_isProgressing) s_progress += .1f;
            streamer.LoadDB();

            if (p_isProgressing) s_progress += .1f;
            // initialize the shader on the appeareance component
            appearance.UpdateMaterial();

            if (p_isProgressing) s_progress += .1f;
            // Save as prefab
            PrefabUtility.SaveAsPrefabAsset(p_go, "Assets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".prefab");
            if (p_isProgressing) s_progress += .1f;
        }

        private static string EscapeArgument(string p_value)
        {
            return p_value == null ? null : Regex.Replace(p_value, @"(\\*)""", @"$1$1\""");
        }

        private static LoadingError ImportOutOfCorePointCloud(PointCloudSettings p_settings)
        {
            if (!Directory.Exists(Path.Combine(Application.dataPath, "StreamingAssets/")))
                Directory.CreateDirectory(Path.Combine(Application.dataPath, "StreamingAssets/"));

            if (File.Exists(Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db")))
                if (!EditorUtility.DisplayDialog("PCL Importer", "File has previously been imported. Do you want to overwrite it?", "yes", "no"))
                    return LoadingError.ABORT_BY_USER;

            if (!EditorUtility.DisplayDialog("PCL Importer", "This import process might take time. Do you want to proceed ? ", "ok", "cancel"))
                return LoadingError.ABORT_BY_USER;

            s_progress += .1f;
            string extension = Path.GetExtension(p_settings.m_filePath);
            GameObject go;
            if (!string.IsNullOrEmpty(extension) && !extension.Equals(".db"))
            {
                string converterPath = DalnedexTools.OctopclencExecutable;

                string tempPath = Path.Combine(Directory.GetParent(Application.dataPath).ToString(), "Temp", "PCL_Imports");
                Directory.CreateDirectory(tempPath);
                var tempPathWithSlashes = $"\"{tempPath + Path.DirectorySeparatorChar}\"".Replace("\\", "/");

                var d = $"-i \"{EscapeArgument(p_settings.m_filePath)}\" -o \"{EscapeArgument(Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db"))}\" --temp {tempPathWithSlashes} --verbose";

                Process process = new Process();
                process.StartInfo.FileName = converterPath;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.Arguments = d;
                s_progress += .1f;
                process.Start();

                s_progress += .1f;

                string logLine = "";
                string message = "";
                int percentage = 0;
                while ((logLine = process.StandardOutput.ReadLine()) != null)
                {
                    if (logLine.Contains("Load"))
                    {
                        message = "Loading point cloud...";
                        percentage = 0;
                    }
                    else if (logLine.Contains("database"))
                    {
                        message = "Creating database...";
                        percentage = 0;
                    }
                    else
                    {
                        Match match = Regex.Match(logLine, @"\[(\d+)%\]");
                        if (match.Success) percentage = int.Parse(match.Groups[1].Value);
                    }
                    if (DalnedexPreferences.GetDalnedexPreferences().Verbose) Debug.Log(logLine);
                    EditorUtility.DisplayProgressBar("Loading Point Cloud", message, percentage / 100f);
                }
                s_progress += .1f;
            }else {
                if (!string.IsNullOrEmpty(p_settings.m_filePath))
                {
                    if (File.Exists(Application.dataPath + p_settings.m_filePath)) return LoadingError.FILE_IN_USE;
                    File.Copy(p_settings.m_filePath, Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db"), true);
                    p_settings.m_filePath = Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db");
                }
            }


            // create gameobject
            go = new GameObject(Path.GetFileNameWithoutExtension(p_settings.m_filePath));

            InitPointCloudGo(go, p_settings);

            EditorUtility.ClearProgressBar();

            CenterView(go);

            return LoadingError.SUCCESS;
        }

        private static void CenterView(GameObject p_pcl)
        {
            UnityEditor.SceneView.lastActiveSceneView.LookAt(p_pcl.GetComponent<PointCloudStreamer>().origin,
                Quaternion.LookRotation(-Vector3.one), UnityEditor.SceneView.lastActiveSceneView.size, false, false);
        }

        private static LoadingError RetargetOutOfCorePointCloud(GameObject p_go, PointCloudSettings p_settings)
        {
            if (!Directory.Exists(Path.Combine(Application.dataPath, "StreamingAssets/")))
                Directory.CreateDirectory(Path.Combine(Application.dataPath, "StreamingAssets/"));

            if (File.Exists(Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db")))
                if (!EditorUtility.DisplayDialog("PCL Importer", "File has previously been imported. Do you want to overwrite it?", "yes", "no"))
                    return LoadingError.ABORT_BY_USER;

            if (!EditorUtility.DisplayDialog("PCL Importer", "This import process might take time. Do you want to proceed ? ", "ok", "cancel"))
                return LoadingError.ABORT_BY_USER;

            s_progress += .1f;
            string extension = Path.GetExtension(p_settings.m_filePath);
            if (!string.IsNullOrEmpty(extension) && !extension.Equals(".db"))
            {

                string converterPath = DalnedexTools.OctopclencExecutable;

                string tempPath = Path.Combine(Directory.GetParent(Application.dataPath).ToString(), "Temp", "PCL_Imports");
                Directory.CreateDirectory(tempPath);
                var tempPathWithSlashes = $"\"{tempPath + Path.DirectorySeparatorChar}\"".Replace("\\", "/");

                var d = $"-i \"{EscapeArgument(p_settings.m_filePath)}\" -o \"{EscapeArgument(Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db"))}\" --temp {tempPathWithSlashes} --verbose";

                Process process = new Process();
                process.StartInfo.FileName = converterPath;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.Arguments = d;
                s_progress += .1f;
                process.Start();

                s_progress += .1f;

                string logLine = "";
                string message = "";
                int percentage = 0;
                while ((logLine = process.StandardOutput.ReadLine()) != null)
                {
                    if (logLine.Contains("Load"))
                    {
                        message = "Loading point cloud...";
                        percentage = 0;
                    }
                    else if (logLine.Contains("database"))
                    {
                        message = "Creating database...";
                        percentage = 0;
                    }
                    else
                    {
                        Match match = Regex.Match(logLine, @"\[(\d+)%\]");
                        if (match.Success) percentage = int.Parse(match.Groups[1].Value);
                    }
                    EditorUtility.DisplayProgressBar("Loading Point Cloud", message, percentage / 100f);
                }
                s_progress += .1f;
            }else 
            {
                if(!string.IsNullOrEmpty(p_settings.m_filePath)) File.Copy(p_settings.m_filePath, Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db"), true); 
            }


            PointCloudStreamer streamer = p_go.GetComponent<PointCloudStreamer>() ?? p_go.AddComponent<PointCloudStreamer>();
            PointCloudAppearance appearance = p_go.GetComponent<PointCloudAppearance>();

            streamer.file_path = Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db");
            streamer.pointBudget = p_settings.m_pointBudget;
            streamer.pointBudgetMem = p_settings.m_pointBudgetMem;

            // default appearance elevation
            appearance.appearance = Appearance.ELEVATION;
            s_progress += .1f;

            streamer.Initialize();
            s_progress += .1f;
            streamer.LoadDB();

            s_progress += .1f;
            // initialize the shader on the appeareance component
            appearance.UpdateMaterial();

            s_progress += .1f;
            // Save as prefab
            PrefabUtility.SaveAsPrefabAsset(p_go, "Assets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".prefab");
            s_progress += .1f;
            EditorUtility.ClearProgressBar();
            return LoadingError.SUCCESS;
        }

        private static bool PathEquals(string p_path1, string p_path2)
        {
            return new Uri(p_path1 ?? "") == new Uri(p_path2 ?? "");
        }

        /// <summary>
        /// Function called for import a point cloud
        /// </summary>
        /// <returns>Loading error</returns>
        public static LoadingError ImportPcl()
        {
            string[] ext_list = new string[] { ".e57", ".pts", ".pts", ".ptx", ".las", ".db" };
            string[] filters = new string[] { "all files", "*", "point cloud e57", "e57", "point cloud ptx", "ptx", "point cloud pts", "pts", "point cloud las", "las", "Dalnedex db", "db" };

            // open file dialog to retrieve the path
            string path = UnityEditor.EditorUtility.OpenFilePanelWithFilters("Select File", "", filters);
            if (string.IsNullOrEmpty(path))
            {
                return LoadingError.ABORT_BY_USER;
            }

            if (!ext_list.Contains(Path.GetExtension(path)))
                return LoadingError.BAD_EXTENSION_FILE;

            //Check for pattern
            Regex r = new Regex("[ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõöùúûüýþÿ]");
            if (!r.IsMatch(Path.GetFileNameWithoutExtension(path)))
            {
                // point cloud settings 
                PointCloudSettings settings = new PointCloudSettings() { m_filePath = path, m_type = PclType.OUTOFCORE };

                // check if the file hasn't been imported already
                PointCloudStreamer[] spcs = Object.FindObjectsOfType<PointCloudStreamer>();

                foreach (PointCloudStreamer spc in spcs)
                {
                    if (!string.IsNullOrEmpty(spc.file_path))
                    {
                        string dbPath = Path.Combine(Application.dataPath, "StreamingAssets", Path.GetFileNameWithoutExtension(path)) + ".db";
                        if (PathEquals(dbPath, Application.dataPath + spc.file_path))
                        {
                            return LoadingError.FILE_IN_USE;
                        }

                        string extension = Path.GetExtension(path);
                        if (extension == ".db" && path.Replace("/", string.Empty).Replace("\\", string.Empty) ==
                            Application.dataPath + spc.file_path.Replace("/", string.Empty).Replace("\\", string.Empty))
                        {
                            return LoadingError.FILE_IN_USE;
                        }
                    }
                }

                s_progress += .1f;

                if (settings.m_type == PclType.INCORE)
                {
                    return ImportInCorePointCloud(settings);
                }

                if (settings.m_type == PclType.OUTOFCORE)
                {
                    return ImportOutOfCorePointCloud(settings);
                }
            }

            return LoadingError.SPECIAL_CHARACTERS;
        }


        public static LoadingError RetargetPcl(GameObject p_go)
        {

            if (!LicenseManager.CheckInteractLicense(out var _) || (!LicenseManager.ContainsToken("INTERACTCreator") && !LicenseManager.ContainsToken("XRPointcloud")))
                return LoadingError.LICENSE;

            string[] ext_list = new string[] { ".e57", ".pts", ".pts", ".ptx", ".las", ".db" };
            string[] filters = new string[] { "all files", "*", "point cloud e57", "e57", "point cloud ptx", "ptx", "point cloud pts", "pts", "point cloud las", "las", "Dalnedex db", "db" };

            // open file dialog to retrieve the path
            string path = UnityEditor.EditorUtility.OpenFilePanelWithFilters("Select File", "", filters);
            if (string.IsNullOrEmpty(path))
            {
                return LoadingError.ABORT_BY_USER;
            }

            if (!ext_list.Contains(Path.GetExtension(path)))
                return LoadingError.BAD_EXTENSION_FILE;

            //Check for pattern
            Regex r = new Regex("[ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõöùúûüýþÿ]");
            if (!r.IsMatch(Path.GetFileNameWithoutExtension(path)))
            {
                // point cloud settings 
                PointCloudSettings settings = new PointCloudSettings() { m_filePath = path, m_type = PclType.OUTOFCORE };

                // check if the file hasn't been imported already
                PointCloudStreamer[] spcs = Object.FindObjectsOfType<PointCloudStreamer>();


                foreach (PointCloudStreamer spc in spcs)
                {
                    if (!string.IsNullOrEmpty(spc.file_path))
                    {
                        string extension = Path.GetExtension(path);
                        if (extension == ".db" &&
                            Path.GetFullPath(path) == Path.GetFullPath(spc.file_path))
                        {
                            return LoadingError.FILE_IN_USE;
                        }
                        if (extension != ".db")
                        {
                            //check if database not imported
                            string dbPath = Application.dataPath + "/StreamingAssets/" + Path.GetFileNameWithoutExtension(path) + ".db";
                            if (PathEquals(dbPath, spc.file_path ?? ""))
                            {
                                return LoadingError.FILE_IN_USE;
                            }
                        }
                    }
                }


                s_progress += .1f;

                if (settings.m_type == PclType.OUTOFCORE)
                {
                    if (Path.GetExtension(path) == ".db")
                    {
                        p_go.GetComponent<PointCloudStreamer>().file_path = path;
                    }
                    else {
                        RetargetOutOfCorePointCloud(p_go, settings);
                    }
                    return LoadingError.SUCCESS;
                }
            }

            return LoadingError.SPECIAL_CHARACTERS;
        }
    }
}
