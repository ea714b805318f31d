/*
 * Adds a settings page at path "Dalnedex" whose body is an inspector for the shared preferences
 * asset. Its search keywords come from that asset's serialized fields, and fetching the asset
 * creates it if it is missing.
 */
using UnityEditor;
using UnityEngine.UIElements;

namespace VeldaRa.Core.Tools
{
    /// <summary>
    /// Register the preference file created from DalnedexPreference into unity preferences menu. 
    /// </summary>
    internal static class DalnedexPreferenceUIElemRegister
    {
        [SettingsProvider]
        public static SettingsProvider CreateMyCustomSettingsProvider()
        {
            var provider = new AssetSettingsProvider("Dalnedex",
                () => UnityEditor.Editor.CreateEditor(DalnedexPreferences.GetDalnedexPreferences()))
            {
                keywords = SettingsProvider.GetSearchKeywordsFromSerializedObject(DalnedexPreferences.GetSerializedPreference())
            };
            return provider;
        }
    }
}
