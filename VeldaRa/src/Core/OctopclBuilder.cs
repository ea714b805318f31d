/*
 * Runs its static constructor on each editor load or script reload, setting the standalone build
 * target to 64-bit Windows and forcing text serialization for assets.
 */
using UnityEditor;

namespace VeldaRa.Core
{
    [InitializeOnLoad]
    public class OctopclBuilder
    {
        static OctopclBuilder()
        {
            // 64 bits always
            EditorUserBuildSettings.selectedStandaloneTarget = UnityEditor.BuildTarget.StandaloneWindows64;
            
            // Force serialization mode to Force text
            EditorSettings.serializationMode = SerializationMode.ForceText;
        }
    }
}
