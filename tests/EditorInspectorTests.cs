/*
 * Editor jobs 9, 11-19 and 22: the License Manager window (the licence stand-in refuses), the
 * inspectors driven through Editor.CreateEditor + OnInspectorGUI, the Dalnedex settings page and the
 * public editor calls (developer commands, always-included shaders, licence validation, distance crop).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;
using VeldaRa.Core;
using VeldaRa.Core.Tools;
using Xunit;
using LicenseManagerWindow = VeldaRa.GUI.LicenseManager;

namespace Dalnedex.Tests
{
    public class EditorInspectorTests : HostedTest
    {
        /// <summary>
        /// A half turn about the y axis. A camera at z = -10 with this rotation looks towards -z,
        /// away from clouds built at z &gt;= 0, so it sees none of their points.
        /// </summary>
        private static readonly Quaternion Backwards = new Quaternion(0, 1, 0, 0);
        private static readonly Color Green = new Color(0, 1, 0, 1);

        /// <summary>
        /// One inspector pass with the given input (label, value, label, value...); returns the
        /// "label: value" lines it drew.
        /// </summary>
        private static List<string> Draw(Editor p_editor, params object[] p_input)
        {
            // Inputs go in as label/value pairs, so an odd count reads past the end of the array
            // and throws IndexOutOfRangeException. Each pair is queued for the control drawn with
            // that label during the next pass.
            for (int i = 0; i < p_input.Length; i += 2)
                HostInput.Enqueue((string)p_input[i], p_input[i + 1]);
            var l_drawn = new List<string>();
            // Every "label: value" line the inspector draws in this pass is collected into this
            // list.
            EditorGUI.Drawn = l_drawn.Add;
            // The finally clears the hook even when the pass throws, so later draws in the same
            // test cannot keep appending to a list nobody reads.
            try { p_editor.OnInspectorGUI(); }
            finally { EditorGUI.Drawn = null; }
            return l_drawn;
        }

        /// <summary>
        /// The colours of the tree's meshes, by the z of their points.
        /// </summary>
        private static ILookup<float, Color32> TreeColours(OctopclTree p_tree) =>
            p_tree.pc_gos.SelectMany(p_go => p_go.GetComponent<MeshFilter>().sharedMesh.vertices
                    .Zip(p_go.GetComponent<MeshFilter>().sharedMesh.colors32, (p_vertex, p_colour) => new { p_vertex, p_colour }))
                .ToLookup(p => p.p_vertex.z + p_tree.origin.z, p => p.p_colour);

        [Fact]
        public void LicenseManagerShowsEveryRefusal()
        {
            // Run feeds its first argument as console input while the action runs and returns what
            // was printed. Here that is the window's first screen.
            string l_screen = Run("", () => EditorApplication.ExecuteMenuItem("Dalnedex/License Manager"));
            // Single throws if any earlier window of this type was left open, which is why the
            // finally below closes this one.
            LicenseManagerWindow l_window = EditorWindow.s_open.OfType<LicenseManagerWindow>().Single();
            try
            {
                VisualElement l_root = l_window.rootVisualElement;
                var l_key = l_root.Q<TextField>("productKeyField");
                // Each click feeds one answer line for any dialog the click raises, then prints
                // the window so the returned screen shows its new state.
                Func<string, string, string> l_click = (p_button, p_answer) =>
                    Run(p_answer + "\n", () => { l_root.Q<Button>(p_button).Click(); l_window.Print(); });
                var l_red = new Color32(199, 48, 51, 255);

                Assert.Contains("=== Dalnedex License Manager (LicenseManager) ===", l_screen);
                Assert.Contains("TextElement #dalnedexLicenseValidity \"No active license\"", l_screen);
                // The validity text is also coloured red, checked on the style itself and not only
                // in the printed screen.
                Assert.Equal(l_red, (Color32)l_root.Q<TextElement>("dalnedexLicenseValidity").style.color.value);
                Assert.Contains("Button #installdalnedexButton \"Install license\"\n", l_screen);
                Assert.Contains("Button #updatedalnedexButton \"Update license\" [hidden]", l_screen);
                Assert.Contains("StackView [hidden]", l_screen);

                // Install opens the licence mode step; the header's back button closes it again.
                l_screen = l_click("installdalnedexButton", "");
                // While the install step is open, the install button is hidden and the install
                // page shows in its place.
                Assert.Contains("Button #installdalnedexButton \"Install license\" [hidden]", l_screen);
                Assert.Contains("VisualElement #installPage\n", l_screen);
                Assert.Contains("Button #modeRightButton \"Standalone\"", l_screen);
                l_screen = l_click("backButton", "");
                Assert.Contains("StackView [hidden]", l_screen);
                Assert.Contains("Button #installdalnedexButton \"Install license\"\n", l_screen);

                // Reopens the install step, then chooses the mode behind the right button to reach
                // the product-key page.
                l_click("installdalnedexButton", "");
                l_screen = l_click("modeRightButton", "");
                Assert.Contains("Label #title \"Enter your product key to activate\"", l_screen);
                Assert.Contains("Label #contactMessage \"Need help? Contact us at support@vendor.example\"\n", l_screen);

                // A malformed key is refused before the backend is asked; a well-formed one (trimmed)
                // gets the backend's refusal, and the step stays open.
                l_key.value = "abcd-1234-EFGH-5678-IJKL-9012-MNOP";
                // Neither backend dialog appears, so the refusal for this key comes before any
                // backend call.
                l_screen = l_click("licenseStandaloneOnlineButton", "");
                Assert.Contains("=== Dialog: Invalid product key ===", l_screen);
                Assert.DoesNotContain("Product key failed", l_screen);
                // This key differs from the refused one only in its case and the spaces around it.
                l_key.value = "  ABCD-1234-EFGH-5678-IJKL-9012-MNOP ";
                l_screen = l_click("licenseStandaloneOnlineButton", "");
                // The field is rewritten with the trimmed key before the backend refuses it.
                Assert.Equal("ABCD-1234-EFGH-5678-IJKL-9012-MNOP", l_key.value);
                Assert.Contains("=== Dialog: Product key failed ===\nAn error occured while saving product key: Product key refused: " +
                                "this licence server stand-in always refuses", l_screen);
                // After the refusal the install page is still shown.
                Assert.Contains("VisualElement #installPage\n", l_screen);

                // Update (its button shows for an installed licence): the online check's refusal, in red.
                l_screen = l_click("updatedalnedexButton", "");
                // The general message carries the update error and its reason on separate lines.
                Assert.Contains("Label #infoGeneralMessage \"Error : Can't update license\n          Reason : Unable to contact INTERACT license server\"", l_screen);
                Assert.Equal(l_red, (Color32)l_root.Q<Label>("infoGeneralMessage").style.color.value);

                // The deactivation request, which the right button writes while the window holds the
                // licence as installed (as it does an expired one): cancelled, then refused, no file.
                FieldInfo l_state = typeof(LicenseManagerWindow).GetField("m_interactLicenseState", BindingFlags.NonPublic | BindingFlags.Instance);
                // The private licence state is forced through reflection, so the right button
                // writes a deactivation request instead of choosing a mode.
                l_state.SetValue(l_window, Enum.ToObject(l_state.FieldType, 1));
                // An empty answer cancels the save dialog, so no request is attempted and nothing
                // is logged as an error.
                l_screen = l_click("modeRightButton", "");
                Assert.Contains("=== Save file: Save Dalnedex deactivation file ===", l_screen);
                Assert.DoesNotContain("[Error]", l_screen);
                string l_request = Path.Combine(Project, "Data", "DeactivationRequest.xml");
                // Answering with a path makes the request go ahead. It is refused, the file is not
                // created, the step closes and the state returns to 0.
                l_screen = l_click("modeRightButton", l_request);
                Assert.Contains("[Error] Error : Can't uninstall license\nReason : No deactivation request written: " +
                                "this licence server stand-in always refuses", l_screen);
                Assert.False(File.Exists(l_request));
                Assert.Contains("StackView [hidden]", l_screen);
                Assert.Equal(0, Convert.ToInt32(l_state.GetValue(l_window)));
            }
            finally
            {
                // Closing happens in finally, so a failed assertion does not leave the window in
                // EditorWindow.s_open, where it would break the Single lookup of a later run.
                Run("", l_window.Close);
            }
        }

        [Fact]
        public void StreamerInspectorShowsThePathAndTheBudgetSetsTheMinProjectedSize()
        {
            // Ten layers on each axis make 1000 points, half a unit apart.
            MakeDb("insp", Grid(10, 10, 10, 0.5f));
            PointCloudStreamer l_streamer = LoadStreamer("insp");
            Editor l_editor = Editor.CreateEditor(l_streamer);

            // A pass with no input shows the defaults: the relative path, the full point count as
            // the budget, and a min projected size of 1.
            List<string> l_drawn = Draw(l_editor);
            Assert.Contains("Streaming Asset Path: insp.db", l_drawn);
            Assert.Contains("Number of Points: " + string.Format("{0:N0}", 1000), l_drawn);
            Assert.Contains("Points Rendered: 1000", l_drawn);
            Assert.Contains("Min. Projected Size: 1", l_drawn);
            Assert.DoesNotContain(l_drawn, p_line => p_line.StartsWith("Warning"));

            // (1 - 250 / 1000) * 100 + 1; a budget above the point count is clamped to it.
            Assert.Contains("Min. Projected Size: 76", Draw(l_editor, "Points Rendered", 250));
            Assert.Equal(250ul, l_streamer.PointBudget);
            Assert.Equal(76f, l_streamer.minProjectedSize);
            // A budget of 5000 is clamped to the 1000 points. The formula then gives (1 - 1000 /
            // 1000) * 100 + 1 = 1.
            Draw(l_editor, "Points Rendered", 5000);
            Assert.Equal(1000ul, l_streamer.PointBudget);
            Assert.Equal(1f, l_streamer.minProjectedSize);

            // The camera is greyed out until Force Camera is ticked; the forced camera then drives
            // streaming while a camera looking away renders.
            Camera l_forced = CameraAt(new Vector3(2.25f, 2.25f, -10f));
            // It stands in the same place as the forced camera, but its rotation below turns it
            // away from the cloud.
            Camera l_away = CameraAt(new Vector3(2.25f, 2.25f, -10f));
            l_away.transform.localRotation = Backwards;
            // The camera input is taken, yet the line still reads None while Force Camera is off.
            Assert.Contains("Camera: None", Draw(l_editor, "Camera", l_forced));
            RenderFrames(l_away);
            // Without forcing, streaming follows the rendering camera, which sees nothing.
            Assert.Empty(Shown(l_streamer));
            Assert.Contains("Camera: camera", Draw(l_editor, "Force Camera", true));
            RenderFrames(l_away);
            // Once the camera is forced, streaming follows it, so all 1000 points load even though
            // the rendering camera faces away.
            Assert.Equal(1000, Shown(l_streamer).Count);

            // Setting the absolute path to the resolved file path makes the inspector show the
            // full path and the absolute-path warning.
            l_streamer.AbsoluteFilePath = l_streamer.FilePath;
            l_drawn = Draw(l_editor);
            Assert.Contains("Absolute File Path: " + Path.Combine(Application.streamingAssetsPath, "insp.db"), l_drawn);
            Assert.Contains(l_drawn, p_line => p_line.StartsWith("Warning: The path used by the point cloud is absolute."));

            // The hierarchy refuses to duplicate a point cloud.
            Selection.activeGameObject = l_streamer.gameObject;
            // A ValidateCommand event for Duplicate, sent as the hierarchy would send it with the
            // streamer selected.
            var l_duplicate = new Event { type = EventType.ValidateCommand, commandName = "Duplicate" };
            // The newline answers the refusal dialog.
            string l_printed = Run("\n", () => EditorApplication.HierarchyGui(l_duplicate));
            // The selection is cleared right away so it does not carry into later steps.
            Selection.activeGameObject = null;
            Assert.Contains("=== Dialog: Point cloud already loaded in scene ===", l_printed);
            // The handler marks the event Ignore, which is how the refusal shows on the event
            // itself.
            Assert.Equal(EventType.Ignore, l_duplicate.type);
        }

        [Fact]
        public void AppearanceInspectorUpdatesTheMaterialOfEverySelectedCloud()
        {
            // A slab, then one taller than wide, with normals.
            MakeDb("plain", Grid(6, 2, 3, 1.0f));
            string l_csv = Path.Combine(Project, "Data", "normals.csv");
            // The CSV gives every point the colour 1,2,3 and the normal 0,1,0, so this cloud has
            // normals and the other does not.
            File.WriteAllLines(l_csv, new[] { "x,y,z,r,g,b,nx,ny,nz" }.Concat(Grid(2, 4, 2, 1.0f).Select(p => $"{p.x},{p.y},{p.z},1,2,3,0,1,0")));
            // The importer handle is created, used for one conversion to a .db in streaming
            // assets, and then deleted.
            IntPtr l_importer = Importer.CreateOctreeDB();
            Importer.CreateDBFilePath(l_importer, l_csv, "Assets/StreamingAssets/normals.db");
            Importer.Delete(l_importer);
            PointCloudStreamer l_plain = LoadStreamer("plain");
            var l_appearances = new[] { l_plain, LoadStreamer("normals") }.Select(p => p.GetComponent<PointCloudAppearance>()).ToArray();
            // Reads one material float from each selected appearance, in selection order: plain
            // first, normals second.
            Func<string, float[]> l_values = p_name => l_appearances.Select(p => p.Material.GetFloat(p_name)).ToArray();
            // One editor over both components, so each edit is applied to every selected cloud.
            Editor l_editor = Editor.CreateEditor(l_appearances);

            List<string> l_drawn = Draw(l_editor);
            Assert.Contains("Appearance: Adaptative Cone Splat", l_drawn);
            Assert.Contains("Splat Size: 2", l_drawn);
            // Choosing Splat sets _Appearance to 2 on both materials. _MinDepthSplatSize is
            // expected to be 20 afterwards.
            Draw(l_editor, "Splat Size", 30, "Appearance", "Splat");
            Assert.Equal(new[] { 2f, 2f }, l_values("_Appearance"));
            Assert.Equal(new[] { 20f, 20f }, l_values("_MinDepthSplatSize"));

            // Splat: a float size; orienting splats needs normals on every selected cloud.
            Draw(l_editor, "Splat Size", 0.25f, "Orient Splat To Camera", true);
            // The orient toggle is not taken while a selected cloud lacks normals, so its queued
            // input is dropped here before it can feed a later pass.
            HostInput.Clear();
            Assert.Equal(new[] { 0.25f, 0.25f }, l_values("_SplatSize"));
            Assert.Equal(new[] { 0f, 0f }, l_values("_OrientSplatToCamera"));
            // With only the normals cloud selected the toggle is taken, so only the second
            // material gets 1.
            Draw(Editor.CreateEditor(l_appearances[1]), "Orient Splat To Camera", true);
            Assert.Equal(new[] { 0f, 1f }, l_values("_OrientSplatToCamera"));

            // Height gradient: its size, then each cloud's height.
            Draw(l_editor, "Color", "Height Gradient");
            Draw(l_editor, "Gradient Size", 4.5f);
            Assert.Equal(new[] { 2f, 2f }, l_values("_Colors"));
            Assert.Equal(new[] { 4.5f, 4.5f }, l_values("_GradientSize"));
            // Auto size gives each cloud its own value. 1 and 3 match the y spans of the two
            // grids: two layers and four layers one unit apart.
            Draw(l_editor, "Auto Gradient Size", null);
            Assert.Equal(new[] { 1f, 3f }, l_values("_GradientSize"));
            Draw(l_editor, "Gradient Texture", new Gradient { colorKeys = new[] { new GradientColorKey(Color.black, 0), new GradientColorKey(Green, 1) } });
            // The gradient is baked into a texture at least 256 pixels wide. Its first and last
            // pixels match the two keys.
            var l_baked = (Texture2D)l_appearances[1].Material.GetTexture("_GradientTex");
            Assert.Equal(new[] { Color.black, Green }, new[] { l_baked.GetPixel(0, 0), l_baked.GetPixel(255, 0) });

            Draw(l_editor, "Color", "Uniform Color");
            Draw(l_editor, "Uniform Color", Green);
            // The uniform colour reaches every selected material.
            Assert.All(l_appearances, p => Assert.Equal(Green, p.Material.GetColor("_UniformColor")));

            // Lit colours cast shadows (two-sided) and receive them as chosen.
            Draw(l_editor, "Color", "Lit Colors");
            Draw(l_editor, "Receive Shadows", false);
            // Lit Colors is mode 4 in _Colors.
            Assert.Equal(new[] { 4f, 4f }, l_values("_Colors"));
            // Rendering is needed so the streamer creates and enables its mesh renderers before
            // their shadow settings can be checked.
            RenderFrames(CameraAt(new Vector3(1, 1, -10)));
            MeshRenderer[] l_renderers = l_plain.gameObject.GetComponentsInChildren<MeshRenderer>().Where(p => p.enabled).ToArray();
            Assert.NotEmpty(l_renderers);
            Assert.All(l_renderers, p => Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.TwoSided, p.shadowCastingMode));
            Assert.All(l_renderers, p => Assert.False(p.receiveShadows));
        }

        [Fact]
        public void FieldsInspectorRecoloursTheStreamerByTheChosenFieldAndRange()
        {
            // 64 points on a 4 x 4 x 4 grid one unit apart.
            MakeDb("fields", Grid(4, 4, 4, 1.0f));
            PointCloudStreamer l_streamer = LoadStreamer("fields");
            // The distance field must be prepared and the file reloaded before the Fields
            // component has values to colour by.
            DistanceToFloor(l_streamer);
            Assert.True(l_streamer.LoadFile());
            var l_fields = l_streamer.GetComponent<PointCloudFields>();
            l_fields.SetReportedMaxDistance(2.5f);
            Editor l_editor = Editor.CreateEditor(l_fields);
            // The reported maximum distance is set directly and only shown by the inspector.
            Assert.Contains("Reported Max Distance: 2.5", Draw(l_editor));

            // The default inspector draws the serialized field under the same label first: the popup
            // (None, Distance: the available fields) takes the second input. The read-only reported
            // distance ignores its input.
            var l_gradient = new Gradient { colorKeys = new[] { new GradientColorKey(Color.black, 0), new GradientColorKey(Color.white, 1) } };
            // The first Field input feeds the serialized field and the second feeds the popup,
            // where index 1 is Distance. Range sets the minimum to 1 and Max Distance sets 3.
            List<string> l_drawn = Draw(l_editor, "Field", "Distance", "Field", 1, "Range", 1f, "Max Distance", 3f,
                "Color Gradient", l_gradient, "Reported Max Distance", 9f);
            // The read-only reported distance leaves its input queued, so it is cleared here.
            HostInput.Clear();
            Assert.Equal(Field.Distance, l_fields.Field);
            Assert.Equal(new[] { 1f, 3f }, new[] { l_fields.MinDistance, l_fields.MaxDistance });
            Assert.Contains("Reported Max Distance: 2.5", l_drawn);

            Camera l_camera = CameraAt(new Vector3(1.5f, 1.5f, -10f));
            RenderFrames(l_camera);
            var l_shown = Shown(l_streamer);
            Assert.Equal(64, l_shown.Count);
            // With the range 1 to 3 on z, z = 0 is below the minimum and z = 1 is at it, so both
            // give green 0. z = 3 is at the maximum and gives 255.
            Assert.Equal(new byte[] { 0, 0, 255 }, new[] { 0f, 1f, 3f }.Select(z => ColourNear(l_shown, new Vector3(2, 1, z)).g));
            // z = 2 lies halfway through the range, so green is about half of 255.
            Assert.InRange(ColourNear(l_shown, new Vector3(2, 1, 2)).g, 120, 135);

            // Popup index 0 is None, which turns recolouring off.
            Draw(l_editor, "Field", "None", "Field", 0);
            RenderFrames(l_camera);
            Color32 l_original = ColourNear(Shown(l_streamer), new Vector3(2, 1, 3));
            // With no field chosen, the points keep the colours stored in the database.
            Assert.Equal(new byte[] { 20, 10, 30 }, new[] { l_original.r, l_original.g, l_original.b });
        }

        [Fact]
        public void OctopclFieldsInspectorRecoloursTheTreeWithItsColourMap()
        {
            // LoadTree builds the tree from the grid, here 64 points.
            OctopclTree l_tree = LoadTree("ftree", Grid(4, 4, 4, 1.0f));
            DistanceToFloor(l_tree);
            var l_fields = l_tree.GetComponent<PointCloudFields>();
            l_fields.SetFieldAvailable(Field.Distance, true);
            // The tree's fields editor is asked for by type, not found through the component's
            // default editor.
            Editor l_editor = Editor.CreateEditor(l_fields, typeof(OctopclFieldsEditor));

            // Here the range labels carry a trailing space and the colour map is picked by name.
            Draw(l_editor, "Field", "Distance", "Field", 1, "Distance min ", 1f, "Distance max ", 3f, "Color Map", "GRAYSCALE");
            Assert.Equal(Field.Distance, l_fields.Field);
            Assert.Equal(COLORMAP.GRAYSCALE, l_fields.colormap);
            // Recolouring is applied to the tree meshes at once, with no render, so the vertex
            // colours can be read right away.
            ILookup<float, Color32> l_colours = TreeColours(l_tree);
            Assert.Equal(64, l_colours.Sum(p_layer => p_layer.Count()));
            // Grayscale over 1 to 3: z = 0 is clamped to the minimum and z = 1 is at it, so both
            // are black. z = 2 is mid-grey (128) and z = 3 is white.
            Assert.All(l_colours[0].Concat(l_colours[1]), p => Assert.Equal(new Color32(0, 0, 0, 255), p));
            Assert.All(l_colours[2], p => Assert.Equal(new Color32(128, 128, 128, 255), p));
            Assert.All(l_colours[3], p => Assert.Equal(new Color32(255, 255, 255, 255), p));

            Draw(l_editor, "Color Map", "GRADIENT");
            // The same midpoint on the GRADIENT map gives 128 in red only.
            Assert.All(TreeColours(l_tree)[2], p => Assert.Equal(new Color32(128, 0, 0, 255), p));

            // With the field back to None the original colours return, checked here by their blue
            // 30 on the top layer.
            Draw(l_editor, "Field", "None", "Field", 0);
            Assert.Equal(Field.None, l_fields.Field);
            Assert.All(TreeColours(l_tree)[3], p => Assert.Equal(30, p.b));
        }

        [Fact]
        public void OctopclTreeInspectorSetsTheBudgetAndTheViewCamera()
        {
            // 5 x 4 x 3 gives the 60 points the inspector reports.
            OctopclTree l_tree = LoadTree("itree", Grid(5, 4, 3, 1.0f));
            // Zero size means no node is dropped for being small on screen, so only the camera
            // decides what shows.
            l_tree.minProjectedSize = 0;
            Editor l_editor = Editor.CreateEditor(l_tree);
            List<string> l_drawn = Draw(l_editor);
            // The path shown is the source .pts file, and its label includes its own colon.
            Assert.Contains("File Path: : " + Path.Combine(Project, "Data", "itree.pts"), l_drawn);
            Assert.Contains("Point Count: : 60", l_drawn);
            Assert.Contains("Point Budget: 60", l_drawn);

            // A budget above the 60 points is clamped to 60. A smaller one such as 40 is kept.
            Draw(l_editor, "Point Budget", 500);
            Assert.Equal(60, l_tree.pointBudget);
            Draw(l_editor, "Point Budget", 40);
            Assert.Equal(40, l_tree.pointBudget);

            // The chosen view camera, not the rendering one, decides what the tree shows.
            Camera l_view = CameraAt(new Vector3(2, 1.5f, -10f));
            Assert.Contains("View Camera: : camera", Draw(l_editor, "View Camera: ", l_view));
            Assert.Same(l_view, l_tree.viewCamera);
            Camera l_away = CameraAt(new Vector3(2, 1.5f, -10f));
            l_away.transform.localRotation = Backwards;
            // Rendering from the camera facing away still leaves some meshes enabled, because
            // visibility follows the view camera.
            l_away.Render();
            Assert.Contains(l_tree.pc_gos, p_go => p_go.GetComponent<MeshRenderer>().enabled);

            // Its file gone, the inspector offers the re-import (refused: no licence) instead of the path.
            File.Delete(Path.Combine(Project, "Data", "itree.pts"));
            // With the source file deleted, the path line is replaced by a re-import button. The
            // input for it is queued and clicked in this pass.
            l_drawn = Draw(l_editor, "Re import .db file", null);
            Assert.False(HostInput.Click("Re import .db file"));
            Assert.DoesNotContain(l_drawn, p_line => p_line.StartsWith("File Path"));
        }

        [Fact]
        public void FilterInspectorSelectsAFileAndImportsItsMesh()
        {
            // 4 x 3 x 2 points half a unit apart: 24 points from the origin to (1.5, 1, 0.5).
            string l_outside = WritePts("outside.pts", Grid(4, 3, 2, 0.5f));
            // A copy under the project's Assets folder, to test how paths inside the project are
            // stored.
            string l_inside = Path.Combine(Application.dataPath, "inside.pts");
            File.Copy(WritePts("inside.pts", Grid(2, 2, 2, 1f)), l_inside, true);
            var l_filter = new GameObject("filter").AddComponent<PointCloudFilter>();
            Editor l_editor = Editor.CreateEditor(l_filter);

            // The file dialog is answered with the outside path, which is stored as given.
            string l_printed = Run(l_outside + "\n", () => Draw(l_editor, "Select file", null));
            Assert.Contains("=== Open file: Import point cloud ===", l_printed);
            Assert.Equal(l_outside, l_filter.FilePath);
            // An empty answer cancels the dialog and leaves the earlier path unchanged.
            Run("\n", () => Draw(l_editor, "Select file", null));
            Assert.Equal(l_outside, l_filter.FilePath);

            // The imported mesh; the read-only point count ignores its input.
            l_printed = Run("", () => Draw(l_editor, "import pointcloud", null, "Point Count", 5));
            HostInput.Clear();
            Assert.Contains("[Progress] import pointcloud : 100% (100%)", l_printed);
            Assert.Equal(24, l_filter.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            // The mesh bounds reach the last grid point, (3 * 0.5, 2 * 0.5, 1 * 0.5).
            Assert.Equal(new Vector3(1.5f, 1f, 0.5f), l_filter.bounds().max);
            Assert.Contains("Point Count: 24", Draw(l_editor));

            // A file inside the project is kept relative to it.
            Run(l_inside + "\n", () => Draw(l_editor, "Select file", null, "import pointcloud", null));
            Assert.Equal("Assets/inside.pts", l_filter.FilePath);
            Assert.Equal(8, l_filter.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            // The copy inside Assets is removed so it does not remain in the project.
            File.Delete(l_inside);

            // A path typed in the inspector is kept.
            Draw(l_editor, "File Path", l_outside);
            Assert.Equal(l_outside, l_filter.FilePath);
        }

        [Fact]
        public void SimpleAppearanceInspectorUpdatesTheMaterial()
        {
            // Adding a PointCloudFilter also brings a PointCloudSimpleAppearance, which this
            // inspector edits.
            var l_appearance = new GameObject("simple").AddComponent<PointCloudFilter>().GetComponent<PointCloudSimpleAppearance>();
            Editor l_editor = Editor.CreateEditor(l_appearance);
            Assert.Contains("Appearance: AdaptativeConeSplat", Draw(l_editor));

            // With Point chosen, the splat size field is no longer drawn.
            List<string> l_drawn = Draw(l_editor, "Appearance", "Point");
            Assert.Equal(Appearance.Point, l_appearance.appearance);
            Assert.DoesNotContain(l_drawn, p_line => p_line.StartsWith("Splat Size"));

            // The splat size label carries a trailing space. All three values end up on the
            // material as numbers.
            Draw(l_editor, "Appearance", "Splat", "Splat Size ", 0.75f, "Post process", "EDL");
            Material l_material = l_appearance.Material;
            Assert.Equal((int)Appearance.Splat, l_material.GetInt("_Appearance"));
            Assert.Equal(0.75f, l_material.GetFloat("_SplatSize"));
            Assert.Equal((int)PostProcess.EDL, l_material.GetInt("_PostProcess"));
        }

        [Fact]
        public void BoxRemoveAndBoxCropInspectorsRemoveVacuumAndExport()
        {
            // 1000 points, half a unit apart on each axis, so coordinates run from 0 to 4.5.
            MakeDb("boxes", Grid(10, 10, 10, 0.5f));
            PointCloudStreamer l_streamer = LoadStreamer("boxes");

            // x < 1: the first two of ten layers.
            var l_remove = l_streamer.gameObject.AddComponent<OctopclBoxRemove>();
            // The box covers x = 0 and x = 0.5, the first two of ten layers: 200 points, leaving
            // 800.
            l_remove.box.origin = new Vector3(-1, -1, -1);
            l_remove.box.top = new Vector3(0.9f, 10, 10);
            Editor l_removeEditor = Editor.CreateEditor(l_remove);
            Draw(l_removeEditor, "remove", null);
            Assert.Equal(800ul, l_streamer.pointCount);
            long l_before = new FileInfo(l_streamer.FilePath).Length;
            // Vacuuming rewrites the database without the removed points, so the file on disk gets
            // smaller.
            Draw(l_removeEditor, "vaccum", null);
            Assert.True(new FileInfo(l_streamer.FilePath).Length < l_before);

            // y < 1 of what is left, into the export path typed in the inspector.
            var l_crop = l_streamer.gameObject.AddComponent<OctopclBoxCrop>();
            // Of the 800 left, the box keeps y = 0 and y = 0.5: 8 x layers * 2 y layers * 10 z
            // layers = 160 points.
            l_crop.box.origin = new Vector3(-1, -1, -1);
            l_crop.box.top = new Vector3(10, 0.9f, 10);
            Editor l_cropEditor = Editor.CreateEditor(l_crop);
            // The default export path is the database name with _crop added, in streaming assets.
            Assert.Contains("Export Path: " + Path.Combine(Application.streamingAssetsPath, "boxes_crop.db"), Draw(l_cropEditor));
            string l_export = Path.Combine(Application.streamingAssetsPath, "boxes_part.db");
            Draw(l_cropEditor, "Export Path", l_export, "export", null);
            // The new object is still named after the default _crop name while it streams from the
            // path typed in the inspector.
            var l_cropped = GameObject.s_scene.Single(p_go => p_go.name == "boxes_crop").GetComponent<PointCloudStreamer>();
            Assert.Equal(160ul, l_cropped.pointCount);
            Assert.Equal(l_export, l_cropped.FilePath);
        }

        [Fact]
        public void CollisionInspectorsEditTheSceneAndShowOnlyTheIntersection()
        {
            MakeDb("clash", Grid(4, 4, 4, 0.5f));
            PointCloudStreamer l_streamer = LoadStreamer("clash");
            var l_scene = l_streamer.gameObject.AddComponent<PointCloudCollisionScene>();
            // A quad through the 16 points of the layer y = 0.5.
            var l_quad = new GameObject("quad");
            // The quad lies flat at y = 0.5 and spans -1 to 3 on x and z, so it covers the whole 4
            // x 4 layer of points at that height.
            l_quad.transform.position = new Vector3(0, 0.5f, 0);
            l_quad.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                vertices = new[] { new Vector3(-1, 0, -1), new Vector3(3, 0, -1), new Vector3(3, 0, 3), new Vector3(-1, 0, 3) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 }
            };
            var l_collider = l_quad.AddComponent<PointCloudMeshCollider>();
            Editor l_sceneEditor = Editor.CreateEditor(l_scene);
            // The scene inspector shows its two defaults and nothing else.
            Assert.Equal(new[] { "Resolution: 0.1", "Min Point Intersected: 2" }, Draw(l_sceneEditor));
            // Outside play mode no collision is computed, so the collider reports no intersection.
            Assert.Equal(new[] { "Intersects: False" }, Draw(Editor.CreateEditor(l_collider)));

            EditorApplication.EnterPlaymode();
            try
            {
                // The collider's inspector shows the state and takes no input.
                EditorApplication.Step();
                Editor l_colliderEditor = Editor.CreateEditor(l_collider);
                // The false typed into the read-only field is not taken. It stays queued, and the
                // next pass and the Clear below use it up.
                Assert.Equal(new[] { "Intersects: True" }, Draw(l_colliderEditor, "Intersects", false));
                Draw(l_colliderEditor);
                HostInput.Clear();
                Assert.True(l_collider.intersects);

                // 16 points on the quad: fewer than the minimum typed in the scene's inspector; then
                // a resolution reaching the layers above and below.
                Draw(l_sceneEditor, "Min Point Intersected", 17);
                EditorApplication.Step();
                Assert.Equal(new[] { "Intersects: False" }, Draw(Editor.CreateEditor(l_collider)));
                // A resolution of 0.6 reaches the layers 0.5 above and below, giving 48 points,
                // enough to intersect again.
                Draw(l_sceneEditor, "Resolution", 0.6f);
                EditorApplication.Step();
                Assert.True(l_collider.intersects);
            }
            finally
            {
                // Play mode is left in finally so a failed assertion does not leave the editor in
                // play mode.
                EditorApplication.ExitPlaymode();
            }
        }

        [Fact]
        public void SettingsPageCreatesAndSavesTheDalnedexPreferences()
        {
            const string l_path = "Assets/Dalnedex/DalnedexPreferences.asset";
            // With the folder deleted, creating the providers must write the preferences asset
            // again.
            AssetDatabase.DeleteAsset("Assets/Dalnedex");
            SettingsProvider l_page = SettingsProvider.CreateAll().Single(p => p.settingsPath == "Dalnedex");
            Assert.True(File.Exists(l_path));
            Assert.Equal(new[] { "Color In", "Color Out", "Color Handles", "Verbose" }, l_page.keywords);

            // The page is activated before drawing and deactivated in finally, the same order the
            // settings window uses.
            l_page.OnActivate("", null);
            var l_drawn = new List<string>();
            EditorGUI.Drawn = l_drawn.Add;
            HostInput.Enqueue("Color In", Color.blue);
            HostInput.Enqueue("Color Handles", Green);
            HostInput.Enqueue("Verbose", true);
            try { l_page.OnGUI(""); }
            finally
            {
                EditorGUI.Drawn = null;
                l_page.OnDeactivate();
            }
            // Color Out was given no input and keeps its white default.
            Assert.Contains("Color Out: " + Color.white, l_drawn);
            // The assets are saved before the reload below, so the values are checked as read back
            // from disk.
            AssetDatabase.SaveAssets();

            DalnedexPreferences l_saved = AssetDatabase.Reload<DalnedexPreferences>(l_path);
            Assert.Equal(new[] { Color.blue, Color.white, Green }, new[] { l_saved.ColorIn, l_saved.ColorOut, l_saved.HandleColor });
            Assert.True(l_saved.Verbose);
            // The saved asset is the same instance the static getter returns.
            Assert.Same(l_saved, DalnedexPreferences.GetDalnedexPreferences());
        }

        [Fact]
        public void DeveloperCommandsLogWhatTheirSettingsLack()
        {
            const string l_path = "Assets/Resources/OctopclSettings.asset";
            // Removing the settings asset makes Refresh take the branch that creates it.
            AssetDatabase.DeleteAsset(l_path);
            try
            {
                // Refresh creates the asset, selects it and warns. It then goes on to log the
                // checks the empty settings fail.
                string l_printed = Run("", OctopclSettings.Refresh);
                Assert.Contains("[Warning] Please edit the 'OctopclSettings' file in asset folder and set the paths of your server project", l_printed);
                var l_settings = AssetDatabase.LoadAssetAtPath<OctopclSettings>(l_path);
                Assert.NotNull(l_settings);
                Assert.Same(l_settings, Selection.activeObject);
                Assert.Contains("[Error] No XDE directory found, XDE folder should not be renamed", l_printed);
                Assert.Contains("[Error] The source and build folder of xsm MUST be provided", l_printed);

                // Once the asset exists Import gives no warning, but it still needs the source and
                // build folders.
                l_printed = Run("", OctopclSettings.Import);
                Assert.DoesNotContain("[Warning] Please edit", l_printed);
                Assert.Contains("[Error] The source and build folder of xsm MUST be provided", l_printed);
                string l_nowhere = Path.Combine(Project, "nowhere");
                // The source folder points at a directory that does not exist, while the build
                // folder exists, so only the source check fails.
                l_settings.m_serverSourceDir = l_nowhere;
                l_settings.m_serverBinDsir = Project;
                Assert.Contains("[Error] The source folder " + l_nowhere + " does not exist", Run("", OctopclSettings.Import));

                Assert.Equal("[Error] You seem to be using the raw scripts in unity. This function is not available\n", Run("", OctopclSettings.ExportShaders));
                // An empty script directory fails first. Once it is set, the destination derived
                // from the server source folder is checked and is missing.
                l_settings.m_scriptDir = "";
                Assert.Contains("[Error] The value `scriptDir` MUST be provided", Run("", OctopclSettings.ExportScripts));
                l_settings.m_scriptDir = "Resources";
                Assert.Contains("[Error] The destination folder " + l_nowhere + "src_unity/scripts/ does not exist", Run("", OctopclSettings.ExportScripts));
            }
            finally
            {
                Selection.activeObject = null;
                AssetDatabase.DeleteAsset(l_path);
            }
        }

        [Fact]
        public void AlwaysIncludedShaderIsAddedOnceAndLicenceValidationRefuses()
        {
            const string l_path = "ProjectSettings/GraphicsSettings.asset";
            // Removing the graphics settings file makes the calls below start from a fresh list.
            File.Delete(l_path);
            AssetDatabase.Refresh();
            OctopclUtilsEditor.AddAlwaysIncludedShader("Dalnedex/PointCloud");
            // The second call finds the shader already listed and adds nothing. A shader that
            // cannot be found is not added.
            OctopclUtilsEditor.AddAlwaysIncludedShader("Dalnedex/PointCloud");
            OctopclUtilsEditor.AddAlwaysIncludedShader("Dalnedex/NoSuchShader");
            string l_text = File.ReadAllText(l_path);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(l_text, "\"shader\": \"Dalnedex/PointCloud\""));
            Assert.DoesNotContain("NoSuchShader", l_text);

            bool l_ran = false;
            // The newline answers the no-licence dialog. The callback runs only after a successful
            // validation, so it stays false here.
            string l_printed = Run("\n", () => INTERACT.Editor.Core.EditorLicenseManager.Validate(() => l_ran = true));
            Assert.False(l_ran);
            Assert.Contains("=== Dialog: No license found ===\nYou have no valid INTERACT license.", l_printed);
        }

        [Fact]
        public void DistanceCropKeepsThePointsWithinTheRange()
        {
            MakeDb("dcrop", Grid(4, 4, 4, 1.0f));
            PointCloudStreamer l_streamer = LoadStreamer("dcrop");
            // The streamer is moved so the crop can be shown to copy the original's position.
            l_streamer.transform.position = new Vector3(5, 0, 0);
            // Before the distance field is prepared, the crop throws and no copy is added to the
            // scene.
            Assert.Throws<NullReferenceException>(() => PointCloudDistanceCrop.Crop(l_streamer.gameObject));
            Assert.Single(GameObject.s_scene, p_go => p_go.name == "dcrop");

            DistanceToFloor(l_streamer);
            Assert.True(l_streamer.LoadFile());
            var l_fields = l_streamer.GetComponent<PointCloudFields>();
            // Keeping distances from 1 to 2 leaves z layers 1 and 2, half of the 64 points.
            l_fields.MinDistance = 1;
            l_fields.MaxDistance = 2;
            PointCloudDistanceCrop.Crop(l_streamer.gameObject);

            // Both objects share the name dcrop, so the copy is told apart from the original by
            // reference.
            PointCloudStreamer l_cropped = GameObject.s_scene.Where(p_go => p_go.name == "dcrop")
                .Select(p_go => p_go.GetComponent<PointCloudStreamer>()).Single(p => p != l_streamer);
            Assert.Equal(Path.Combine(Application.streamingAssetsPath, "dcrop_crop.db"), l_cropped.FilePath);
            Assert.Equal(32ul, l_cropped.pointCount);
            Assert.Equal(new Vector3(5, 0, 0), l_cropped.transform.localPosition);
            // A budget above the 32 points and a zero size let every point render after
            // Initialize.
            l_cropped.PointBudget = 1000;
            l_cropped.minProjectedSize = 0;
            l_cropped.Initialize();
            // The camera's x of 6.5 is the grid centre of 1.5 plus the offset of 5.
            RenderFrames(CameraAt(new Vector3(6.5f, 1.5f, -10f)));
            var l_shown = Shown(l_cropped);
            Assert.Equal(32, l_shown.Count);
            // Every point shown lies within the kept range on z.
            Assert.All(l_shown, p => Assert.InRange(p.Key.z, 1f, 2f));
        }
    }
}
