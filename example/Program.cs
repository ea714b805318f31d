/*
 * The start: a console program playing the Unity editor's part. It lays out (or reopens) a Unity
 * project folder, makes it the working directory, loads the Dalnedex assemblies, runs their
 * [InitializeOnLoad] classes, then runs each menu item named on the command line through
 * EditorApplication.ExecuteMenuItem. Dialogs and file panels are answered at the terminal.
 *   usage: dalnedex-editor [--project <folder>] "<menu item>" ...
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEditor;

namespace Dalnedex.Example
{
    public static class Program
    {
        public static int Main(string[] p_args)
        {
            string l_project = Path.Combine(Path.GetTempPath(), "DalnedexProject");
            if (p_args.Length >= 2 && p_args[0] == "--project")
            {
                l_project = p_args[1];
                p_args = p_args.Skip(2).ToArray();
            }

            Open(l_project);
            int l_failed = 0;
            foreach (string l_menuItem in p_args)
            {
                Console.WriteLine("> " + l_menuItem);
                if (!EditorApplication.ExecuteMenuItem(l_menuItem))
                {
                    Console.WriteLine("No menu item \"" + l_menuItem + "\"");
                    l_failed++;
                }
            }
            return l_failed;
        }

        /// <summary>
        /// Lays out the project folder, enters it and loads the editor as Unity does on opening.
        /// </summary>
        public static void Open(string p_project)
        {
            LayOut(p_project);
            Directory.SetCurrentDirectory(p_project);
            foreach (Type l_type in new[] { typeof(Dalnedex.Runtime.Core.PointCloudStreamer), typeof(VeldaRa.Core.PointCloudLoader) }
                         .SelectMany(p_type => p_type.Assembly.GetTypes())
                         .Where(p_type => p_type.GetCustomAttributes(typeof(InitializeOnLoadAttribute), false).Length > 0))
                RuntimeHelpers.RunClassConstructor(l_type.TypeHandle);
        }

        /// <summary>
        /// Assets/, ProjectSettings/ and the package at Packages/com.dalralix.dalnedex/, whose
        /// Editor/ and Runtime/ link into the checkout; Runtime/bin/Plugins/x86_64/ holds the
        /// built converter. Nothing is written into the checkout.
        /// </summary>
        public static void LayOut(string p_project)
        {
            string l_checkout = FindCheckout();
            string l_package = Path.Combine(p_project, "Packages", "com.dalralix.dalnedex");
            Directory.CreateDirectory(Path.Combine(p_project, "Assets"));
            Directory.CreateDirectory(Path.Combine(p_project, "ProjectSettings"));
            Directory.CreateDirectory(Path.Combine(l_package, "Runtime", "bin", "Plugins", "x86_64"));
            Link(Path.Combine(l_checkout, "package", "package.json"), Path.Combine(l_package, "package.json"));
            Link(Path.Combine(l_checkout, "VeldaRa", "src"), Path.Combine(l_package, "Editor"));
            foreach (string l_entry in Directory.GetFileSystemEntries(Path.Combine(l_checkout, "Dalnedex.Runtime", "src")))
                Link(l_entry, Path.Combine(l_package, "Runtime", Path.GetFileName(l_entry)));
            Link(Path.Combine(l_checkout, "build", "native", "octopclenc.exe"),
                Path.Combine(l_package, "Runtime", "bin", "Plugins", "x86_64", "octopclenc.exe"));
        }

        private static string FindCheckout() => typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(p_attribute => p_attribute.Key == "Checkout").Value;

        private static void Link(string p_target, string p_link)
        {
            if (File.Exists(p_link) || Directory.Exists(p_link)) return;
            using (var l_ln = System.Diagnostics.Process.Start("ln", "-s \"" + p_target + "\" \"" + p_link + "\""))
                l_ln.WaitForExit();
        }
    }
}
