/*
 * Editor helper that saves a ScriptableObject as a project asset only when no asset matches the
 * name search, then selects it in the Project window.
 */
using UnityEditor;
using UnityEngine;

namespace VeldaRa.Core
{
    public static class MakeAllSettings
    {
		public static void CreateGenericAsset(ScriptableObject p_settings, string p_name, string p_path)
		{
			if (!AssetDatabase.IsValidFolder("Assets/Resources"))
				AssetDatabase.CreateFolder("Assets", "Resources");

			// FindAssets treats p_name as a search filter, so any matching asset skips creation.
			string[] settingsGuids = AssetDatabase.FindAssets(p_name);
			if (settingsGuids.Length == 0)
			{
				AssetDatabase.CreateAsset(p_settings, p_path);
				AssetDatabase.SaveAssets();
			}
			EditorUtility.FocusProjectWindow();
			Selection.activeObject = p_settings;
		}
	}

}
