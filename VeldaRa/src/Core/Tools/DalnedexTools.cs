/*
 * Collects package-relative paths to the native encoder executable and the editor UI folders, each
 * computed once by a static initializer. Pieces are joined by string concatenation or Path.Combine
 * with backslash separators. Only the executable path is made absolute, against the process
 * working directory.
 */
using System.IO;
using UnityEngine;

namespace VeldaRa.Core.Tools
{
    public static class DalnedexTools
    {
        public static string DalnedexPath { get; } = "Packages\\com.dalralix.dalnedex\\";
        public static string DalnedexExecutableDirectory { get; } = DalnedexPath + "\\Runtime\\bin\\Plugins\\x86_64\\";
        public static string OctopclencExecutable { get; } = Path.GetFullPath(DalnedexExecutableDirectory + "octopclenc.exe");

        public static string DalnedexUIPath { get; } = DalnedexPath + "Editor\\Menu\\";
        public static string DalnedexStyle { get; } = Path.Combine(DalnedexUIPath, "UI\\Styles\\");
        public static string DalnedexFormat { get; } = Path.Combine(DalnedexUIPath, "UI\\Formats\\");
        public static string DalnedexTemplate { get; } = Path.Combine(DalnedexUIPath, "UI\\Templates\\");
        public static string DalnedexComponent { get; } = Path.Combine(DalnedexUIPath, "UI\\Components\\");

    }
}
