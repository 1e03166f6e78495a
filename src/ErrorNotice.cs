/*
 * Decides which update failures are shown to the user and builds a copyable plain-text report of
 * one failure. Notice suppression keeps per-instance state that Reset clears, while report
 * building and copying are static.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FenroRio
{
    // Update-failure notice policy and copyable local evidence.
    public sealed class ErrorNotice
    {
        readonly HashSet<string> shown = new HashSet<string>(StringComparer.Ordinal);
        public bool ShouldShow(string game, string type, string details)
        {
            // Allows at most 20 distinct keys. A repeat of the same game, type and details returns
            // false because Add returns false.
            return shown.Count < 20 && shown.Add(game + "|" + type + "|" + details);
        }

        public void Reset() { shown.Clear(); }

        public static string Report(DateTimeOffset time, string game, string type,
            string details)
        {
            // A null value, or one that fails the pattern, is replaced, so the header lines hold
            // only the allowed characters. Details is appended unchanged.
            string safeGame = Regex.IsMatch(game ?? "", @"\A[0-9.]{1,40}\z") ? game : "unknown";
            string safeType = Regex.IsMatch(type ?? "", @"\A[a-zA-Z0-9_.]{1,160}\z")
                ? type : "UpdateError";
            return time.ToString("o", CultureInfo.InvariantCulture) +
                "\nLauncher " + UpdateEngine.LauncherVersion + "\ngame=" + safeGame +
                "\nerror=" + safeType + "\n" + details;
        }

        public static bool TryCopy(string report, Action<string> write)
        {
            try { write(report); return true; }
            catch { return false; }
        }
    }
}
