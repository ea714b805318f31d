/*
 * Base component for a point-cloud octree. It stores the source file path, either absolute or
 * relative to StreamingAssets, the native manager handle, the point count and the octree bounds.
 * The two write-only path setters also record the value as the reset value. Reset therefore
 * returns to the last path assigned in code, or otherwise to the serialized path captured at
 * Awake.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Serialization;

namespace Dalnedex.Runtime.Core
{
    [AddComponentMenu("")]
    public abstract class OctopclAbstractTree : MonoBehaviour 
    {
        [SerializeField]
        [FormerlySerializedAs("file_path")]
        private string m_filePath = null;
        [SerializeField] 
        private bool m_isAbsolute=false;
        /// <summary>
        /// Zero until a subclass sets it. The import, export and connect wrappers return without
        /// calling native code when given zero.
        /// </summary>
        protected IntPtr manager = IntPtr.Zero;
        [SerializeField]
        [ShowOnly]
        public ulong pointCount = 0;
        [SerializeField]
        [HideInInspector]
        protected float octree_extend = 0;
        [SerializeField]
        [HideInInspector]
        protected Vector3 octree_origin = new Vector3(0, 0, 0);
        [SerializeField]
        [HideInInspector]
        protected Vector3 octree_top = new Vector3(0, 0, 0);

        private bool m_isAbsoluteResetVal;
        private string m_filePathResetVal;

        public IntPtr Manager => manager;

        public string FilePath
        {
            get
            {
                // Example: a relative "scans/a.pts" becomes StreamingAssets/scans/a.pts, a null
                // path stays null, and an absolute path is returned unchanged.
                return m_isAbsolute ? m_filePath : m_filePath != null ? Path.Combine(UnityEngine.Application.streamingAssetsPath, m_filePath) : null;
            }
        }

        public string AbsoluteFilePath
        {
            set
            {
                m_isAbsolute = true;
                m_isAbsoluteResetVal = true;
                m_filePath = value;
                m_filePathResetVal = value;
            }
        }

        public string StreamingAssetsFilePath
        {
            set
            {
                m_isAbsolute = false;
                m_isAbsoluteResetVal = false;
                m_filePath = value;
                m_filePathResetVal = value;
            }
        }

        public bool IsAbsolute => m_isAbsolute;

        public float extend => octree_extend;

        public Vector3 origin => octree_origin;

        public Vector3 top => octree_top;

        protected virtual void Awake() 
        {
            // Keeps a reset path already set by a path setter, and otherwise captures the
            // serialized path.
            if (m_filePathResetVal == null) m_filePathResetVal = m_filePath;
            m_isAbsoluteResetVal = m_isAbsolute;
        }

        /// <summary>
        /// Unity can call Reset in the editor before Awake, so the current path is captured first
        /// if no reset value exists yet.
        /// </summary>
        protected void Reset()
        {
            if (m_filePathResetVal == null) m_filePathResetVal = m_filePath;
            m_filePath = m_filePathResetVal;
            m_isAbsolute = m_isAbsoluteResetVal;
        }
    }
}
