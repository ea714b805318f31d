/*
 * Editor tool jobs 3-7, from behind the licence check: the Compare window (cloud to mesh, cloud to
 * cloud, refusals), Align to floor / Center origin, the Edit PointCloud box editor in the scene view
 * (handles, view raycast, toolbar crop / remove / close with vacuum, deactivation) and Check Collision
 * with the collision scene in play mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEditor.UIElements;
using UnityEngine;
using UnityEngine.UIElements;
using VeldaRa.Core.Tools;
using VeldaRa.Core.Tools.Box;
using VeldaRa.GUI;
using Xunit;

namespace Dalnedex.Tests
{
    /// <summary>
    /// Each test builds its clouds with MakeDb and LoadStreamer and drives the editor through
    /// Selection, windows, the scene view and play mode. Those that open a Compare window, turn on
    /// the box tool or enter play mode undo it in a finally block, so the next test starts with no
    /// window open, the tool off and the editor out of play mode.
    /// </summary>
    public class EditorToolsTests : HostedTest
    {
        /// <summary>
        /// Opaque mid-grey, used for every mesh made here and as the colour a collision wall must
        /// show while it touches nothing.
        /// </summary>
        private static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f, 1f);

        /// <summary>
        /// Returns the points with each one offset by (p_x, p_y, p_z); the tests use it to place a
        /// grid away from the origin before writing it to a database.
        /// </summary>
        private static List<TestPoint> Moved(List<TestPoint> p_points, float p_x, float p_y, float p_z) =>
            p_points.Select(p => { p.x += p_x; p.y += p_y; p.z += p_z; return p; }).ToList();

        /// <summary>
        /// The camera keeps its default rotation and looks along +z, so the tests place it at z =
        /// -10 in front of their clouds. It renders twenty frames before Shown reads the result,
        /// and each call leaves one more "camera" object in the scene.
        /// </summary>
        private static void Render(Vector3 p_position)
        {
            var l_camera = new GameObject("camera").AddComponent<Camera>();
            l_camera.transform.position = p_position;
            for (int i = 0; i < 20; i++)
                l_camera.Render();
        }

        /// <summary>
        /// A GameObject showing a mesh of the given quads (four corners each, in its local space).
        /// </summary>
        private static GameObject MeshObject(string p_name, Vector3 p_position, params Vector3[] p_quads)
        {
            // Vertices stay in the object's local space, so the same quad can be placed anywhere
            // through p_position.
            var l_go = new GameObject(p_name);
            l_go.transform.position = p_position;
            var l_mesh = new Mesh { vertices = p_quads };
            // Quad q uses vertices 4q to 4q+3 as the triangles (4q, 4q+1, 4q+2) and (4q, 4q+2,
            // 4q+3); for q = 1 that gives 4,5,6,4,6,7. Integer division drops any vertices beyond
            // the last full group of four.
            l_mesh.triangles = Enumerable.Range(0, p_quads.Length / 4)
                .SelectMany(q => new[] { 4 * q, 4 * q + 1, 4 * q + 2, 4 * q, 4 * q + 2, 4 * q + 3 }).ToArray();
            l_go.AddComponent<MeshFilter>().sharedMesh = l_mesh;
            // Every call makes its own Standard material, so tinting one mesh leaves the others
            // grey.
            l_go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = Grey };
            return l_go;
        }

        /// <summary>
        /// The screen text printed while the window opens comes back through p_screen. Single
        /// throws unless exactly one Compare window is open, which is why every test closes its
        /// windows in finally.
        /// </summary>
        private static CompareWindow OpenCompare(out string p_screen)
        {
            p_screen = Run("", CompareWindow.Window);
            return EditorWindow.s_open.OfType<CompareWindow>().Single();
        }

        /// <summary>
        /// The open windows are copied to an array first, because closing a window removes it from
        /// s_open and that list must not change while it is being enumerated.
        /// </summary>
        private static void CloseCompare()
        {
            foreach (CompareWindow l_window in EditorWindow.s_open.OfType<CompareWindow>().ToArray())
                Run("", l_window.Close);
        }

        /// <summary>
        /// Returns the text the window prints for its current state. The tests use it to check a
        /// field or button after an action.
        /// </summary>
        private static string Screen(EditorWindow p_window) => Run("", p_window.Print);

        [Fact]
        public void CompareWindowShowsTheCloudToMeshDistanceOnTheCloud()
        {
            // Grid(4, 4, 4, 1.0f) gives 64 points in four z layers of 16, and the cloud is then
            // moved to z = 2.
            MakeDb("scan", Grid(4, 4, 4, 1.0f));
            PointCloudStreamer l_cloud = LoadStreamer("scan");
            l_cloud.transform.position = new Vector3(0, 0, 2);
            var l_fields = l_cloud.GetComponent<PointCloudFields>();
            // With black at 0 and white at 1, a point's green channel reads distance / max * 255.
            l_fields.ColorGradient.colorKeys = new[] { new GradientColorKey(Color.black, 0), new GradientColorKey(Color.white, 1) };
            // A plane at z = -1: each point's distance is its z + 2 + 1, from 3 to 6, 16 points each.
            GameObject l_plane = MeshObject("plane", new Vector3(0, 0, -1),
                new Vector3(-20, -20, 0), new Vector3(20, -20, 0), new Vector3(20, 20, 0), new Vector3(-20, 20, 0));
            // Two objects are selected, one cloud and one plain mesh object, so the window
            // pre-fills a cloud-to-mesh comparison.
            Selection.objects = new UnityEngine.Object[] { l_cloud.gameObject, l_plane };
            try
            {
                CompareWindow l_window = OpenCompare(out string l_screen);
                // A cloud and a plain object selected: cloud-to-mesh, both fields filled.
                Assert.Contains("EnumField #compare_type \"Compare with\" = MODEL", l_screen);
                Assert.Contains("ObjectField #pcl \"Point cloud\" = scan (PointCloudStreamer)", l_screen);
                Assert.Contains("ObjectField = plane (GameObject)", l_screen);
                Assert.Contains("FloatField #gridsize \"Grid size\" = 0.1", l_screen);
                Assert.Contains("Button #compute \"Compute\"\n", l_screen);

                // Click returns whether the button accepted the click. A disabled button returns
                // false, as the refusal test shows.
                string l_output = Run("", () => Assert.True(l_window.rootVisualElement.Q<Button>("compute").Click()));
                // Mean (3 + 4 + 5 + 6) / 4 = 4.5. Each distance holds 16 points, so the population
                // variance is (2.25 + 0.25 + 0.25 + 2.25) / 4 = 1.25.
                Assert.Contains("[Log] Distance min:3, distance max:6, mean:4.5, variance:1.25", l_output);
                Assert.Contains("=== Compare closed ===", l_output);
                Assert.Empty(EditorWindow.s_open.OfType<CompareWindow>());
                Assert.Equal(Field.Distance, l_fields.Field);
                Assert.True(l_fields.GetFieldAvailable(Field.Distance));
                // The colour range runs from 0, not from the smallest distance of 3, up to the
                // largest distance, 6.
                Assert.Equal(new[] { 0f, 6f }, new[] { l_fields.MinDistance, l_fields.MaxDistance });
                Assert.Same(l_cloud.gameObject, Selection.activeGameObject);

                // The camera is centred on the grid's x and y span of 0 to 3, so all 64 points are
                // in view.
                Render(new Vector3(1.5f, 1.5f, -10));
                var l_shown = Shown(l_cloud);
                Assert.Equal(64, l_shown.Count);
                // Grey by distance over 0..6: z = 0 -> 3 m, half; z = 3 -> 6 m, white.
                foreach (var l_point in l_shown)
                    Assert.InRange(l_point.Value.g, (l_point.Key.z + 1) / 6 * 255 - 2, (l_point.Key.z + 1) / 6 * 255 + 1);
            }
            finally
            {
                CloseCompare();
            }
        }

        [Fact]
        public void CompareWindowShowsTheCloudToCloudDistanceOnTheSecondCloud()
        {
            // The floor is a single 3x3 layer of 9 points. The block is three such layers.
            MakeDb("floor", Grid(3, 3, 1, 1.0f));
            MakeDb("block", Grid(3, 3, 3, 1.0f));
            PointCloudStreamer l_floor = LoadStreamer("floor");
            PointCloudStreamer l_block = LoadStreamer("block");
            // Posed, the floor lies at z = -0.5 and the block's layers at 0.5, 1.5 and 2.5: 1, 2 and 3 m away.
            l_floor.transform.position = new Vector3(0, 0, -0.5f);
            l_block.transform.position = new Vector3(0, 0, 0.5f);
            // Both selected objects are clouds, so the window switches to cloud-to-cloud with the
            // floor first and the block second.
            Selection.objects = new UnityEngine.Object[] { l_floor.gameObject, l_block.gameObject };
            try
            {
                CompareWindow l_window = OpenCompare(out string l_screen);
                Assert.Contains("EnumField #compare_type \"Compare with\" = POINT_CLOUD", l_screen);
                Assert.Contains("ObjectField #pcl \"Point cloud\" = floor (PointCloudStreamer)", l_screen);
                Assert.Contains("ObjectField = block (PointCloudStreamer)", l_screen);

                string l_output = Run("", () => Assert.True(l_window.rootVisualElement.Q<Button>("compute").Click()));
                // Nine block points sit at each distance 1, 2 and 3, so the mean is 2 and the
                // population variance is (1 + 0 + 1) / 3.
                Assert.Contains("[Log] Distance min:1, distance max:3, mean:2, variance:0.6666667", l_output);
                Assert.Contains("=== Compare closed ===", l_output);
                // The distance field goes on the second cloud only; the floor is checked below to
                // have no field and no distance available.
                Assert.Equal(Field.Distance, l_block.GetComponent<PointCloudFields>().Field);
                Assert.True(l_block.GetComponent<PointCloudFields>().GetFieldAvailable(Field.Distance));
                Assert.Equal(Field.None, l_floor.GetComponent<PointCloudFields>().Field);
                Assert.False(l_floor.GetComponent<PointCloudFields>().GetFieldAvailable(Field.Distance));
            }
            finally
            {
                CloseCompare();
            }
        }

        [Fact]
        public void CompareWindowRefusesTheSameCloudAndAMissingObject()
        {
            MakeDb("solo", Grid(2, 2, 2, 1.0f));
            PointCloudStreamer l_cloud = LoadStreamer("solo");
            var l_fields = l_cloud.GetComponent<PointCloudFields>();
            Selection.activeGameObject = l_cloud.gameObject;
            try
            {
                // One object selected: nothing is filled in and Compute stays disabled.
                CompareWindow l_window = OpenCompare(out string l_screen);
                VisualElement l_root = l_window.rootVisualElement;
                var l_compute = l_root.Q<Button>("compute");
                // A cloud that was merely the active selection is not put into the Point cloud
                // field.
                Assert.Contains("ObjectField #pcl \"Point cloud\" = None (OctopclAbstractTree)", l_screen);
                Assert.Contains("Button #compute \"Compute\" [disabled]", l_screen);
                Assert.False(l_compute.Click());

                // The same cloud twice: a dialog, and the window stays open.
                var l_second = l_root.Q<VisualElement>("mesh").Q<ObjectField>();
                l_root.Q<ObjectField>("pcl").value = l_cloud.gameObject;
                l_second.value = l_cloud.gameObject;
                // Tests that expect a dialog pass "\n" as Run's first argument; the others pass an
                // empty string.
                string l_output = Run("\n", () => Assert.True(l_compute.Click()));
                Assert.Contains("=== Dialog: Compare Error ===\nCannot compare a point cloud to itself.", l_output);
                Assert.DoesNotContain("closed", l_output);
                Assert.Contains(l_window, EditorWindow.s_open);

                // A mesh object picked, then deleted from the scene: the error is logged, Compute disabled.
                var l_type = l_root.Q<EnumField>("compare_type");
                // The enum type is read from the field's current value, so the test can switch to
                // MODEL by name without naming that type.
                l_type.value = (Enum)Enum.Parse(l_type.value.GetType(), "MODEL");
                GameObject l_mesh = MeshObject("gone", Vector3.zero,
                    new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0));
                l_second.value = l_mesh;
                // After DestroyImmediate, the field still holds a reference that Unity's
                // overloaded == treats as null. That leads to the null error below.
                UnityEngine.Object.DestroyImmediate(l_mesh);
                l_output = Run("", () => Assert.True(l_compute.Click()));
                Assert.Contains("[Error] ComputeDistance(). Mesh or point cloud can't be null.", l_output);
                Assert.Contains("Button #compute \"Compute\" [disabled]", Screen(l_window));
                // After this failed compute, the cloud still has no distance field.
                Assert.Equal(Field.None, l_fields.Field);
                Assert.False(l_fields.GetFieldAvailable(Field.Distance));
            }
            finally
            {
                CloseCompare();
            }
        }

        [Fact]
        public void AlignFloorAndCenterOriginMoveOnlyTheSelectedStreamers()
        {
            // Grid(3, 3, 3, 1.0f) spans 0 to 2 on each axis, so shifting it by (2, 3, 4) gives the
            // bounds noted.
            MakeDb("raised", Moved(Grid(3, 3, 3, 1.0f), 2, 3, 4));   // bounds (2,3,4)-(4,5,6)
            MakeDb("sunk", Moved(Grid(5, 2, 1, 1.0f), 0, -2, 0));    // bounds (0,-2,0)-(4,-1,0)
            PointCloudStreamer l_raised = LoadStreamer("raised");
            PointCloudStreamer l_sunk = LoadStreamer("sunk");
            var l_other = new GameObject("other");
            l_raised.transform.position = new Vector3(7, 8, 9);
            l_other.transform.position = new Vector3(1, 1, 1);

            // The selection mixes two streamers with a plain object, to show that only streamers
            // are moved.
            Selection.objects = new UnityEngine.Object[] { l_raised.gameObject, l_other, l_sunk.gameObject };
            Assert.True(PointCloudPositionTools.AlignFloor());
            // The floor is y = 0: the lowest local y is 3, so the position's y becomes -3 while x
            // and z stay as they were. The sunk cloud's lowest y is -2, so it moves up to 2.
            Assert.Equal(new Vector3(7, -3, 9), l_raised.transform.position);
            Assert.Equal(new Vector3(0, 2, 0), l_sunk.transform.position);
            Assert.True(PointCloudPositionTools.CenterOrigin());
            // The bounds centre goes to the world origin on all three axes, whatever alignment
            // came before. The raised centre (3, 4, 5) gives (-3, -4, -5), and the sunk centre (2,
            // -1.5, 0) gives (-2, 1.5, 0).
            Assert.Equal(new Vector3(-3, -4, -5), l_raised.transform.position);
            Assert.Equal(new Vector3(-2, 1.5f, 0), l_sunk.transform.position);
            Assert.Equal(new Vector3(1, 1, 1), l_other.transform.position);

            // No streamer selected: both refuse (the menu then shows its not-found dialog) and nothing moves.
            foreach (UnityEngine.Object[] l_selection in new[] { new UnityEngine.Object[] { l_other }, new UnityEngine.Object[0] })
            {
                Selection.objects = l_selection;
                Assert.False(PointCloudPositionTools.AlignFloor());
                Assert.False(PointCloudPositionTools.CenterOrigin());
            }
            Assert.Equal(new Vector3(-3, -4, -5), l_raised.transform.position);
            Assert.Equal(new Vector3(1, 1, 1), l_other.transform.position);
        }

        [Fact]
        public void BoxEditorCropsRemovesAndVacuumsFromTheSceneViewToolbar()
        {
            // The grid is 1000 points at 0.5 m spacing, spanning 0 to 4.5 on each axis. l_db keeps
            // the file path for the size check at close.
            string l_db = MakeDb("edit", Grid(10, 10, 10, 0.5f));
            PointCloudStreamer l_cloud = LoadStreamer("edit");
            Material l_material = l_cloud.GetComponent<PointCloudAppearance>().Material;
            SceneView l_view = SceneView.lastActiveSceneView;
            Selection.activeGameObject = l_cloud.gameObject;
            try
            {
                PointCloudTools.Activate();
                // From here on, the cloud's extent is 4.5 on each axis, and the view is expected
                // to centre on it at 2.25.
                Vector3 l_size = l_cloud.top - l_cloud.origin;
                Assert.Equal(Tool.None, UnityEditor.Tools.current);
                Assert.True(l_material.IsKeywordEnabled("OCTOPCL_BOX_SELECTION"));
                Assert.Equal(l_cloud.origin + l_size * 0.5f, l_view.pivot);

                // Handles: the box to (1.5, 1.5, 1.5), each pair of scale sliders pulled out to 2.4 m:
                // it holds x, y and z from 0.5 to 2.5, 125 points.
                Vector3 l_pull = (Vector3.one * 2.4f - l_size * 0.25f) * 0.5f;
                // Queued values are consumed in order by the handles drawn in the next SceneGui
                // pass: the position handle first, then the slider pairs for x, y and z.
                HostInput.Enqueue("PositionHandle", new Vector3(1.5f, 1.5f, 1.5f));
                foreach (float l_move in new[] { l_pull.x, l_pull.x, l_pull.y, l_pull.y, l_pull.z, l_pull.z })
                    HostInput.Enqueue("Slider", l_move);
                l_view.SceneGui(null);
                // The box reaches the material as the _BoxWorld matrix, so its centre and size are
                // read back from the translation and scale.
                Matrix4x4 l_box = l_material.GetMatrix("_BoxWorld");
                Assert.Equal(new Vector3(1.5f, 1.5f, 1.5f), TransformUtils.translation(l_box), new Vector3Near());
                Assert.Equal(new Vector3(2.4f, 2.4f, 2.4f), TransformUtils.scale(l_box), new Vector3Near());

                // A click (down, up) on the box: the ray through the view's centre meets its +x face at
                // (2.7, 1.5, 1.5 - 1.2 * 0.3) and the view turns to face it.
                l_view.LookAt(new Vector3(1.5f, 1.5f, 1.5f), Quaternion.LookRotation(new Vector3(-1, 0, 0.3f)), 10f);
                var l_centre = new Vector2(l_view.camera.pixelWidth / 2f, l_view.camera.pixelHeight / 2f);
                // The click is a MouseDown and a MouseUp at the same pixel, the centre of the
                // view's camera.
                l_view.SceneGui(new Event { type = EventType.MouseDown, mousePosition = l_centre });
                l_view.SceneGui(new Event { type = EventType.MouseUp, mousePosition = l_centre });
                Assert.Equal(new Vector3(2.7f, 1.5f, 1.14f), l_view.pivot, new Vector3Near());
                Assert.Equal(new Vector3(-1, 0, 0), l_view.rotation * Vector3.forward, new Vector3Near());
                Assert.True(l_view.orthographic);

                // Crop: a new _crop_<time>.db and object holding exactly the points inside.
                string l_output = Run("", () =>
                {
                    HostInput.Enqueue("CopyIcon", null);
                    l_view.SceneGui(null);
                });
                // The crop's file name starts with the source cloud's name, and that prefix is how
                // its streamer is found among the others.
                var l_crop = UnityEngine.Object.FindObjectsOfType<PointCloudStreamer>().Single(p => p.name.StartsWith("edit_crop_"));
                Assert.Matches(@"edit_crop_\d{8}_\d{6}\.db$", l_crop.FilePath);
                Assert.Contains("[Log] [PointCloud] edit successfully cropped. New database created in ", l_output);
                Assert.Equal(125ul, l_crop.pointCount);
                // A budget of 1000 and a zero minimum projected size come before rendering,
                // because the comparison below expects every one of the 125 cropped points among
                // those shown.
                l_crop.PointBudget = 1000;
                l_crop.minProjectedSize = 0;
                Render(new Vector3(2.25f, 2.25f, -10));
                var l_inside = Grid(10, 10, 10, 0.5f).Select(p => new Vector3(p.x, p.y, p.z))
                    .Where(p => p.x > 0.3f && p.x < 2.7f && p.y > 0.3f && p.y < 2.7f && p.z > 0.3f && p.z < 2.7f).ToList();
                // Rounded, sorted strings make the comparison ignore order and float noise.
                Assert.Equal(Sorted(l_inside), Sorted(Shown(l_crop).Select(p => p.Key)));

                // Remove: those points leave the cloud's .db.
                HostInput.Enqueue("CutIcon", null);
                l_view.SceneGui(null);
                Assert.Equal(875ul, l_cloud.pointCount);
                Render(new Vector3(2.25f, 2.25f, -10));
                var l_left = Shown(l_cloud).Select(p => p.Key).ToList();
                Assert.Equal(875, l_left.Count);
                // No remaining point lies within 1e-4 of a removed one.
                Assert.DoesNotContain(l_left, p => l_inside.Any(q => (q - p).magnitude < 1e-4f));

                // Close after a removal: vacuum (the file shrinks), then the tool is off.
                long l_before = new FileInfo(l_db).Length;
                l_output = Run("", () =>
                {
                    HostInput.Enqueue("CloseIcon", null);
                    l_view.SceneGui(null);
                });
                Assert.Contains("[Progress] [Point Cloud Toolbox]: Reorganizing point cloud database", l_output);
                Assert.True(new FileInfo(l_db).Length < l_before);
                Assert.Equal(Tool.Move, UnityEditor.Tools.current);
                Assert.False(l_material.IsKeywordEnabled("OCTOPCL_BOX_SELECTION"));
            }
            finally
            {
                // Deactivate and Clear run even after a failed assertion, so the tool and leftover
                // queued handle values do not carry into the next test.
                PointCloudTools.Deactivate();
                HostInput.Clear();
            }
        }

        [Fact]
        public void BoxEditorFollowsTheSelectionAndStopsOnDeselectSaveAndClose()
        {
            MakeDb("first", Grid(2, 2, 2, 1.0f));
            // The second cloud is the same eight-point cube moved 5 m along x, so its centre
            // differs from the first cloud's.
            MakeDb("second", Moved(Grid(2, 2, 2, 1.0f), 5, 0, 0));
            PointCloudStreamer l_first = LoadStreamer("first");
            PointCloudStreamer l_second = LoadStreamer("second");
            Material l_firstMaterial = l_first.GetComponent<PointCloudAppearance>().Material;
            Material l_secondMaterial = l_second.GetComponent<PointCloudAppearance>().Material;
            SceneView l_view = SceneView.lastActiveSceneView;
            Selection.activeGameObject = l_first.gameObject;
            try
            {
                PointCloudTools.Activate();
                Assert.True(l_firstMaterial.IsKeywordEnabled("OCTOPCL_BOX_SELECTION"));

                // Another cloud selected: the box moves to it.
                Selection.activeGameObject = l_second.gameObject;
                // The box keyword moves from one cloud's material to the other's when the
                // selection changes.
                Assert.False(l_firstMaterial.IsKeywordEnabled("OCTOPCL_BOX_SELECTION"));
                Assert.True(l_secondMaterial.IsKeywordEnabled("OCTOPCL_BOX_SELECTION"));
                Assert.Equal((l_second.origin + l_second.top) * 0.5f, l_view.pivot);
                Assert.Equal(Tool.None, UnityEditor.Tools.current);

                // Nothing selected: the tool stops and selects its cloud again.
                Selection.activeGameObject = null;
                Assert.Equal(Tool.Move, UnityEditor.Tools.current);
                Assert.False(l_secondMaterial.IsKeywordEnabled("OCTOPCL_BOX_SELECTION"));
                // Deselecting stops the tool and selects the cloud it was editing again.
                Assert.Same(l_second.gameObject, Selection.activeGameObject);

                // Saving or closing the scene stops it too; scene passes then move nothing.
                foreach (Action l_sceneEvent in new Action[] { EditorSceneManager.RaiseSceneSaved, () => EditorSceneManager.RaiseSceneClosing(false) })
                {
                    PointCloudTools.Activate();
                    Assert.True(l_secondMaterial.IsKeywordEnabled("OCTOPCL_BOX_SELECTION"));
                    // The matrix is recorded before the event. Handle input queued after it must
                    // leave the matrix unchanged.
                    Matrix4x4 l_box = l_secondMaterial.GetMatrix("_BoxWorld");
                    l_sceneEvent();
                    Assert.Equal(Tool.Move, UnityEditor.Tools.current);
                    Assert.False(l_secondMaterial.IsKeywordEnabled("OCTOPCL_BOX_SELECTION"));
                    HostInput.Enqueue("PositionHandle", new Vector3(9, 9, 9));
                    l_view.SceneGui(null);
                    // The handle value is cleared here in case no handle consumed it, so it cannot
                    // reach the next iteration.
                    HostInput.Clear();
                    Assert.Equal(l_box, l_secondMaterial.GetMatrix("_BoxWorld"));
                }

                // No cloud in the scene: a dialog, and the tool stays off.
                UnityEngine.Object.DestroyImmediate(l_first.gameObject);
                UnityEngine.Object.DestroyImmediate(l_second.gameObject);
                // With both clouds destroyed, Activate finds no cloud, and its dialog is answered
                // through the "\n" input.
                string l_output = Run("\n", PointCloudTools.Activate);
                Assert.Contains("=== Dialog: [Point Cloud Toolbox] ===\nNo point cloud found in the scene.", l_output);
                Assert.Equal(Tool.Move, UnityEditor.Tools.current);
            }
            finally
            {
                PointCloudTools.Deactivate();
                HostInput.Clear();
            }
        }

        [Fact]
        public void CheckCollisionTintsAMeshWhileItTouchesTheCloud()
        {
            // Grid(5, 5, 5, 0.5f) has layers at x = 0, 0.5, 1, 1.5 and 2, each of 25 points.
            MakeDb("site", Grid(5, 5, 5, 0.5f));
            PointCloudStreamer l_cloud = LoadStreamer("site");
            // A wall in the plane x = 0 of its object, 10 m away at first.
            GameObject l_wall = MeshObject("wall", new Vector3(10, 0, 0),
                new Vector3(0, -5, -5), new Vector3(0, 5, -5), new Vector3(0, 5, 5), new Vector3(0, -5, 5));
            var l_collider = l_wall.AddComponent<PointCloudMeshCollider>();
            var l_tint = l_wall.AddComponent<MeshColliderRenderer>();
            // The tint renderer is linked to this collider and paints red while the collider
            // reports an intersection.
            l_tint.meshCollider = l_collider;
            l_tint.color = new Color32(255, 0, 0, 255);

            // The menu item refuses no selection and a non-cloud, then adds the scene to the cloud once.
            Selection.activeGameObject = null;
            string l_output = Run("", () => EditorApplication.ExecuteMenuItem("GameObject/Dalnedex/Check Collision"));
            Assert.Contains("[Warning] Please first select a point cloud to edit.", l_output);
            Selection.activeGameObject = l_wall;
            l_output = Run("", () => EditorApplication.ExecuteMenuItem("GameObject/Dalnedex/Check Collision"));
            Assert.Contains("[Warning] GameObject is not a point cloud.", l_output);
            Assert.Null(l_wall.GetComponent<PointCloudCollisionScene>());
            Selection.activeGameObject = l_cloud.gameObject;
            // The menu item runs twice on the cloud, yet only one collision scene ends up among
            // its children.
            Run("", () => EditorApplication.ExecuteMenuItem("GameObject/Dalnedex/Check Collision"));
            Run("", () => EditorApplication.ExecuteMenuItem("GameObject/Dalnedex/Check Collision"));
            Assert.Single(l_cloud.gameObject.GetComponentsInChildren<PointCloudCollisionScene>());

            EditorApplication.EnterPlaymode();
            try
            {
                // Each Step advances play mode by one frame. The wall's state is read after that
                // frame.
                EditorApplication.Step();
                // Renderer.material returns the wall's own material instance, which is where the
                // tint is written.
                Material l_material = l_wall.GetComponent<Renderer>().material;
                Assert.False(l_collider.intersects);
                Assert.Equal((Color32)Grey, (Color32)l_material.color);

                // Through the cloud's x = 1 layer (25 points on it): intersected, tinted.
                l_wall.transform.position = new Vector3(1, 0, 0);
                EditorApplication.Step();
                Assert.True(l_collider.intersects);
                Assert.Equal(new Color32(255, 0, 0, 255), (Color32)l_material.color);

                // 0.25 m from the nearest layer, beyond the 0.1 m resolution: clear again.
                l_wall.transform.position = new Vector3(1.25f, 0, 0);
                EditorApplication.Step();
                Assert.False(l_collider.intersects);
                Assert.Equal((Color32)Grey, (Color32)l_material.color);

                // Disabled and enabled again, the tint still follows the collider.
                l_tint.enabled = false;
                l_tint.enabled = true;
                // The wall is moved back onto the x = 1 layer, so red must return after the
                // re-enable.
                l_wall.transform.position = new Vector3(1, 0, 0);
                EditorApplication.Step();
                Assert.Equal(new Color32(255, 0, 0, 255), (Color32)l_material.color);
            }
            finally
            {
                // Play mode is left even if an assertion fails, so later tests run in edit mode.
                EditorApplication.ExitPlaymode();
            }
        }

        [Fact]
        public void BoxSelectionsFollowTheirCloudAndRemoveFromInCoreClouds()
        {
            // A box enabled again after its cloud moved is at once where Position says.
            MakeDb("follow", Grid(2, 2, 2, 1.0f));
            PointCloudStreamer l_cloud = LoadStreamer("follow");
            // Clear comes before the cloud moves, and Enable after. The assertion checks that
            // Enable itself brings _BoxWorld up to date.
            var l_edition = new BoxEdition(l_cloud);
            l_edition.Clear();
            l_cloud.transform.position += new Vector3(0, 3, 0);
            l_edition.Enable();
            Matrix4x4 l_world = l_cloud.GetComponent<PointCloudAppearance>().Material.GetMatrix("_BoxWorld");
            Assert.Equal(l_edition.Position, TransformUtils.translation(l_world), new Vector3Near());

            // The layers x = 0 and x = 1 of a 4x2x2 grid leave an in-core filter and an octree tree.
            OctopclTree l_tree = LoadTree("incore", Grid(4, 2, 2, 1.0f));
            var l_filter = new GameObject("filter").AddComponent<PointCloudFilter>();
            l_filter.AbsoluteFilePath = l_tree.FilePath;
            // The && skips LoadFile if Initialize fails, and the assertion fails either way.
            Assert.True(l_filter.Initialize() && l_filter.LoadFile());
            l_filter.ImportPointCloud();
            // The same removal runs on the in-core filter and on the octree tree.
            foreach (OctopclAbstractTree l_pcl in new OctopclAbstractTree[] { l_filter, l_tree })
            {
                var l_remove = new BoxRemove(l_pcl);
                // The local box spans -0.5 to 0.5, so the world matrix's scale gives the box's
                // size.
                l_remove.BoxSelection.Box.Origin = -Vector3.one * 0.5f;
                l_remove.BoxSelection.Box.Top = Vector3.one * 0.5f;
                Matrix4x4 l_box = Matrix4x4.identity;
                // Centred at 0.5 with scale 1.8, the box covers x from -0.4 to 1.4, which holds
                // layers 0 and 1. A scale of 4 covers y and z from -1.5 to 2.5, which holds every
                // point. That removes 8 of the 16 points.
                l_box.SetTRS(new Vector3(0.5f, 0.5f, 0.5f), Quaternion.identity, new Vector3(1.8f, 4, 4));
                l_remove.BoxSelection.Box.PosWorld = l_box;
                l_remove.Remove();
                Assert.Equal(8ul, l_pcl.pointCount);
            }
        }

        /// <summary>
        /// Rounding to three decimals makes 0.49999 and 0.5 both print as "0.5", so near-equal
        /// points compare equal as strings.
        /// </summary>
        private static List<string> Sorted(IEnumerable<Vector3> p_points) =>
            p_points.Select(p => $"{Math.Round(p.x, 3)} {Math.Round(p.y, 3)} {Math.Round(p.z, 3)}").OrderBy(p => p).ToList();

        /// <summary>
        /// Two vectors count as equal when they are less than 1e-3 apart.
        /// </summary>
        private class Vector3Near : IEqualityComparer<Vector3>
        {
            public bool Equals(Vector3 p_a, Vector3 p_b) => (p_a - p_b).magnitude < 1e-3f;
            /// <summary>
            /// Nearby vectors can compare equal, so a constant hash is the way to keep equal values
            /// hashing alike.
            /// </summary>
            public int GetHashCode(Vector3 p_v) => 0;
        }
    }
}
