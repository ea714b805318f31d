/*
 * Test host: lays out one fresh Unity project folder for the run (as the example does), makes it the
 * working directory, empties the scene before each test and writes small point files whose values
 * the tests check. Tests run one at a time: the project folder and the scene are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dalnedex.Runtime.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalnedex.Tests
{
    public struct TestPoint
    {
        public float x, y, z;
        public byte r, g, b;
    }

    public abstract class HostedTest
    {
        private static string s_project;

        protected HostedTest()
        {
            if (s_project == null)
            {
                s_project = Path.Combine(Path.GetTempPath(), "dalnedex-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(s_project, "Assets", "StreamingAssets"));
                Directory.CreateDirectory(Path.Combine(s_project, "Data"));
                Dalnedex.Example.Program.Open(s_project);
            }
            Directory.SetCurrentDirectory(s_project);
            foreach (GameObject l_go in GameObject.s_scene.Where(p_go => p_go.transform.parent == null).ToArray())
                UnityEngine.Object.DestroyImmediate(l_go);
            HostInput.Clear();
        }

        protected static string Project => s_project;

        /// <summary>
        /// Stores each point's distance to the plane z = 0 (its z) as the cloud's distance field.
        /// </summary>
        protected static void DistanceToFloor(OctopclAbstractTree p_cloud)
        {
            IntPtr l_tool = Cloud2MeshTool.create_manager();
            Vector3[] l_vertices = { new Vector3(-10, -10, 0), new Vector3(10, -10, 0), new Vector3(0, 10, 0) };
            var l_vertexPin = GCHandle.Alloc(l_vertices, GCHandleType.Pinned);
            var l_trianglePin = GCHandle.Alloc(new[] { 0, 1, 2 }, GCHandleType.Pinned);
            Cloud2MeshTool.add_mesh(l_tool, 3, l_vertexPin.AddrOfPinnedObject(), IntPtr.Zero, 1, l_trianglePin.AddrOfPinnedObject(),
                0, 0, 0, 0, 0, 0, 1, 1, 1, 1);
            l_vertexPin.Free();
            l_trianglePin.Free();
            Cloud2MeshTool.setOctreeServer(l_tool, p_cloud.Manager);
            Cloud2MeshTool.init(l_tool, 0.1f);
            Cloud2MeshTool.distance(l_tool, p_cloud.Manager, false, 0, 0, 0, 0, 0, 0, 1);
        }


        /// <summary>
        /// Runs p_action with p_answers as the terminal's input (one line per dialog or file panel)
        /// and returns what it printed.
        /// </summary>
        protected static string Run(string p_answers, Action p_action)
        {
            TextWriter l_out = Console.Out;
            TextReader l_in = Console.In;
            var l_printed = new StringWriter();
            Console.SetOut(l_printed);
            Console.SetIn(new StringReader(p_answers));
            try { p_action(); }
            finally
            {
                Console.SetOut(l_out);
                Console.SetIn(l_in);
            }
            return l_printed.ToString();
        }

        /// <summary>
        /// nx*ny*nz points on a grid with the given spacing, coloured by their grid position.
        /// </summary>
        protected static List<TestPoint> Grid(int p_nx, int p_ny, int p_nz, float p_spacing)
        {
            var l_points = new List<TestPoint>();
            for (int i = 0; i < p_nx; i++)
                for (int j = 0; j < p_ny; j++)
                    for (int k = 0; k < p_nz; k++)
                        l_points.Add(new TestPoint
                        {
                            x = i * p_spacing, y = j * p_spacing, z = k * p_spacing,
                            r = (byte)(10 * i), g = (byte)(10 * j), b = (byte)(10 * k)
                        });
            return l_points;
        }

        /// <summary>
        /// Writes a PTS file (count, then x y z intensity r g b) into the project's Data folder.
        /// </summary>
        protected static string WritePts(string p_name, IList<TestPoint> p_points)
        {
            string l_path = Path.Combine(s_project, "Data", p_name);
            var l_lines = new List<string> { p_points.Count.ToString() };
            l_lines.AddRange(p_points.Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} 0 {3} {4} {5}",
                p.x, p.y, p.z, p.r, p.g, p.b)));
            File.WriteAllLines(l_path, l_lines);
            return l_path;
        }

        /// <summary>
        /// Makes Assets/StreamingAssets/<name>.db from the points through the runtime's importer.
        /// </summary>
        protected static string MakeDb(string p_name, IList<TestPoint> p_points)
        {
            string l_pts = WritePts(p_name + ".pts", p_points);
            IntPtr l_importer = Importer.CreateOctreeDB();
            Importer.CreateDBFilePath(l_importer, l_pts, "Assets/StreamingAssets/" + p_name + ".db");
            Importer.Delete(l_importer);
            return Path.Combine(Application.streamingAssetsPath, p_name + ".db");
        }

        /// <summary>
        /// An in-core octree of the points, in their own coordinates.
        /// </summary>
        protected static OctopclTree LoadTree(string p_name, List<TestPoint> p_points)
        {
            var l_tree = new GameObject(p_name).AddComponent<OctopclTree>();
            l_tree.AbsoluteFilePath = WritePts(p_name + ".pts", p_points);
            l_tree.invert_YZ = false;
            Assert.True(l_tree.Initialize());
            Assert.True(l_tree.LoadFile());
            l_tree.ImportOctree();
            return l_tree;
        }

        /// <summary>
        /// A streamer on <name>.db, loaded and initialised, showing every point it is given.
        /// </summary>
        protected static PointCloudStreamer LoadStreamer(string p_name)
        {
            var l_streamer = new GameObject(p_name).AddComponent<PointCloudStreamer>();
            l_streamer.StreamingAssetsFilePath = p_name + ".db";
            l_streamer.PointBudget = 1000000;
            l_streamer.minProjectedSize = 0;
            Assert.True(l_streamer.Reload());
            Assert.True(l_streamer.LoadFile());
            l_streamer.Initialize();
            return l_streamer;
        }

        /// <summary>
        /// Vertices (in world space) and colours of the streamer's shown meshes.
        /// </summary>
        protected static List<KeyValuePair<Vector3, Color32>> Shown(Component p_cloud)
        {
            var l_shown = new List<KeyValuePair<Vector3, Color32>>();
            foreach (GameObject l_go in GameObject.s_scene.Where(p_go => p_go.transform.parent == p_cloud.transform))
            {
                if (!l_go.GetComponent<MeshRenderer>().enabled) continue;
                Mesh l_mesh = l_go.GetComponent<MeshFilter>().sharedMesh;
                Color32[] l_colors = l_mesh.colors32;
                Vector3[] l_vertices = l_mesh.vertices;
                for (int i = 0; i < l_vertices.Length; i++)
                    l_shown.Add(new KeyValuePair<Vector3, Color32>(l_go.transform.TransformPoint(l_vertices[i]), l_colors[i]));
            }
            return l_shown;
        }

        /// <summary>
        /// Renders a few frames: each build adds at most downstreamChunk new nodes.
        /// </summary>
        protected static void RenderFrames(Camera p_camera)
        {
            for (int i = 0; i < 20; i++)
                p_camera.Render();
        }

        /// <summary>
        /// Colour of the shown point nearest to p_point.
        /// </summary>
        protected static Color32 ColourNear(List<KeyValuePair<Vector3, Color32>> p_shown, Vector3 p_point) =>
            p_shown.OrderBy(p => (p.Key - p_point).magnitude).First().Value;

        protected static Camera CameraAt(Vector3 p_position)
        {
            var l_camera = new GameObject("camera").AddComponent<Camera>();
            l_camera.transform.position = p_position;
            return l_camera;
        }
    }
}
