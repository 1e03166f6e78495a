using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace FenroRio
{
    /// <summary>
    /// Appends "&lt;UTC time&gt; &lt;text&gt;" lines to .ran-update/launcher-logs/launcher-&lt;yyyyMMdd&gt;.log
    /// and keeps the File and Error lines of the current check for failure reports. Callers log
    /// inside catch and finally, so nothing here ever throws to them.
    /// </summary>
    public static class LauncherLog
    {
        static readonly object sync = new object();
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        static readonly Dictionary<string, Queue<string>> failures = new Dictionary<string, Queue<string>>(StringComparer.OrdinalIgnoreCase);

        public static void Event(string root, string text) { Write(root, text, false); }
        public static void Error(string root, string text, Exception error) { Write(root, text + Types(error) + (error == null ? "" : " " + error.Message), true); }
        public static void File(string root, string kind, string path, string actual, string expected) { Write(root, kind + " path=" + path + " actual=" + (actual ?? "missing") + " expected=" + expected, true); }
        public static void Check(string root, string game, int done, int total) { Write(root, "check game=" + game + " files=" + done + "/" + total, false); }
        public static void Network(string root, string name, string stage, WebExceptionStatus status, string route) { Write(root, name + " stage=" + stage + " status=" + status + " route=" + route, false); }
        public static void GpuPreference(string root, string result, string[] adapters, Exception error) { Write(root, "gpu-preference result=" + result + " adapters=" + (adapters == null ? "unknown" : string.Join("|", adapters)) + Types(error), false); }

        /// <summary>
        /// Starts a new check: the failure lines recorded so far are dropped.
        /// </summary>
        public static void BeginCheck(string root) { try { lock (sync) failures.Remove(Key(root)); } catch { } }

        /// <summary>
        /// The File and Error lines since BeginCheck, at most the last 20, without times so that
        /// equal failures give equal details.
        /// </summary>
        public static string FailureDetails(string root)
        {
            try { lock (sync) { Queue<string> lines; return failures.TryGetValue(Key(root), out lines) ? string.Join("\n", lines) : ""; } }
            catch { return ""; }
        }

        /// <summary>
        /// The type and HResult of the error and each inner one, never a message, since the
        /// result goes into client reports.
        /// </summary>
        public static string Types(Exception error)
        {
            var text = new StringBuilder();
            for (; error != null; error = error.InnerException)
                text.Append(" " + error.GetType().FullName + " 0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        /// <summary>
        /// The engine logs under its resolved root and the window under the exe folder with a
        /// trailing separator; both name the same record.
        /// </summary>
        static string Key(string root) { return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }

        static void Write(string root, string text, bool failure)
        {
            try
            {
                text = (text ?? "").Replace('\r', ' ').Replace('\n', ' ');
                lock (sync)
                {
                    if (failure)
                    {
                        Queue<string> lines;
                        if (!failures.TryGetValue(Key(root), out lines)) failures[Key(root)] = lines = new Queue<string>();
                        lines.Enqueue(text);
                        if (lines.Count > 20) lines.Dequeue();
                    }
                    DateTime now = DateTime.UtcNow;
                    string folder = Path.Combine(root, ".ran-update", "launcher-logs");
                    Directory.CreateDirectory(folder);
                    System.IO.File.AppendAllText(Path.Combine(folder, "launcher-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                        now.ToString("o", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine, Utf8);
                }
            }
            catch { }
        }
    }
}
