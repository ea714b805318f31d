/*
 * Runs after each editor asset-import pass. For every deleted asset whose path contains ".prefab",
 * it looks for a matching .db file under StreamingAssets. If that file exists and the user
 * confirms the dialog, the .db file and its .meta are deleted and the asset database is refreshed
 * so the editor notices.
 */
using System.IO;
using UnityEditor;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VeldaRa.Core.Tools
{
    /// <summary>
    /// Allow to delete the database file when the PointCloud database file is deleted from assets.
    /// </summary>
    public class DalnedexCleaner : AssetPostprocessor
    {
        private static void OnPostprocessAllAssets(string[] p_importedAssets, string[] p_deletedAssets, string[] p_movedAssets, string[] p_movedFromAssetPaths)
        {
            foreach (var str in p_deletedAssets)
            {
                if (str.Contains(".prefab"))
                {
                    // Example: "Assets/Clouds/a.prefab" becomes
                    // "<dataPath>/StreamingAssets/Clouds/a.db".
                    var dbpath = Path.Combine(Application.dataPath, str.Replace("Assets/", "StreamingAssets/")).Replace(".prefab", ".db");
                    if (File.Exists(dbpath) && EditorUtility.DisplayDialog("Deleting db file", "Are you sure you want to remove " + dbpath + " file ?", "Ok", "Cancel"))
                    {
                        File.Delete(dbpath);
                        File.Delete(dbpath + ".meta");
                        AssetDatabase.Refresh();
                    }
                }
            }
        }
    }
}
