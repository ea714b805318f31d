/*
 * Runtime jobs 23-26: PointCloudStreamer streaming through the rendering camera, field colours and
 * positioning; OctopclTree and PointCloudFilter; PointCloudCrossSection; the box components.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalnedex.Runtime.Core;
using UnityEngine;
using Xunit;

namespace Dalnedex.Tests
{
    /// <summary>
    /// Tests build databases with MakeDb, open them with LoadStreamer (a large budget and no
    /// projected-size cut), drive frames with RenderFrames, and read the enabled child meshes in
    /// world space with Shown.
    /// </summary>
    public class RuntimeStreamingTests : HostedTest
    {
        [Fact]
        public void StreamerShowsEveryPointInFrontOfTheRenderingCamera()
        {
            // This is 10 x 10 x 10 points at spacing 0.5, spanning 0..4.5 on each axis, so the
            // centre is 2.25.
            var l_points = Grid(10, 10, 10, 0.5f);
            MakeDb("grid", l_points);
            PointCloudStreamer l_streamer = LoadStreamer("grid");
            Assert.Equal(1000ul, l_streamer.pointCount);
            // The 1,000,000 budget set in LoadStreamer reads back as 1000, the cloud's point
            // count.
            Assert.Equal(1000ul, l_streamer.PointBudget);

            // The camera sits 10 units in front of the grid's centre on -z and, with identity
            // rotation, looks along +z.
            RenderFrames(CameraAt(new Vector3(2.25f, 2.25f, -10f)));

            var l_shown = Shown(l_streamer);
            Assert.Equal(1000, l_shown.Count);
            // Points 0, 555 and 999 are the first corner, the interior point (5, 5, 5) in grid
            // steps, and the last corner.
            foreach (TestPoint l_point in new[] { l_points[0], l_points[555], l_points[999] })
            {
                // The nearest shown vertex must lie within 1e-4 of the point and carry its exact
                // colour.
                var l_match = l_shown.OrderBy(p => (p.Key - new Vector3(l_point.x, l_point.y, l_point.z)).magnitude).First();
                Assert.True((l_match.Key - new Vector3(l_point.x, l_point.y, l_point.z)).magnitude < 1e-4f);
                Assert.Equal(new[] { l_point.r, l_point.g, l_point.b }, new[] { l_match.Value.r, l_match.Value.g, l_match.Value.b });
            }
            // The material's _Extend value must equal the streamer's extend.
            Assert.Equal(l_streamer.extend, l_streamer.ActiveMaterial.GetFloat("_Extend"));
        }

        [Fact]
        public void StreamerShowsNothingBehindTheCameraAndCapsItsBudget()
        {
            MakeDb("behind", Grid(10, 10, 10, 0.5f));
            PointCloudStreamer l_streamer = LoadStreamer("behind");
            l_streamer.PointBudget = 300;

            var l_camera = CameraAt(new Vector3(2.25f, 2.25f, -10f));
            // Quaternion (0, 1, 0, 0) turns the camera 180 degrees about y, so it faces -z, away
            // from the grid.
            l_camera.transform.localRotation = new Quaternion(0, 1, 0, 0);
            RenderFrames(l_camera);
            Assert.Empty(Shown(l_streamer));

            l_camera.transform.localRotation = Quaternion.identity;
            RenderFrames(l_camera);
            int l_count = Shown(l_streamer).Count;
            // Facing the grid again, at least one point shows, and no more than the 300-point
            // budget.
            Assert.InRange(l_count, 1, 300);

            // A reload frees the meshes of the pooled objects with them.
            List<Mesh> l_meshes = GameObject.s_scene.Where(p_go => p_go.transform.parent == l_streamer.transform)
                .Select(p_go => p_go.GetComponent<MeshFilter>().sharedMesh).ToList();
            // Reload destroys the pooled children together with their meshes, and Unity's
            // overloaded == reports each destroyed mesh as null.
            Assert.True(l_streamer.Reload());
            Assert.All(l_meshes, p_mesh => Assert.True(p_mesh == null));
        }

        [Fact]
        public void StreamerColoursMeshesByTheDistanceField()
        {
            MakeDb("dist", Grid(4, 4, 4, 1.0f));
            PointCloudStreamer l_streamer = LoadStreamer("dist");
            // Each point's distance field becomes its z, the distance to the z = 0 triangle.
            DistanceToFloor(l_streamer);

            var l_fields = l_streamer.GetComponent<PointCloudFields>();
            // The field is reported as available once LoadFile runs after it was written.
            Assert.True(l_streamer.LoadFile());
            Assert.True(l_fields.GetFieldAvailable(Field.Distance));
            l_fields.MinDistance = 0;
            l_fields.MaxDistance = 3;
            l_fields.ColorGradient.colorKeys = new[] { new GradientColorKey(Color.black, 0), new GradientColorKey(Color.white, 1) };
            l_fields.ShowDistanceColors();
            Assert.Equal(Field.Distance, l_fields.Field);

            RenderFrames(CameraAt(new Vector3(1.5f, 1.5f, -10f)));
            var l_shown = Shown(l_streamer);
            Assert.Equal(64, l_shown.Count);
            // With distances mapped over 0..3 on a black-to-white gradient, z = 0 gives g = 0, z =
            // 3 gives about 255, and z = 1 gives one third, 255 / 3 = 85, so 80..90 allows for
            // rounding.
            Assert.Equal(0, ColourNear(l_shown, new Vector3(1, 1, 0)).g);
            Assert.InRange(ColourNear(l_shown, new Vector3(1, 1, 3)).g, 250, 255);
            Assert.InRange(ColourNear(l_shown, new Vector3(1, 1, 1)).g, 80, 90);
        }

        [Fact]
        public void CenterOriginAndAlignFloorMoveTheCloud()
        {
            // This is 3 x 3 x 3 points raised by 3 in y, so x and z span 0..2 and y spans 3..5.
            var l_points = Grid(3, 3, 3, 1.0f).Select(p => { p.y += 3; return p; }).ToList();
            MakeDb("moved", l_points);
            PointCloudStreamer l_streamer = LoadStreamer("moved");

            // The cloud's centre (1, 4, 1) moves onto the world origin, giving a position of (-1,
            // -4, -1).
            l_streamer.CenterOrigin();
            Assert.Equal(new Vector3(-1, -4, -1), l_streamer.transform.position);
            l_streamer.transform.position = new Vector3(7, 8, 9);
            // Only y changes: the lowest point at y = 3 lands on 0, so y becomes -3 while x and z
            // stay at 7 and 9.
            l_streamer.AlignFloor();
            Assert.Equal(new Vector3(7, -3, 9), l_streamer.transform.position);
        }

        [Fact]
        public void StreamerRefusesMissingDuplicateAndForeignFiles()
        {
            MakeDb("dup", Grid(2, 2, 2, 1.0f));
            LoadStreamer("dup");
            var l_second = new GameObject("dup2").AddComponent<PointCloudStreamer>();
            l_second.StreamingAssetsFilePath = "dup.db";
            // A second streamer on a file that another streamer already holds is refused.
            Assert.False(l_second.Reload());

            var l_missing = new GameObject("missing").AddComponent<PointCloudStreamer>();
            l_missing.StreamingAssetsFilePath = "nowhere.db";
            // A missing file logs a warning with its full StreamingAssets path and leaves FilePath
            // null.
            string l_printed = Run("", () => Assert.False(l_missing.Reload()));
            Assert.Contains("[Warning] Point cloud file '" + Path.Combine(Application.streamingAssetsPath, "nowhere.db") + "' not found.", l_printed);
            Assert.Null(l_missing.FilePath);

            string l_pts = WritePts("foreign.pts", Grid(2, 2, 2, 1.0f));
            var l_foreign = new GameObject("foreign").AddComponent<PointCloudStreamer>();
            l_foreign.AbsoluteFilePath = l_pts;
            // A .pts file is refused by the streamer, and the component is then no longer alive,
            // so Unity's bool conversion gives false.
            Assert.False(l_foreign.Reload());
            Assert.False(l_foreign);
        }

        [Fact]
        public void OctopclTreeImportsRendersAndSavesThroughTheExporter()
        {
            // This grid holds 5 x 4 x 3 = 60 points.
            string l_pts = WritePts("tree.pts", Grid(5, 4, 3, 1.0f));
            var l_tree = new GameObject("tree").AddComponent<OctopclTree>();
            l_tree.AbsoluteFilePath = l_pts;
            Assert.True(l_tree.Initialize());
            Assert.True(l_tree.LoadFile());
            l_tree.ImportOctree();
            Assert.Equal(60ul, l_tree.pointCount);
            // The 60 points are spread over the pc_gos meshes, whose vertex counts add up to the
            // total.
            Assert.Equal(60, l_tree.pc_gos.Sum(p_go => p_go.GetComponent<MeshFilter>().sharedMesh.vertexCount));
            // invert_YZ is on by default: the grid's 3 z layers become its height.
            Assert.Equal(2f, l_tree.pc_gos.SelectMany(p_go => p_go.GetComponent<MeshFilter>().sharedMesh.vertices
                .Select(p_vertex => p_go.transform.TransformPoint(p_vertex).y)).Max(), 3);

            // A zero minimum projected size keeps small nodes, so rendering enables at least one
            // mesh.
            l_tree.minProjectedSize = 0;
            CameraAt(new Vector3(2, 1, -10)).Render();
            Assert.Contains(l_tree.pc_gos, p_go => p_go.GetComponent<MeshRenderer>().enabled);

            string l_out = Path.Combine(Project, "Data", "tree-out.pts");
            // Pointing AbsoluteFilePath at a new file makes SaveFile write there instead of over
            // the input.
            l_tree.AbsoluteFilePath = l_out;
            l_tree.ExportAll();
            Assert.True(l_tree.SaveFile());
            // The saved PTS file opens with its point count.
            Assert.Equal("60", File.ReadLines(l_out).First().Trim());
        }

        [Fact]
        public void PointCloudFilterBuildsItsMeshInCoreAndBoxCropsIt()
        {
            // This is 24 points spanning x 0..1.5, y 0..1 and z 0..0.5, which matches the bounds
            // checked below.
            string l_pts = WritePts("filter.pts", Grid(4, 3, 2, 0.5f));
            var l_filter = new GameObject("filter").AddComponent<PointCloudFilter>();
            l_filter.AbsoluteFilePath = l_pts;
            Assert.True(l_filter.Initialize());
            Assert.True(l_filter.LoadFile());
            l_filter.ImportPointCloud();

            Assert.Equal(24, l_filter.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.Equal(new Vector3(0, 0, 0), l_filter.bounds().min);
            Assert.Equal(new Vector3(1.5f, 1f, 0.5f), l_filter.bounds().max);
            // The appearance component and the renderer share one material instance.
            Assert.Same(l_filter.GetComponent<PointCloudSimpleAppearance>().Material, l_filter.GetComponent<MeshRenderer>().sharedMaterial);

            // x < 0.6: the first two of four layers, into a new filter.
            var l_crop = l_filter.gameObject.AddComponent<OctopclBoxCrop>();
            l_crop.box.origin = new Vector3(-1, -1, -1);
            l_crop.box.top = new Vector3(0.6f, 10, 10);
            // The x layers at 0 and 0.5 fall inside the box, each with 3 x 2 = 6 points, which
            // gives 12.
            Assert.Equal(12, l_crop.Export("filter_crop").GetComponent<MeshFilter>().sharedMesh.vertexCount);
        }

        [Fact]
        public void BoxRemoveDeletesThePointsInsideAndBoxCropExportsThem()
        {
            MakeDb("box", Grid(10, 10, 10, 0.5f));
            PointCloudStreamer l_streamer = LoadStreamer("box");
            var l_remove = l_streamer.gameObject.AddComponent<OctopclBoxRemove>();
            // Adding the remove component turns on the box-selection keyword, and its box starts
            // at the streamer's origin.
            Assert.True(l_streamer.ActiveMaterial.IsKeywordEnabled("OCTOPCL_BOX_SELECTION"));
            Assert.Equal(l_streamer.origin, l_remove.box.origin);

            // x < 1: the first two of ten layers.
            l_remove.box.origin = new Vector3(-1, -1, -1);
            // The x layers at 0 and 0.5 are removed, 2 x 100 = 200 points, which leaves 800.
            l_remove.box.top = new Vector3(0.9f, 10, 10);
            l_remove.Remove();
            Assert.Equal(800ul, l_streamer.pointCount);
            long l_before = new FileInfo(l_streamer.FilePath).Length;
            // Vacuum shrinks the database file once points are gone.
            l_remove.Vacuum();
            Assert.True(new FileInfo(l_streamer.FilePath).Length < l_before);

            var l_crop = l_streamer.gameObject.AddComponent<OctopclBoxCrop>();
            // The default export path is the source name followed by "_crop.db".
            Assert.EndsWith("box_crop.db", l_crop.ExportPath);
            l_crop.box.origin = new Vector3(-1, -1, -1);
            // y < 0.9 keeps the layers at y = 0 and 0.5 from the eight remaining x layers, so 8 x
            // 2 x 10 = 160.
            l_crop.box.top = new Vector3(10, 0.9f, 10);
            GameObject l_cropped = l_crop.Export("cropped");
            Assert.Equal(160ul, l_cropped.GetComponent<PointCloudStreamer>().pointCount);
            // The cropped cloud copies the source's appearance setting.
            Assert.Equal(l_streamer.GetComponent<PointCloudAppearance>().appearance, l_cropped.GetComponent<PointCloudAppearance>().appearance);
        }

        [Fact]
        public void CrossSectionPublishesItsPlaneWhileEnabled()
        {
            var l_go = new GameObject("section");
            l_go.transform.position = new Vector3(0, 2, 0);
            l_go.AddComponent<PointCloudCrossSection>();
            // Adding the section turns cutting on immediately.
            Assert.Equal(1, Shader.GetGlobalInt("_cuttingOn"));

            // The plane is published on a host-loop step, and its values are rounded to four
            // places to absorb float error.
            HostLoop.Step();
            Vector4 l_plane = Shader.GetGlobalVector("_planeEquation");
            Assert.Equal(new[] { 0f, -1f, 0f, -2f }, new[] { l_plane.x, l_plane.y, l_plane.z, l_plane.w }.Select(p_value => (float)Math.Round(p_value, 4)));

            UnityEngine.Object.DestroyImmediate(l_go);
            // Destroying the section turns cutting off again.
            Assert.Equal(0, Shader.GetGlobalInt("_cuttingOn"));

            // Disable takes the plane away and turns cutting off.
            var l_section = new GameObject("section").AddComponent<PointCloudCrossSection>();
            // Disable runs with empty console input and its printed output discarded, and cutting
            // stays off after the next step.
            Run("", l_section.Disable);
            HostLoop.Step();
            Assert.Equal(0, Shader.GetGlobalInt("_cuttingOn"));
        }
    }
}
