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
    }
}
