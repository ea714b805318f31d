/*
 * Keeps the box colors, the handle color and an import verbosity flag in a single ScriptableObject
 * asset at a fixed project path. GetDalnedexPreferences loads that asset. When none exists, it
 * creates the folder, fills a new instance with defaults and saves it, so callers always receive a
 * persisted object. GetSerializedPreference wraps the same asset for the settings search.
 */
using System.IO;

using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core.Tools
{

    /// <summary>
    /// Scriptable Object Manager, create an asset file containing the asset preferences defines by an unity editor 
    /// </summary>
    public class DalnedexPreferences : ScriptableObject
    {
        private const string PREFERENCE_PATH = "Assets\\Dalnedex\\DalnedexPreferences.asset";
        #region Variables
        [Header("Box Selection")]
        [SerializeField] private Color m_colorIn;
        [SerializeField] private Color m_colorOut;

        [Header("Handles Color")]

        [SerializeField] private Color m_colorHandles;

        [Header("Verbose Import")]
        [SerializeField]
        private bool m_verbose;
        #endregion

        #region Accessors
        public Color ColorIn => m_colorIn;
        public Color ColorOut => m_colorOut;
        public Color HandleColor => m_colorHandles;

        public bool Verbose
        {
            get => m_verbose;
            set => m_verbose = value;

        }
        #endregion

        #region Functions
        /// <summary>
        /// Get Preference Asset  
        /// </summary>
        /// <returns> Preference Asset </returns>
        public static DalnedexPreferences GetDalnedexPreferences()
        {
            var preferences = AssetDatabase.LoadAssetAtPath<DalnedexPreferences>(PREFERENCE_PATH);
            if (preferences == null)
            {
                // CreateAsset needs the folder to exist; GetFullPath resolves the relative path
                // against the working directory, which is the project folder in the editor.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(PREFERENCE_PATH)));
                preferences = CreateInstance<DalnedexPreferences>();
                preferences.m_colorIn = Color.red;
                preferences.m_colorOut = Color.white;
                preferences.m_colorHandles = new Color(0.96f, 0.62f, 0.00f, 1.00f);
                preferences.m_verbose = false;
                AssetDatabase.CreateAsset(preferences, PREFERENCE_PATH);
                // Saving writes the file so later calls load it instead of creating another.
                AssetDatabase.SaveAssets();
            }
            return preferences;
        }

        internal static SerializedObject GetSerializedPreference()
        {
            return new SerializedObject(GetDalnedexPreferences());
        }
        #endregion
    }
}
