/*
 * Editor jobs 1, 2, 8, 10, 20 and 21: importing a point file through ImportWindow and PointCloudLoader
 * (conversion, prefab, error dialogs, confirmations, .db input), re-import refused without a licence,
 * About, Documentation, the licence gate of every tool command, the prefab-deletion cleaner and
 * OctopclBuilder on load. Dialogs are answered through Console.In; what the host prints is asserted.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using VeldaRa.Core;
using VeldaRa.Core.Tools;
using VeldaRa.GUI;
using Xunit;

namespace Dalnedex.Tests
{
    public class EditorImportTests : HostedTest
    {
        /// <summary>
        /// The database an import of this base name is expected to produce, inside the streaming
        /// assets folder. Tests compare cloud and prefab FilePath with it and check whether it
        /// exists on disk.
        /// </summary>
        private static string Db(string p_name) => Path.Combine(Application.streamingAssetsPath, p_name + ".db");

        /// <summary>
        /// The scene streamer with this name, or null when there is none. SingleOrDefault throws if
        /// two share the name, so a duplicate cloud in the scene fails the test here.
        /// </summary>
        private static PointCloudStreamer Cloud(string p_name) =>
            UnityEngine.Object.FindObjectsOfType<PointCloudStreamer>().SingleOrDefault(p => p.name == p_name);

        /// <summary>
        /// Writes an nx*ny*nz grid as &lt;name&gt;.pts and imports it, the duration prompt accepted.
        /// </summary>
        private static PointCloudStreamer Imported(string p_name, int p_nx, int p_ny, int p_nz)
        {
            string l_pts = WritePts(p_name + ".pts", Grid(p_nx, p_ny, p_nz, 1f));
            // The "ok" input answers the duration confirmation. The import must return SUCCESS or
            // the assertion fails inside Run. The tests expect nx*ny*nz points, for example 8 for
            // 2,2,2 and 27 for 3,3,3. The streamer is found by the file's base name, so
            // "imp_gated.pts" gives "imp_gated".
            Run("ok\n", () => Assert.Equal(LoadingError.SUCCESS, PointCloudLoader.ImportPcl(l_pts)));
            return Cloud(p_name);
        }

        private static void CloseWindows()
        {
            // Scene views are left open because the import test reads
            // SceneView.lastActiveSceneView. ToArray takes a snapshot so the loop does not
            // enumerate s_open while Close may change it.
            foreach (EditorWindow l_window in EditorWindow.s_open.Where(p => !(p is SceneView)).ToArray())
                l_window.Close();
        }

        [Fact]
        public void ImportWindowConvertsAPointFileIntoAStreamedPrefab()
        {
            // A 5x4x3 grid holds 60 points, which matches the "Done: 60 points written" log
            // asserted below.
            var l_points = Grid(5, 4, 3, 0.5f);
            ImportWindow.s_filename = WritePts("imp_scan.pts", l_points);
            // Verbose is switched on for the asserted [Log] lines. The finally block resets it so
            // the setting does not carry into other tests.
            DalnedexPreferences.GetDalnedexPreferences().Verbose = true;
            try
            {
                // The single "ok" answers the PCL Importer dialog. The window is opened, both
                // toggles are set and import is clicked inside one Run, so the printed window
                // tree, the dialogs and the progress lines are all captured together.
                string l_printed = Run("ok\n", () =>
                {
                    ImportWindow.Window();
                    VisualElement l_root = EditorWindow.s_open.OfType<ImportWindow>().Single().rootVisualElement;
                    l_root.Q<Toggle>("normals").value = true;
                    l_root.Q<Toggle>("bilateral").value = true;
                    l_root.Q<Button>("import").Click();
                });

                // The printed line of the file field shows the path taken from s_filename, so the
                // window had read it before the click.
                Assert.Contains("TextField #filepath \"File\" = \"" + ImportWindow.s_filename + "\"", l_printed);
                Assert.Contains("=== Dialog: PCL Importer ===", l_printed);
                Assert.Contains("[Progress] Loading Point Cloud: Loading point cloud... (50%)", l_printed);
                Assert.Contains("[Progress] Loading Point Cloud: Creating database... (100%)", l_printed);
                Assert.Contains("[Log] Computing normals", l_printed);
                Assert.Contains("[Log] Bilateral filter", l_printed);
                Assert.Contains("[Log] Done: 60 points written", l_printed);
                Assert.Contains("=== Import closed ===", l_printed);
                // A successful import closes the window, unlike the failed checks below, where
                // exactly one window stays open.
                Assert.Empty(EditorWindow.s_open.OfType<ImportWindow>());

                PointCloudStreamer l_cloud = Cloud("imp_scan");
                Assert.Equal(Db("imp_scan"), l_cloud.FilePath);
                Assert.Equal((ulong)l_points.Count, l_cloud.pointCount);
                Assert.NotNull(l_cloud.GetComponent<PointCloudAppearance>());
                Assert.True(l_cloud.GetComponent<PointCloudFields>().GetFieldAvailable(Field.Normal));
                // The scene view is framed on the new cloud's origin.
                Assert.Equal(l_cloud.origin, SceneView.lastActiveSceneView.pivot);

                // The prefab is written under Assets with the file's base name and carries the
                // same database path, point count and components as the scene object.
                GameObject l_prefab = AssetDatabase.LoadAssetAtPath<GameObject>("Assets/imp_scan.prefab");
                Assert.Equal(Db("imp_scan"), l_prefab.GetComponent<PointCloudStreamer>().FilePath);
                Assert.Equal((ulong)l_points.Count, l_prefab.GetComponent<PointCloudStreamer>().pointCount);
                Assert.NotNull(l_prefab.GetComponent<PointCloudAppearance>());
                Assert.NotNull(l_prefab.GetComponent<PointCloudFields>());
            }
            finally
            {
                DalnedexPreferences.GetDalnedexPreferences().Verbose = false;
                CloseWindows();
            }
        }

        [Fact]
        public void ImportChecksOpenTheirDialogs()
        {
            // The first import puts an 8-point "imp_twice" in the scene, so the last case meets a
            // cloud that is already loaded.
            Imported("imp_twice", 2, 2, 2);
            // A .txt file whose content looks like points, so the rejection comes from the
            // extension alone.
            string l_text = Path.Combine(Project, "Data", "imp_notes.txt");
            File.WriteAllText(l_text, "1\n0 0 0 0 1 2 3\n");
            // Each case pairs a path with the dialog title it must raise: an empty path, an
            // unsupported extension, a non-ASCII file name, and a name already loaded in the
            // scene.
            var l_cases = new[]
            {
                ("", "Problem while importing point cloud"),
                (l_text, "Extension file isn't supported"),
                (WritePts("imp_café.pts", Grid(2, 2, 2, 1f)), "Path Encoding problem"),
                (WritePts("imp_twice.pts", Grid(3, 3, 3, 1f)), "Point cloud already loaded in scene")
            };
            try
            {
                foreach (var (l_path, l_title) in l_cases)
                {
                    ImportWindow.s_filename = l_path;
                    // Run gets no input here. Each check must stop before the PCL Importer
                    // confirmation, which is asserted absent, and must leave the window open.
                    string l_printed = Run("", () =>
                    {
                        ImportWindow.Window();
                        EditorWindow.s_open.OfType<ImportWindow>().Single().rootVisualElement.Q<Button>("import").Click();
                    });
                    Assert.Contains("#filepath \"File\" = \"" + l_path + "\"", l_printed);
                    Assert.Contains("=== Dialog: " + l_title + " ===", l_printed);
                    Assert.DoesNotContain("PCL Importer", l_printed);
                    Assert.Single(EditorWindow.s_open.OfType<ImportWindow>());
                    // Closing after each case lets the next case's Single find exactly one import
                    // window.
                    CloseWindows();
                }
            }
            finally { CloseWindows(); }
            // After all four cases, only the first cloud exists and it still has 8 points, and no
            // database was made for the rejected files.
            Assert.Equal(new[] { "imp_twice" }, UnityEngine.Object.FindObjectsOfType<PointCloudStreamer>().Select(p => p.name));
            Assert.Equal(8ul, Cloud("imp_twice").pointCount);
            Assert.False(File.Exists(Db("imp_café")));
            Assert.False(File.Exists(Db("imp_notes")));
        }

        [Fact]
        public void DeclinedConfirmationsAndFailedConversionsCreateNothingAndADbIsTakenAsItIs()
        {
            string l_pts = WritePts("imp_site.pts", Grid(3, 3, 3, 1f));
            // "cancel" declines the duration prompt, giving ABORT_BY_USER with no progress, no
            // database and no cloud.
            string l_printed = Run("cancel\n", () => Assert.Equal(LoadingError.ABORT_BY_USER, PointCloudLoader.ImportPcl(l_pts)));
            Assert.Contains("This import process might take time", l_printed);
            Assert.DoesNotContain("[Progress]", l_printed);
            Assert.False(File.Exists(Db("imp_site")));
            Assert.Null(Cloud("imp_site"));

            // A file the converter cannot read: no cloud, no prefab.
            string l_unreadable = Path.Combine(Project, "Data", "imp_text.pts");
            File.WriteAllText(l_unreadable, "not a point cloud\n");
            // The prompt is accepted, yet converting plain text returns UNDEFINED and leaves
            // neither a cloud nor a prefab.
            Run("ok\n", () => Assert.Equal(LoadingError.UNDEFINED, PointCloudLoader.ImportPcl(l_unreadable)));
            Assert.Null(Cloud("imp_text"));
            Assert.False(File.Exists("Assets/imp_text.prefab"));

            // Importing for real and then destroying the scene object leaves the database on disk
            // with no cloud loaded. That state leads to the "previously imported" prompt instead
            // of "already loaded".
            UnityEngine.Object.DestroyImmediate(Imported("imp_site", 3, 3, 3).gameObject);
            byte[] l_before = File.ReadAllBytes(Db("imp_site"));
            // The .pts is rewritten as a 4x4x4 grid. The database staying byte-identical after the
            // "no" answer shows it was not converted again.
            WritePts("imp_site.pts", Grid(4, 4, 4, 1f));
            // Declining reuse of the earlier database aborts before the duration prompt is ever
            // shown.
            l_printed = Run("no\n", () => Assert.Equal(LoadingError.ABORT_BY_USER, PointCloudLoader.ImportPcl(l_pts)));
            Assert.Contains("File has previously been imported", l_printed);
            Assert.DoesNotContain("This import process might take time", l_printed);
            Assert.Equal(l_before, File.ReadAllBytes(Db("imp_site")));
            Assert.Null(Cloud("imp_site"));

            // A .db inside StreamingAssets is streamed from there, one elsewhere from where it lies.
            string l_elsewhere = Path.Combine(Project, "Data", "imp_copy.db");
            File.Copy(Db("imp_site"), l_elsewhere, true);
            // A .db path imports with no dialog and no progress. It is streamed from its own path
            // with all 27 points, all shown after rendering from a camera at (1,1,-10), and the
            // prefab points at the same path.
            foreach (string l_db in new[] { Db("imp_site"), l_elsewhere })
            {
                l_printed = Run("", () => Assert.Equal(LoadingError.SUCCESS, PointCloudLoader.ImportPcl(l_db)));
                Assert.DoesNotContain("===", l_printed);
                Assert.DoesNotContain("[Progress]", l_printed);
                string l_name = Path.GetFileNameWithoutExtension(l_db);
                Assert.Equal(l_db, Cloud(l_name).FilePath);
                Assert.Equal(27ul, Cloud(l_name).pointCount);
                RenderFrames(CameraAt(new Vector3(1, 1, -10)));
                Assert.Equal(27, Shown(Cloud(l_name)).Count);
                Assert.Equal(l_db, AssetDatabase.LoadAssetAtPath<GameObject>("Assets/" + l_name + ".prefab").GetComponent<PointCloudStreamer>().FilePath);
            }
            // The database from outside was not copied into streaming assets.
            Assert.False(File.Exists(Db("imp_copy")));
        }

        [Fact]
        public void ReimportIsRefusedWithoutALicence()
        {
            // A streamer and a tree on fresh objects have no database path yet, so a re-import
            // would have to ask for a file.
            var l_streamer = new GameObject("imp_unset").AddComponent<PointCloudStreamer>();
            var l_tree = new GameObject("imp_tree").AddComponent<OctopclTree>();
            string l_printed = Run("", () =>
            {
                // A click on the re-import button is queued before the inspector is drawn. The
                // test expects the licence dialog and Click to report false afterwards.
                HostInput.Enqueue("Re import .db file", null);
                UnityEditor.Editor.CreateEditor(l_streamer).OnInspectorGUI();
                Assert.False(HostInput.Click("Re import .db file"));
            });
            Assert.StartsWith("=== Dialog: No license found ===", l_printed);

            // The second run's output is appended, so the single-dialog assertion covers both
            // inspectors together. RetargetPcl called directly also returns LICENSE, no file
            // dialog opens, the paths stay empty and no prefabs are written.
            l_printed += Run("", () =>
            {
                HostInput.Enqueue("Re import .db file", null);
                UnityEditor.Editor.CreateEditor(l_tree).OnInspectorGUI();
                Assert.False(HostInput.Click("Re import .db file"));
                Assert.Equal(LoadingError.LICENSE, PointCloudLoader.RetargetPcl(l_tree.gameObject));
            });
            Assert.Single(Regex.Matches(l_printed, "=== Dialog: No license found ==="));
            Assert.DoesNotContain("=== Open file", l_printed);
            Assert.True(string.IsNullOrEmpty(l_streamer.FilePath));
            Assert.True(string.IsNullOrEmpty(l_tree.FilePath));
            Assert.False(File.Exists("Assets/imp_unset.prefab"));
            Assert.False(File.Exists("Assets/imp_tree.prefab"));
        }

        [Fact]
        public void EveryToolCommandStopsAtTheLicenceDialog()
        {
            // The cloud is moved and selected so the align and center tools have something to
            // change. Its unchanged position at the end shows none of them ran.
            PointCloudStreamer l_cloud = Imported("imp_gated", 2, 2, 2);
            l_cloud.transform.position = new Vector3(1f, 2f, 3f);
            Selection.activeGameObject = l_cloud.gameObject;
            try
            {
                foreach (string l_item in new[] { "Dalnedex/Import Point Clouds", "Dalnedex/Tools/Compare", "Dalnedex/Tools/Align to floor",
                             "Dalnedex/Tools/Center origin", "GameObject/Dalnedex/Edit PointCloud" })
                {
                    int l_open = EditorWindow.s_open.Count;
                    string l_printed = Run("", () => Assert.True(EditorApplication.ExecuteMenuItem(l_item)));
                    Assert.StartsWith("=== Dialog: No license found ===", l_printed);
                    // With Multiline, "^===" counts every dialog or window header. Exactly one,
                    // together with the unchanged window count, means the licence dialog was the
                    // only thing that opened.
                    Assert.Single(Regex.Matches(l_printed, "^===", RegexOptions.Multiline));
                    Assert.Equal(l_open, EditorWindow.s_open.Count);
                }
                Assert.Equal(new Vector3(1f, 2f, 3f), l_cloud.transform.position);
            }
            finally { Selection.activeObject = null; }
        }

        [Fact]
        public void AboutShowsThePackageVersion()
        {
            // The version is read from the package manifest with a regex on its "version" field.
            // The About window's Version label must print the same string.
            string l_version = Regex.Match(File.ReadAllText("Packages/com.dalralix.dalnedex/package.json"),
                "\"version\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            Assert.NotEmpty(l_version);
            try
            {
                string l_printed = Run("", () => Assert.True(EditorApplication.ExecuteMenuItem("Dalnedex/About")));
                Assert.StartsWith("=== About (AboutWindow) ===", l_printed);
                Assert.Contains("Label #Version \"" + l_version + "\"", l_printed);
            }
            finally { CloseWindows(); }
        }

        [Fact]
        public void DocumentationOpensItsUrl()
        {
            string l_printed = Run("", () => Assert.True(EditorApplication.ExecuteMenuItem("Dalnedex/Documentation")));
            // The command prints nothing but the OpenURL line, ended by the platform newline.
            Assert.Equal("OpenURL: https://vendor.example/documentation/dalnedex" + Environment.NewLine, l_printed);
        }

        [Fact]
        public void DeletingACloudPrefabOffersToDeleteItsDb()
        {
            Imported("imp_gone", 2, 2, 2);
            Imported("imp_kept", 2, 2, 2);
            // Each tuple gives the prefab, the dialog answer and whether its database should be
            // gone. Deleting the prefab always succeeds and asks about the database: "Ok" removes
            // it and "Cancel" keeps it.
            foreach (var (l_name, l_answer, l_deleted) in new[] { ("imp_gone", "Ok", true), ("imp_kept", "Cancel", false) })
            {
                string l_printed = Run(l_answer + "\n", () => Assert.True(AssetDatabase.DeleteAsset("Assets/" + l_name + ".prefab")));
                Assert.Contains("=== Dialog: Deleting db file ===", l_printed);
                Assert.Contains("remove " + Db(l_name) + " file ?", l_printed);
                Assert.False(File.Exists("Assets/" + l_name + ".prefab"));
                Assert.Equal(!l_deleted, File.Exists(Db(l_name)));
            }
        }

        [Fact]
        public void LoadingTheProjectSetsWindows64AndForceText()
        {
            // No action is taken first, so these settings must already have been applied when the
            // project loaded.
            Assert.Equal(BuildTarget.StandaloneWindows64, EditorUserBuildSettings.selectedStandaloneTarget);
            Assert.Equal(SerializationMode.ForceText, EditorSettings.serializationMode);
        }
    }
}
