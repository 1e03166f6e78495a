/*
 * Defines the JSON-shaped records of an update pipeline (trust settings, a signed pointer and
 * envelope, manifests of files, packs and removals, pending test patches), along with progress and
 * result records and two download helpers. DownloadControl gates a download loop: Begin and Finish
 * bracket a run, TogglePause makes Checkpoint callers block on a manual reset event, and Account
 * throttles to a KiB/s limit. It does this by waiting until the bytes counted since the last
 * window reset fit the time elapsed. DownloadMeter smooths a byte rate from periodic samples and
 * formats sizes, speeds and time left as text.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenroRio
{
public sealed class UpdateTrust { public bool enabled { get; set; } public string base_url { get; set; } public string channel { get; set; } public string profile_id { get; set; } public string modulus { get; set; } public string exponent { get; set; } }
public sealed class UpdateFile { public string path { get; set; } public long bytes { get; set; } public string sha256 { get; set; } public string object_path { get; set; } public string[] previous_sha256 { get; set; } }
public sealed class UpdateManifest { public int schema_version { get; set; } public string channel { get; set; } public string profile_id { get; set; } public string release_id { get; set; } public long sequence { get; set; } public string game_version { get; set; } public string min_launcher_version { get; set; } public string notes { get; set; } public string patch_title { get; set; } public string[] patch_ids { get; set; } public UpdateFile[] files { get; set; } public string[] removals { get; set; } public UpdatePathPolicy path_policy { get; set; } public UpdatePack[] packs { get; set; } public LauncherRelease launcher { get; set; } }
public sealed class UpdatePackObject { public string sha256 { get; set; } public long bytes { get; set; } public string compression { get; set; } }
public sealed class UpdatePack { public string release_id { get; set; } public string format { get; set; } public string sha256 { get; set; } public long bytes { get; set; } public UpdatePackObject[] objects { get; set; } }
/// <summary>
/// Patterns and Paths are internal fields, so JavaScriptSerializer, which only binds public
/// members, never fills them from JSON.
/// </summary>
public sealed class UpdatePathPolicy { public int schema_version { get; set; } public string[] allow { get; set; } public string[] exact { get; set; } internal Regex[] Patterns; internal HashSet<string> Paths; }
public sealed class PendingFile { public string path { get; set; } public string sha256 { get; set; } public string patch_id { get; set; } public string title { get; set; } }
public sealed class PendingInstall { public int schema_version { get; set; } public PendingFile[] files { get; set; } }
/// <summary>
/// The path is kept in RelativePath as well as in the message, so it can be read without parsing
/// the text.
/// </summary>
public sealed class UnknownGameFileException : IOException { public readonly string RelativePath; public UnknownGameFileException(string path) : base("ไฟล์ไม่ตรงกับแพตช์ที่รู้จัก: "+path+" · ตรวจและซ่อมไฟล์เพื่อดูวิธีแก้ โดยเก็บไฟล์เดิมไว้"){ RelativePath=path; } }
public sealed class UpdatePointer { public int schema_version { get; set; } public string channel { get; set; } public string profile_id { get; set; } public long sequence { get; set; } public string release_id { get; set; } public string manifest_sha256 { get; set; } public string expires_at { get; set; } }
public sealed class UpdateEnvelope { public string algorithm { get; set; } public string payload { get; set; } public string signature { get; set; } }
public sealed class UpdateProgress { public string Phase; public int Done; public int Total; public string Title; public string Detail; public double Percent; public bool Downloading; public long DownloadedBytes; public long TotalBytes; public double BytesPerSecond; public string FileName; public bool Indeterminate; public string GameVersion; public string PatchTitle; public string[] PatchIds; public string ReleaseId; }
/// <summary>
/// PendingMessage is null when nothing is pending; otherwise it counts distinct patch_id values and
/// joins distinct titles, so files with patch ids A, A and B give a count of 2. ScriptIgnore
/// members are left out when the result is serialized.
/// </summary>
public sealed class UpdateResult { public int UpdatedFiles; public long UpdatedBytes; public string PreviousGameVersion; public bool Ready; public bool WaitingForGame; public bool WaitingForUpdateLock; public bool UsingInstalledRelease; public string GameVersion; public string Notes; public string PatchTitle; public string[] PatchIds; public string ReleaseId; public string Error; public PendingFile[] PendingFiles; [ScriptIgnore] public byte[] LauncherManifest; [ScriptIgnore] public byte[] LauncherPointer; [ScriptIgnore] internal UpdateManifest AuthenticatedManifest; public string PendingMessage { get { if (PendingFiles != null && PendingFiles.Length > 0) { return "มีแพตช์ทดสอบ " + PendingFiles.Select(f=>f.patch_id).Distinct().Count() + " ชิ้นที่ยังไม่เผยแพร่ · เล่นได้ · " + string.Join(" · ", PendingFiles.Select(f=>f.title).Distinct()); } return null; } } }
public sealed class DownloadControl
{
    readonly object sync = new object();
    /// <summary>
    /// Starts signalled, so Checkpoint does not block before the first Begin.
    /// </summary>
    readonly ManualResetEventSlim running = new ManualResetEventSlim(true);
    readonly Stopwatch clock = Stopwatch.StartNew();
    bool active;
    bool paused;
    int limit;
    /// <summary>
    /// Incremented on every window reset, so callers reading Revision can notice a new limit, a
    /// resume or a new run.
    /// </summary>
    int revision;
    long bytes;
    double windowStart;
    public int Revision { get { lock (sync) return revision; } }
    public bool Paused { get { lock (sync) return paused; } }
    /// <summary>
    /// Zero means unlimited, because Account then computes a wait of 0; the range tops out at
    /// 102400 KiB/s. Setting the limit restarts the window so bytes counted under the old limit are
    /// not charged against the new one.
    /// </summary>
    public int LimitKiB { get { lock (sync) return limit; } set { if (value < 0 || value > 100 * 1024) throw new ArgumentOutOfRangeException("value"); lock (sync) { limit = value; ResetWindow(); } } }
    void ResetWindow()
    {
        // Every caller already holds sync when it gets here.
        revision++;
        bytes = 0;
        windowStart = clock.Elapsed.TotalSeconds;
    }
    public void Begin()
    {
        lock (sync)
        {
            active = true;
            paused = false;
            running.Set();
            ResetWindow();
        }
    }
    public void Finish()
    {
        lock (sync)
        {
            active = false;
            paused = false;
            running.Set();
            ResetWindow();
        }
    }
    public bool TogglePause()
    {
        lock (sync)
        {
            // Returns false and changes nothing when no run is active.
            if (!active) return false;
            paused = !paused;
            // On resume the window restarts; otherwise seconds spent paused would count as elapsed
            // and let the next bytes through unthrottled.
            if (paused) running.Reset(); else { ResetWindow(); running.Set(); }
            return paused;
        }
    }
    public void Checkpoint(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Blocks while paused; a cancelled token ends the wait with OperationCanceledException.
        running.Wait(token);
        token.ThrowIfCancellationRequested();
    }
    public void Account(int count, CancellationToken token)
    {
        lock (sync) bytes += count;
        for (;;)
        {
            Checkpoint(token);
            double wait;
            // The wait is the time the counted bytes should have taken minus the time actually
            // elapsed. For example, at 512 KiB/s with 1 MiB counted and 1.5 s elapsed:
            // 1048576/524288 = 2 s, minus 1.5 gives 0.5 s.
            lock (sync) wait = limit == 0 ? 0 : bytes / (limit * 1024.0) - (clock.Elapsed.TotalSeconds - windowStart);
            if (wait <= 0) return;
            // Sleeps in slices of 1 to 50 ms and loops back through Checkpoint, so a pause, cancel
            // or limit change is seen promptly.
            if (token.WaitHandle.WaitOne((int)Math.Min(50, Math.Max(1, wait * 1000)))) token.ThrowIfCancellationRequested();
        }
    }
}
public sealed class DownloadMeter
{
    readonly Stopwatch clock = Stopwatch.StartNew();
    double sampledAt;
    long sampledBytes;
    public double Rate { get; private set; }
    public void Sample(long bytes, bool reset)
    {
        double now = clock.Elapsed.TotalSeconds;
        // A reset, or a count lower than the last sample, starts a new baseline with the rate at
        // zero.
        if (reset || bytes < sampledBytes) { sampledAt = now; sampledBytes = bytes; Rate = 0; return; }
        double elapsed = now - sampledAt;
        // Samples under 0.25 s apart are ignored and keep the old baseline.
        if (elapsed < 0.25) return;
        double current = (bytes - sampledBytes) / elapsed;
        // Exponential smoothing weights the new reading at 0.35; with Rate 1000 and current 2000
        // the result is 650 + 700 = 1350.
        Rate = Rate == 0 ? current : Rate * 0.65 + current * 0.35;
        sampledAt = now;
        sampledBytes = bytes;
    }
    public static string Size(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        // Anything below 1 GiB is shown in MB, so 512 KiB gives "0.5 MB".
        return (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }
    public static string Speed(double bytes)
    {
        if (bytes >= 1024.0 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s";
        // A negative rate is clamped to 0 KB/s.
        return (Math.Max(0, bytes) / 1024).ToString("0", CultureInfo.InvariantCulture) + " KB/s";
    }
    public static string Remaining(long bytes, double rate)
    {
        if (bytes <= 0) return "เสร็จแล้ว";
        if (rate <= 0) return "กำลังคำนวณ…";
        // Rounded up, so 10,000,000 bytes at 100,000 B/s is 100 s, shown as 1 minute 40 seconds.
        double seconds = Math.Ceiling(bytes / rate);
        // 99 × 3600 − 1 = 356399 seconds; anything longer shows the over-99-hours text.
        if (seconds > 99 * 60 * 60 - 1) return "มากกว่า 99 ชม.";
        TimeSpan left = TimeSpan.FromSeconds(seconds);
        if (left.TotalHours >= 1) return (int)left.TotalHours + " ชม. " + left.Minutes + " นาที";
        if (left.TotalMinutes >= 1) return (int)left.TotalMinutes + " นาที " + left.Seconds + " วินาที";
        return left.Seconds + " วินาที";
    }
}
}
