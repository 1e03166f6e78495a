/*
 * Posts short JSON reports (launcher version, game, kind, details) over HTTPS to the trusted base
 * URL plus /reports, but only once Enabled is set. HUD report files queued under
 * .ran-update/hud-reports are sent one at a time and deleted after a confirmed send. Any
 * successful send leaves a marker file: AutoFullVerifyReason reads it back, and AutoFullVerifyDone
 * removes it after announcing the finished verify.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenroRio
{
    /// <summary>
    /// Sends short client reports to the release feed's reports endpoint. Nothing is sent until
    /// Program.Main enables it, and a failure is only logged.
    /// </summary>
    public static class ClientReport
    {
        /// <summary>
        /// Volatile, so a value set on one thread is seen by the pool threads that run Deliver.
        /// </summary>
        public static volatile bool Enabled;

        /// <summary>
        /// With wait, returns once sent or after about 10 s; without, sends on a pool thread.
        /// </summary>
        public static void Send(string game, string kind, string details, bool wait) { Deliver(game, kind, details, wait); }

        /// <summary>
        /// Returns true only when waiting and the post confirmed a 2xx reply within 10 s. Without
        /// wait it returns false at once while the post carries on, and a timed-out post also keeps
        /// running after false is returned.
        /// </summary>
        static bool Deliver(string game, string kind, string details, bool wait)
        {
            if (!Enabled) return false;
            try
            {
                Task<bool> sending = Task.Run(() => Post(game, kind, details));
                return wait && sending.Wait(10000) && sending.Result;
            }
            catch (Exception error) { LauncherLog.Error(LauncherChecks.ClientRoot, "client-report-failed " + kind, error); return false; }
        }

        static bool Post(string game, string kind, string details)
        {
            try
            {
                UpdateTrust trust = LauncherChecks.EmbeddedTrust();
                var address = new Uri(trust.base_url.TrimEnd('/') + "/reports");
                // A base_url that is not https makes the report fail here, and the catch below
                // only logs it.
                if (address.Scheme != "https") throw new InvalidDataException("ที่อยู่รายงานต้องเป็น HTTPS");
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { launcher_version = UpdateEngine.LauncherVersion, game, kind, details }));
                var request = (HttpWebRequest)WebRequest.Create(address);
                request.Method = "POST"; request.ContentType = "application/json; charset=utf-8";
                request.AllowAutoRedirect = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
                request.UserAgent = "FenroRio/" + UpdateEngine.LauncherVersion;
                using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
                // Any status outside 200..299 counts as refused. For example, 204 / 100 gives 2
                // and passes, while a 302 (not followed, since redirects are off) gives 3 and
                // fails.
                using (var response = (HttpWebResponse)request.GetResponse())
                    if ((int)response.StatusCode / 100 != 2) throw new WebException("Report refused: HTTP " + (int)response.StatusCode, WebExceptionStatus.ProtocolError);
                return true;
            }
            catch (Exception error) { LauncherLog.Error(LauncherChecks.ClientRoot, "client-report-failed " + kind, error); return false; }
        }

        static string Marker(string root) { return Path.Combine(root, ".ran-update", "auto-full-verify.txt"); }

        /// <summary>
        /// Sends each HUD report and deletes it once sent. Any sent report asks the next check for
        /// a full verify through the marker file.
        /// </summary>
        public static void SendHudReports(string root)
        {
            try
            {
                string folder = Path.Combine(root, ".ran-update", "hud-reports");
                UpdateEngine.NoReparse(folder);
                if (!Directory.Exists(folder)) return;
                bool sent = false;
                foreach (string file in Directory.GetFiles(folder))
                {
                    // Waits for each send so that a file is deleted only after a confirmed post. A
                    // failed or disabled send leaves the file for the next call, and files go one
                    // after another, up to about 10 s each.
                    if (!Deliver(null, "hud-report", File.ReadAllText(file, Encoding.UTF8), true)) continue;
                    File.Delete(file);
                    sent = true;
                }
                // Written once however many reports went out. Its text, hud-report, is the reason
                // that AutoFullVerifyReason later returns.
                if (sent) UpdateEngine.AtomicWrite(Marker(root), Encoding.ASCII.GetBytes("hud-report"));
            }
            catch (Exception error) { LauncherLog.Error(root, "hud-report-failed", error); }
        }

        public static string AutoFullVerifyReason(string root)
        {
            try { return File.Exists(Marker(root)) ? File.ReadAllText(Marker(root), Encoding.UTF8) : null; }
            catch (Exception error) { LauncherLog.Error(root, "auto-full-verify-unreadable", error); return null; }
        }

        public static void AutoFullVerifyDone(string root, string game, string reason, int files)
        {
            Send(game, "auto_full_verify_done", "reason=" + reason + " files=" + files, false);
            try { File.Delete(Marker(root)); }
            catch (Exception error) { LauncherLog.Error(root, "auto-full-verify-marker", error); }
        }
    }
}
