using UnityEngine;
using UnityEditor;

namespace VeldaRa.Core
{
    public class PointCloudSettings
    {
        public string m_filePath;
        public PclType m_type;
        public readonly ulong m_pointBudget = 4000000;
        public readonly ulong m_pointBudgetMem = 8000000;
    }
}
