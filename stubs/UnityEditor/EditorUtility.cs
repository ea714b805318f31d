// Stands in for UnityEditor.EditorUtility's dialogs, file panels and progress bar. A person answers
// at the terminal: each prompt is printed to standard output and the answer is one line read from
// Console.In (tests set Console.In).
//   Dialog:        "=== Dialog: <title> ===", the message, then "[<ok>] / [<cancel>] > ". The answer is ok
//                  when it equals the ok text or is y, yes or ok (case-insensitive, trimmed); anything
//                  else, an empty line or the end of input is cancel (false). A one-button dialog
//                  ("[<ok>] > ") reads one line (or the end of input) and returns true.
//   File panels:   "=== <Open file|Save file>: <title> ===", a line with the folder and the
//                  extensions/filters or default name, then "Path (empty to cancel) > ". The line read,
//                  trimmed, is the path; an empty line or the end of input cancels: "" is returned.
//   Progress bar:  DisplayProgressBar prints "[Progress] <title>: <info> (<n>%)"; ClearProgressBar
//                  prints "[Progress] done" when a bar is showing.
using System;
using System.Globalization;

namespace UnityEditor
{
    public sealed class EditorUtility
    {
        static bool s_progressShown;

        public static bool DisplayDialog(string title, string message, string ok, string cancel = "")
        {
            Console.Out.WriteLine($"=== Dialog: {title} ===");
            Console.Out.WriteLine(message);
            bool l_twoButtons = !string.IsNullOrEmpty(cancel);
            string l_answer = Ask(l_twoButtons ? $"[{ok}] / [{cancel}] > " : $"[{ok}] > ");
            if (!l_twoButtons) return true;
            if (l_answer == null) return false;
            l_answer = l_answer.Trim();
            return string.Equals(l_answer, ok?.Trim(), StringComparison.OrdinalIgnoreCase)
                   || l_answer.Equals("y", StringComparison.OrdinalIgnoreCase)
                   || l_answer.Equals("yes", StringComparison.OrdinalIgnoreCase)
                   || l_answer.Equals("ok", StringComparison.OrdinalIgnoreCase);
        }

        public static string OpenFilePanel(string title, string directory, string extension) =>
            Panel("Open file", title, $"Folder: {directory}  Extension: {extension}");

        /// <summary>filters: pairs of a name and its comma-separated extensions.</summary>
        public static string OpenFilePanelWithFilters(string title, string directory, string[] filters)
        {
            var l_list = new System.Text.StringBuilder();
            for (int i = 0; i + 1 < (filters?.Length ?? 0); i += 2)
                l_list.Append(i > 0 ? "; " : "").Append(filters[i]).Append(" (").Append(filters[i + 1]).Append(')');
            return Panel("Open file", title, $"Folder: {directory}  Filters: {l_list}");
        }

        public static string SaveFilePanel(string title, string directory, string defaultName, string extension) =>
            Panel("Save file", title, $"Folder: {directory}  Name: {defaultName}  Extension: {extension}");

        static string Panel(string p_kind, string p_title, string p_details)
        {
            Console.Out.WriteLine($"=== {p_kind}: {p_title} ===");
            Console.Out.WriteLine(p_details);
            return Ask("Path (empty to cancel) > ")?.Trim() ?? "";
        }

        static string Ask(string p_prompt)
        {
            Console.Out.Write(p_prompt);
            Console.Out.Flush();
            string l_answer = Console.In.ReadLine();
            // A terminal echoes what the person types; otherwise the answer is echoed for the transcript.
            if (l_answer == null || Console.IsInputRedirected) Console.Out.WriteLine(l_answer ?? "");
            return l_answer;
        }

        public static void DisplayProgressBar(string title, string info, float progress)
        {
            s_progressShown = true;
            Console.Out.WriteLine($"[Progress] {title}: {info} ({Math.Round(progress * 100f).ToString(CultureInfo.InvariantCulture)}%)");
        }

        public static void ClearProgressBar()
        {
            if (!s_progressShown) return;
            s_progressShown = false;
            Console.Out.WriteLine("[Progress] done");
        }

        public static void FocusProjectWindow() { }
    }
}
