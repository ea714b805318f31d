/*
 * Imports scanned point clouds into the project and can point an existing cloud object at a new
 * file. A public entry point first checks the chosen path. It then refuses a file whose database
 * is already streamed by a PointCloudStreamer in the open scenes. For any format other than .db,
 * it runs an external converter process and turns that process's standard output into an editor
 * progress bar. The resulting .db is stored in StreamingAssets under the source file's base name.
 * An object is then given a streamer and appearance set up from that database and saved as a
 * prefab of the same base name in Assets. User-level failures come back as LoadingError codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VeldaRa.Core.Tools;
using Dalnedex.Runtime.Backend;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Dalnedex.Runtime;

namespace VeldaRa.Core
{
    public static partial class PointCloudLoader
    {
        /// <summary>
        /// Gives a freshly created object a streamer whose path is "&lt;base name&gt;.db" relative
        /// to StreamingAssets, and copies the point budgets onto it. Reload runs before LoadDB so
        /// the streamer is rebuilt for the new path before the database opens. The appearance
        /// component is fetched, not added, so it must already be present once the streamer has
        /// been added.
        /// </summary>
        static private void InitPointCloudGo(GameObject p_go, PointCloudSettings p_settings, bool p_isProgressing = false)
        {
            var l_streamer = p_go.AddComponent<PointCloudStreamer>();
            var l_appearance = p_go.GetComponent<PointCloudAppearance>();
            l_streamer.StreamingAssetsFilePath = Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db";
            l_streamer.PointBudget = p_settings.m_pointBudget;
            l_streamer.pointBudgetMem = p_settings.m_pointBudgetMem;
            l_appearance.appearance = Appearance.ExtraScalarField;
            l_streamer.Reload();
            l_streamer.LoadDB();
            // The normal field is marked available only when the opened database actually carries
            // normals, and this happens before the material update below.
            if (OctreeServer.has_normal_field(l_streamer.Manager))
            {
                p_go.GetComponent<PointCloudFields>().SetFieldAvailable(Field.Normal, true);
            }
            l_appearance.UpdateMaterial();
            // The prefab path reuses the source base name, so importing "scan.e57" yields
            // "Assets/scan.prefab" next to "StreamingAssets/scan.db".
            PrefabUtility.SaveAsPrefabAsset(p_go, "Assets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".prefab");
        }

        /// <summary>
        /// Two confirmation dialogs come first: an overwrite prompt shown only when the .db already
        /// exists, then a prompt about duration. Refusing either returns ABORT_BY_USER before
        /// anything is converted or copied.
        /// </summary>
        static private LoadingError ImportOutOfCorePointCloud(PointCloudSettings p_settings)
        {
            Directory.CreateDirectory(Application.streamingAssetsPath);
            if (File.Exists(Path.Combine(Application.streamingAssetsPath,Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db")))
                if (!EditorUtility.DisplayDialog("PCL Importer", "File has previously been imported. Do you want to overwrite it?", "yes",
                    "no")) return LoadingError.ABORT_BY_USER;
            if (!EditorUtility.DisplayDialog("PCL Importer", "This import process might take time. Do you want to proceed ? ",
                "ok", "cancel")) 
            {
                return LoadingError.ABORT_BY_USER;
            }
            // Any non-empty extension other than ".db" goes through the converter. A ".db" path,
            // or one with no extension, takes the copy branch below.
            if (!String.IsNullOrEmpty(Path.GetExtension(p_settings.m_filePath)) &&
                !Path.GetExtension(p_settings.m_filePath).Equals(".db"))
            {
                string l_encPath = DalnedexTools.OctopclencExecutable;

                // The converter's scratch folder sits in the project's Temp folder, beside Assets.
                // It is passed quoted, with a trailing separator and forward slashes, so
                // "C:\Proj\Temp\PCL_Imports" becomes "C:/Proj/Temp/PCL_Imports/" inside quotes.
                string l_tempDir = Path.Combine(Directory.GetParent(Application.dataPath)!.ToString(), "Temp",
                    "PCL_Imports");
                Directory.CreateDirectory(l_tempDir);
                string l_strCmdText = $"\"{l_tempDir}{Path.DirectorySeparatorChar}\"".Replace("\\","/");

                string l_logPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                l_logPath = Path.Combine(l_logPath, "Unity", "Editor", "octopcl.log");

                // With normals and the filter both enabled, the arguments read: -l <log> --normal
                // -b -i "<source>" -o "<StreamingAssets>/<base>.db" --temp "<temp>/" --verbose.
                string l_args =
                    "-l " + l_logPath + " " +
                    (p_settings.m_importNormals ? "--normal " : "") +
                    (p_settings.m_bilateralFilter ? "-b " : "") +
                    "-i \"" + p_settings.m_filePath + "\" " +
                    "-o \"" + Path.Combine(Application.streamingAssetsPath,Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db")+ "\" " + 
                    "--temp " + l_strCmdText + " " +
                    "--verbose";

                // Standard output is redirected, with no shell and no window, so the loop below
                // can read the converter's progress line by line.
                using Process l_converterProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = l_encPath,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        Arguments = l_args
                    }
                };
                l_converterProcess.Start();

                string? l_convertOutput;
                string? info = "";
                int progress = 0;
                // ReadLine blocks until the converter prints a line or closes its output, so the
                // editor waits here until conversion ends. Lines containing "import" or "database"
                // switch the caption and reset progress to 0. Any other line is scanned for "]
                // NN%", so "[=====>   ]  42%" sets the bar to 0.42.
                while ((l_convertOutput = l_converterProcess.StandardOutput.ReadLine()) != null)
                {
                    if (l_convertOutput.Contains("import"))
                    {
                        info = "Loading point cloud...";
                        progress = 0;
                    }
                    else if (l_convertOutput.Contains("database"))
                    {
                        info = "Creating database...";
                        progress = 0;
                    }
                    else
                    {  
                        Match l_progressMatch = Regex.Match(l_convertOutput, @"\]\s+(\d+)%");
                        if (l_progressMatch.Success)
                            progress = Int32.Parse(l_progressMatch.Groups[1].Value);
                    }
                    // Converter lines are echoed to the console only when the verbose preference
                    // is on.
                    if (DalnedexPreferences.GetDalnedexPreferences().Verbose)
                        Debug.Log(l_convertOutput);
                    EditorUtility.DisplayProgressBar("Loading Point Cloud", info, progress / 100f);
                }
                // A converter that exits with an error fails the import: nothing is created.
                l_converterProcess.WaitForExit();
                if (l_converterProcess.ExitCode != 0)
                {
                    EditorUtility.ClearProgressBar();
                    return LoadingError.UNDEFINED;
                }
            }
            else 
            {
                // In the .db case, this returns FILE_IN_USE if the path, appended directly to
                // Application.dataPath, names an existing file. Otherwise the file is copied into
                // StreamingAssets, replacing any earlier copy, and m_filePath is redirected to
                // that copy; the base name stays the same, so the naming below is unchanged.
                if (!String.IsNullOrEmpty(p_settings.m_filePath))
                {
                    if (File.Exists(Application.dataPath + p_settings.m_filePath))
                        return LoadingError.FILE_IN_USE;
                    File.Copy(p_settings.m_filePath, Path.Combine(Application.streamingAssetsPath,Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db"), true);
                    p_settings.m_filePath = Path.Combine(Application.streamingAssetsPath, Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db");
                }
            }
            
            // The progress bar is cleared once the prefab is saved, or when loading or saving
            // throws, and the view then moves to the new cloud.
            var l_go = new GameObject(Path.GetFileNameWithoutExtension(p_settings.m_filePath));
            try
            {
                InitPointCloudGo(l_go, p_settings);
            }
            finally
            {
                EditorUtility.ClearProgressBar();
            }
            CenterView(l_go);

            return LoadingError.SUCCESS;
        }

        /// <summary>
        /// Animates the last active Scene view toward the streamer's origin, looking along
        /// -(1,1,1), which is down the diagonal from the +X+Y+Z side. It keeps the current view
        /// size and perspective, and it needs a Scene view to have been active.
        /// </summary>
        private static void CenterView(GameObject p_pcl)
        {
            SceneView.lastActiveSceneView.LookAt(p_pcl.GetComponent<PointCloudStreamer>().origin, Quaternion.LookRotation(-Vector3.one), SceneView.lastActiveSceneView.size, false, false);
        }

        /// <summary>
        /// Follows the same flow as the import, but writes the database under
        /// Application.dataPath/StreamingAssets and reconfigures the given object instead of
        /// creating one. It reuses an existing streamer or adds one. It skips the normal-field
        /// check, the verbose echo and the view centering.
        /// </summary>
        static private LoadingError RetargetOutOfCorePointCloud(GameObject p_go, PointCloudSettings p_settings)
        {
            if (!Directory.Exists(Path.Combine(Application.dataPath, "StreamingAssets/")))
                Directory.CreateDirectory(Path.Combine(Application.dataPath, "StreamingAssets/"));
            if (File.Exists(Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db")))
                if (!EditorUtility.DisplayDialog("Point Cloud Importer", "File has previously been imported. Do you want to overwrite it?", "Yes",
                    "No")) return LoadingError.ABORT_BY_USER;
            if (!EditorUtility.DisplayDialog("Point Cloud Importer", "This import process might take time. Do you want to proceed ? ",
                "Ok", "Cancel")) 
                return LoadingError.ABORT_BY_USER;
            if (!String.IsNullOrEmpty(Path.GetExtension(p_settings.m_filePath)) &&
                !Path.GetExtension(p_settings.m_filePath).Equals(".db"))
            {

                string l_encPath = DalnedexTools.OctopclencExecutable;

                string l_tempDir = Path.Combine(Directory.GetParent(Application.dataPath)!.ToString(), "Temp",
                    "PCL_Imports");
                Directory.CreateDirectory(l_tempDir);
                string l_strCmdText = $"\"{l_tempDir}{Path.DirectorySeparatorChar}\"".Replace("\\","/");

                // Uses the same converter options as the import minus the log option, with the
                // optional flags placed first.
                string l_args= (p_settings.m_bilateralFilter ? " -b" : "") + (p_settings.m_importNormals ? " --normal" : "") +
                    " -i \"" + p_settings.m_filePath + "\" " +
                    "-o \"" + Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db")+ "\" " + 
                    "--temp " + l_strCmdText + " " +
                    "--verbose";

                using Process l_converterProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = l_encPath,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        Arguments = l_args
                    }
                };
                l_converterProcess.Start();

                string? l_convertOutput;
                string? info = "";
                int progress = 0;
                while ((l_convertOutput = l_converterProcess.StandardOutput.ReadLine()) != null)
                {
                    // Here a line containing "Load", rather than "import", marks the loading
                    // phase; the percentage parsing is the same as in the import loop.
                    if (l_convertOutput.Contains("Load"))
                    {
                        info = "Loading point cloud...";
                        progress = 0;
                    }
                    else if (l_convertOutput.Contains("database"))
                    {
                        info = "Creating database...";
                        progress = 0;
                    }
                    else
                    {  
                        Match l_progressMatch = Regex.Match(l_convertOutput, @"\]\s+(\d+)%");
                        if (l_progressMatch.Success)
                            progress = Int32.Parse(l_progressMatch.Groups[1].Value);
                    }
                    EditorUtility.DisplayProgressBar("Loading Point Cloud", info, progress / 100f);
                }
                // A converter that exits with an error fails the import: nothing is created.
                l_converterProcess.WaitForExit();
                if (l_converterProcess.ExitCode != 0)
                {
                    EditorUtility.ClearProgressBar();
                    return LoadingError.UNDEFINED;
                }
            }
            else if (!String.IsNullOrEmpty(p_settings.m_filePath))
                File.Copy(p_settings.m_filePath, Path.Combine(Application.dataPath, "StreamingAssets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db"), true);


            // The same setup order as InitPointCloudGo is used: set the path and budgets, Reload,
            // LoadDB, then refresh the material.
            var l_streamer = p_go.GetComponent<PointCloudStreamer>();
            if (l_streamer == null) l_streamer = p_go.AddComponent<PointCloudStreamer>();
            var l_appearance = p_go.GetComponent<PointCloudAppearance>();
            l_streamer.StreamingAssetsFilePath = Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".db";
            l_streamer.PointBudget = p_settings.m_pointBudget;
            l_streamer.pointBudgetMem = p_settings.m_pointBudgetMem;
            l_appearance.appearance = Appearance.ExtraScalarField;
            l_streamer.Reload();
            l_streamer.LoadDB();
            l_appearance.UpdateMaterial();
                
            PrefabUtility.SaveAsPrefabAsset(p_go, "Assets/" + Path.GetFileNameWithoutExtension(p_settings.m_filePath) + ".prefab");
            EditorUtility.ClearProgressBar();
    
            return LoadingError.SUCCESS;
        }
        
        /// <summary>
        /// Compares two paths as parsed Uri values rather than raw strings. Each path must parse as
        /// an absolute URI, or the Uri constructor throws.
        /// </summary>
        static bool PathEquals(string p_path1, string p_path2)
        {
            return new Uri(p_path1 ?? String.Empty) == new Uri(p_path2 ?? String.Empty);
        }

        /// <summary>
        /// Validation runs in order. An empty path returns NO_FILE_PATH. The extension
        /// must match the list exactly and is case-sensitive, so ".E57" returns BAD_EXTENSION_FILE.
        /// Accented Latin letters in the base name return SPECIAL_CHARACTERS.
        /// </summary>
        static public LoadingError ImportPcl(string p_filepath, bool p_normal = false, bool p_bilateral = false)
        {
            // file not supported
            string[] l_filesType = new string[] { ".e57", ".pts", ".ptx", ".las", ".ply", ".db"};
            if (String.IsNullOrEmpty(p_filepath))    
            {
                return LoadingError.NO_FILE_PATH;
            }
            if (!l_filesType.Contains(Path.GetExtension(p_filepath)))
                return LoadingError.BAD_EXTENSION_FILE;

            Regex l_regex = new ("[ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõöùúûüýþÿ]");
            if (l_regex.IsMatch(Path.GetFileNameWithoutExtension(p_filepath)))
                return LoadingError.SPECIAL_CHARACTERS;

            // A .db input skips conversion and the dialogs. Any streamingAssetsPath text is
            // removed from the path, so a file inside StreamingAssets becomes relative. If
            // LoadFile fails, the object is destroyed and FILE_IN_USE is returned; otherwise a
            // prefab is saved.
            if (Path.GetExtension(p_filepath) == ".db")
            {
                var go = new GameObject
                {
                    name = Path.GetFileNameWithoutExtension(p_filepath)
                };
                var streamer = go.AddComponent<PointCloudStreamer>();
                //Conversion from .db to .dalnedex
                streamer.StreamingAssetsFilePath = p_filepath.Replace(Application.streamingAssetsPath + "/", "");
                var l_budgets = new PointCloudSettings();
                streamer.PointBudget = l_budgets.m_pointBudget;
                streamer.pointBudgetMem = l_budgets.m_pointBudgetMem;
                streamer.Reload();
                if (streamer.LoadFile())
                {
                    PrefabUtility.SaveAsPrefabAsset(go, 
                        "Assets/" +
                        Path.GetFileNameWithoutExtension(streamer.FilePath) + ".prefab");
                    return LoadingError.SUCCESS;
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(go);
                    return LoadingError.FILE_IN_USE;
                }
            }
            // Every PointCloudStreamer in the open scenes is checked. If the database this import
            // would write matches a streamer's FilePath, the
            // import is refused.
            var l_pcls = UnityEngine.Object.FindObjectsOfType<PointCloudStreamer>();
            foreach (var l_pcl in l_pcls)
            {
                if (!String.IsNullOrEmpty(l_pcl.FilePath))
                {
                    string l_retargetPath = Path.Combine(Application.streamingAssetsPath, Path.GetFileNameWithoutExtension(p_filepath)) + ".db";
                    if (PathEquals(l_retargetPath,l_pcl.FilePath ))
                    {
                        return LoadingError.FILE_IN_USE;
                    }
                    
                    // In case of out of core == .db
                    string l_ext = Path.GetExtension(p_filepath);
                    if (l_ext == ".db" && p_filepath.Replace("/", String.Empty).Replace("\\", String.Empty) ==
                        l_pcl.FilePath.Replace("/", String.Empty).Replace("\\", String.Empty))
                    {
                        return LoadingError.FILE_IN_USE;
                    }
                }
            }
                
            // The type is always OUTOFCORE, so control always reaches ImportOutOfCorePointCloud.
            // The point budgets keep the PointCloudSettings defaults.
            PointCloudSettings l_settings = new PointCloudSettings
            {
                m_filePath = p_filepath,
                m_type = PclType.OUTOFCORE,
                m_importNormals = p_normal,
                m_bilateralFilter = p_bilateral
            };

            if (l_settings.m_type == PclType.OUTOFCORE)
            {
                return ImportOutOfCorePointCloud(l_settings);
            }

            return LoadingError.SPECIAL_CHARACTERS;
        }

        static public LoadingError RetargetPcl(GameObject p_go)
        {
            // A valid interaction license that holds either of two tokens is required before the
            // file dialog opens.
            if (!LicenseManager.CheckInteractLicense(out _) || (!LicenseManager.ContainsToken("INTERACTCreator") && !LicenseManager.ContainsToken("XRPointcloud")))
                return LoadingError.LICENSE;

            string[] l_filesType = new string[] {".e57", ".pts", ".ptx", ".las", ".ply", ".db"};
            // The filter array alternates between a display label and an extension, with "*"
            // offering all files.
            string[] l_filters = {
                "all files", "*",
                "point cloud e57", "e57",
                "point cloud ptx", "ptx",
                "point cloud pts", "pts",
                "point cloud las", "las",
                "point cloud ply", "ply",
                "Dalnedex db", "db"
            };
            var l_filepath = EditorUtility.OpenFilePanelWithFilters("Select File", "", l_filters);
            if (String.IsNullOrEmpty(l_filepath))    
            {
                return LoadingError.ABORT_BY_USER;
            }
            if (!l_filesType.Contains(Path.GetExtension(l_filepath)))
                return LoadingError.BAD_EXTENSION_FILE;
            
            Regex l_regex = new ("[ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõöùúûüýþÿ]");
            if (l_regex.IsMatch(Path.GetFileNameWithoutExtension(l_filepath)))
                return LoadingError.SPECIAL_CHARACTERS;

            var l_settings = new PointCloudSettings
            {
                m_filePath = l_filepath,
                m_type = PclType.OUTOFCORE
            }; 
            // Check is file is already used
            var l_pcls = UnityEngine.Object.FindObjectsOfType<PointCloudStreamer>();
            string l_pclExt = Path.GetExtension(l_filepath);
            // For a .db choice, this compares full paths with each streamer's file. For other
            // formats, it compares the database the conversion would produce under
            // Assets/StreamingAssets.
            foreach (var l_pcl in l_pcls)
            {
                if (!String.IsNullOrEmpty(l_pcl.FilePath))
                {
                    // In case of out of core == .db
                    if (l_pclExt == ".db" &&
                        Path.GetFullPath(l_filepath) == Path.GetFullPath(l_pcl.FilePath))
                    {
                        return LoadingError.FILE_IN_USE;
                    }
                    //in case of import .pts, .ply etc
                    if (l_pclExt != ".db")
                    {
                        string l_db = Application.dataPath + "/StreamingAssets/" +
                                      Path.GetFileNameWithoutExtension(l_filepath) + ".db";
                        if (PathEquals(l_db, l_pcl.FilePath ?? String.Empty))
                        {
                            return LoadingError.FILE_IN_USE;
                        }
                    }
                }
            }
            if (l_settings.m_type == PclType.OUTOFCORE)
            {
                // Conversion from .db to dalnedex
                if (Path.GetExtension(l_filepath) == ".db")
                {
                    // A database inside StreamingAssets is stored relative to it; the prefix
                    // length plus one also drops the separator, so
                    // ".../StreamingAssets/scans/a.db" becomes "scans/a.db". Any other location is
                    // set as an absolute path. In this branch only the path property is assigned.
                    if (l_filepath.StartsWith(Application.streamingAssetsPath))
                    {
                        l_filepath = l_filepath.Remove(0, Application.streamingAssetsPath.Length+1);
                        p_go.GetComponent<PointCloudStreamer>().StreamingAssetsFilePath = l_filepath;
                    }
                    else
                    {
                        p_go.GetComponent<PointCloudStreamer>().AbsoluteFilePath = l_filepath;                        
                    }
                    
                }
                //Conversion from import to dalnedex
                else
                {
                    // Other formats are converted, and the object is reconfigured and saved as a
                    // prefab inside RetargetOutOfCorePointCloud.
                    return RetargetOutOfCorePointCloud(p_go, l_settings);
                }
                return LoadingError.SUCCESS;
            }
            return LoadingError.SPECIAL_CHARACTERS;
        }
    }
}
