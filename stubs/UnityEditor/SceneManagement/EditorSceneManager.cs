// Stands in for UnityEditor.SceneManagement.EditorSceneManager's scene events. There is one open
// scene and no scene file here, so nothing saves or closes a scene by itself.
// Stand-in-only hooks (internal): EditorSceneManager.RaiseSceneSaved() and RaiseSceneClosing(bool
// removingScene) raise the events as saving or closing the scene would.
using UnityEngine.SceneManagement;

namespace UnityEditor.SceneManagement
{
    public sealed class EditorSceneManager
    {
        public delegate void SceneClosingCallback(Scene scene, bool removingScene);
        public delegate void SceneSavedCallback(Scene scene);

        public static event SceneClosingCallback sceneClosing;
        public static event SceneSavedCallback sceneSaved;

        internal static void RaiseSceneSaved() => sceneSaved?.Invoke(new Scene());
        internal static void RaiseSceneClosing(bool removingScene) => sceneClosing?.Invoke(new Scene(), removingScene);
    }
}
