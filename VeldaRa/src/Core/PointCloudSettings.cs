/*
 * Holds import options for one point cloud: source path, cloud type, two fixed read-only point
 * budgets, and flags for normals and bilateral filtering.
 */
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core
{
    public class PointCloudSettings
    {
        public string m_filePath;
        
        public PclType m_type;
        public readonly ulong m_pointBudget = 4000000;
        public readonly ulong m_pointBudgetMem = 8000000;
        public bool m_computeNormals = true;
        public bool m_importNormals = false;
        public bool m_bilateralFilter = false;
    }
}
