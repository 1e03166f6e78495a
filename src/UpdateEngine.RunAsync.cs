/*
 * Runs the update check on a worker thread and records whether it ended ready. If the check threw,
 * it logs every repair-tracked file whose disk hash still differs from its manifest hash. It then
 * tries a launcher self-update, even after a failed check, before rethrowing that failure or
 * returning the result. The two classes below hold launcher release and self-update journal data.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace FenroRio
{
 public sealed partial class UpdateEngine
 {
 public async Task<UpdateResult> RunAsync(Action<UpdateProgress> progress, CancellationToken token, Func<byte[], byte[], Task> selfUpdate, Action<string> log, bool forPlay, bool preferInstalled, bool timerCheck, bool startupCheck)
 {
 // Per-run state is reset first so values left by an earlier run cannot leak into this one.
 LastRunReusedReady = false;
 LauncherLog.BeginCheck(root);
 LauncherLog.Event(root, forPlay ? "play-pointer-check" : "check-start");
 verifiedLauncherManifest = verifiedLauncherPointer = null;
 repairDiagnostics.Clear();
 UpdateResult result = null;
 ExceptionDispatchInfo failure = null;
 try { result = await Task.Run(() => Run(progress, token, forPlay, preferInstalled, timerCheck, startupCheck), token); }
 catch (Exception ex) { LauncherLog.Error(root, "check-error", ex); readyForPlay = null; readyManifestHash = null; failure = ExceptionDispatchInfo.Capture(ex); }
 if (failure != null)
 {
 try
 {
 await Task.Run(() =>
 {
 if (verifiedLauncherManifest != null)
 {
 UnknownGameFileException known = failure == null ? null : failure.SourceException as UnknownGameFileException;
 // An unknown-file failure adds its file to the diagnostics, looked up in the re-verified
 // manifest, unless it is already tracked.
 if (known != null && !repairDiagnostics.ContainsKey(known.RelativePath))
 {
 UpdateManifest manifest = VerifyEnvelope<UpdateManifest>(verifiedLauncherManifest, trust);
 UpdateFile file = manifest.files.FirstOrDefault(f => f.path == known.RelativePath);
 if (file != null) repairDiagnostics[file.path] = file;
 }
 foreach (UpdateFile file in repairDiagnostics.Values)
 {
 if (IsOwnLauncher(file)) continue;
 string actual = null;
 try
 {
 FileInfo info = new FileInfo(Target(file.path));
 // A cached hash matching the file's stamp avoids rehashing; if reading fails, actual stays null
 // and the file is logged as a mismatch.
 if (info.Exists) actual = CachedHash(sessionHashCache, file.path, FileStamp(info)) ?? HashFile(info.FullName);
 }
 catch { }
 if (actual != file.sha256) LauncherLog.File(root, "repair-failed", file.path, actual, file.sha256);
 }
 }
 });
 }
 catch { }
 }
 try
 {
 if (selfUpdate != null)
 {
 // Self-update needs both the verified manifest and pointer; otherwise the skip is reported with
 // the check's error, if any.
 if (verifiedLauncherManifest == null || verifiedLauncherPointer == null) LauncherSelfUpdate.Report(root, "skip", "no-authenticated-feed", failure == null ? null : failure.SourceException, false);
 else if (gameRunning()) LauncherSelfUpdate.Report(root, "skip", "game-running", null, false);
 else await selfUpdate(verifiedLauncherManifest, verifiedLauncherPointer);
 }
 }
 catch (Exception ex)
 {
 LauncherSelfUpdate.Report(root, "stage", "stage-failed", ex, false);
 try { if (log != null) log("Self-update skipped: " + ex.GetType().FullName); } catch { }
 }
 if (failure != null) failure.Throw();
 LauncherLog.Event(root, "check-complete");
 readyForPlay = result != null && result.Ready ? result : null;
 // The manifest hash is stored only alongside a ready result.
 readyManifestHash = readyForPlay != null && verifiedLauncherManifest != null ? Hash(verifiedLauncherManifest) : null;
 return result;
 }
 }

 public sealed class LauncherRelease
 {
 public string version { get; set; }
 public string sha256 { get; set; }
 public long bytes { get; set; }
 public string @object { get; set; }
 public string min_from { get; set; }
 public string flavor { get; set; }
 }
 public sealed class LauncherUpdateJournal
 {
 public string nonce;
 public string state;
 public string old_sha256;
 public string manifest;
 public string pointer;
 public string manifest_file;
 public string manifest_sha256;
 public string pointer_file;
 public string pointer_sha256;
 public int parent_pid;
 public long parent_started;
 }
}
