/*
 * Escapes double quotes inside a command-line argument, doubling any backslashes that directly
 * precede each quote.
 */
using System.Text.RegularExpressions;

namespace VeldaRa.Core
{
    public static partial class PointCloudLoader
    {
        private static string EscapeArgument(string p_value)
        {
            // Null is returned as null. For example, a\"b becomes a\\\"b: the backslash is doubled
            // and the quote gets its own backslash.
            return p_value == null ? null : Regex.Replace(p_value, @"(\\*)""", @"$1$1\""");
        }
    }
}
