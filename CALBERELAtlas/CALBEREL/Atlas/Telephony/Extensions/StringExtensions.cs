/*
 * String search and replace with an explicit StringComparison. Replace scans left to right with
 * IndexOf, starting after the previous match, so matches never overlap and inserted text is not
 * searched again.
 */
using System;
using System.Text;

namespace CALBEREL.Atlas.Telephony
{
    /// <summary>String search and replace with a comparison (the forms newer frameworks have and net48 lacks).</summary>
    public static class StringExtensions
    {
        public static bool Contains(this string a_text, string a_value, StringComparison a_comparison)
            => a_text.IndexOf(a_value ?? throw new ArgumentNullException(nameof(a_value)), a_comparison) >= 0;

        public static string Replace(this string a_text, string a_old, string a_new, StringComparison a_comparison)
        {
            if (string.IsNullOrEmpty(a_old))
                throw new ArgumentException("The string to replace may not be empty.", nameof(a_old));
            var sb = new StringBuilder();
            int start = 0, i;
            // With OrdinalIgnoreCase, replacing "x" by "yy" in "aXa" gives "ayya".
            while ((i = a_text.IndexOf(a_old, start, a_comparison)) >= 0)
            {
                sb.Append(a_text, start, i - start).Append(a_new);
                start = i + a_old.Length;
            }
            return sb.Append(a_text, start, a_text.Length - start).ToString();
        }
    }
}
