/*
 * Fetches the content-addressed objects an update needs and stores each one as a blob named by its
 * hash. DownloadObjects first tries the usable pack archives, smallest first. ExtractPack checks
 * every zip member against the pack's object list before any member is moved into place. Objects
 * still missing after the packs are fetched one by one, up to six at a time. The received,
 * completed and networkBytes counters are shared under one lock, and the report lambda reads them
 * to publish throttled progress. ReadyRelease builds the ready result and may move some plaintext
 * libraries out of the game root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace FenroRio {
public sealed partial class UpdateEngine {
    void ExtractPack(UpdatePack pack, string path, CancellationToken token) {
        // Keyed by hash, so a duplicate hash in the object list makes ToDictionary throw before
        // anything is extracted.
        var expected = pack.objects.ToDictionary(f => f.sha256, StringComparer.Ordinal);
        // Every .unpack path created is recorded so the finally block can remove leftovers when
        // extraction fails partway.
        var extracted = new List<string>();
        try {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read)) {
                // The count check, the seen set and the lookup together require the zip to hold
                // exactly the listed objects, each one once.
                if (zip.Entries.Count != expected.Count) throw new InvalidDataException("Pack member count differs");
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    UpdatePackObject member;
                    // A member must be named by a hash, be unique, be listed, match its declared
                    // length, and not carry the Unix file-type bits for a symbolic link in the
                    // high half of its external attributes.
                    if (!IsHash(entry.FullName) || !seen.Add(entry.FullName) || !expected.TryGetValue(entry.FullName, out member) ||
                        entry.Length != member.bytes || (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000))
                        throw new InvalidDataException("Invalid pack member");
                    string unpack = Internal(member.sha256 + ".unpack");
                    extracted.Add(unpack);
                    using (Stream source = entry.Open())
                    using (var target = new FileStream(unpack, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        byte[] bytes = new byte[256 * 1024];
                        long seenBytes = 0;
                        while (true) {
                            // Checking on every chunk lets cancellation stop a large member
                            // midway.
                            Downloads.Checkpoint(token);
                            int n = source.Read(bytes, 0, bytes.Length);
                            if (n == 0) break;
                            seenBytes += n;
                            // Counting the bytes actually read catches a stream longer than its
                            // declared size; with bytes = 1000, a read that reaches 1001 throws
                            // before that chunk is written.
                            if (seenBytes > member.bytes) throw new InvalidDataException("Oversized pack member");
                            target.Write(bytes, 0, n);
                        }
                        // Flushing through to disk comes before the hash check and the move.
                        target.Flush(true);
                        if (seenBytes != member.bytes) throw new InvalidDataException("Truncated pack member");
                    }
                    // The hash is taken from the file written to disk, not from the zip metadata.
                    if (!Matches(unpack, member.sha256)) throw new InvalidDataException("Pack object hash mismatch");
                }
            }
            // Moves start only after every member has verified, so a bad pack adds no blobs; an
            // existing blob of the same name is replaced.
            foreach (UpdatePackObject member in pack.objects) {
                Downloads.Checkpoint(token);
                string final = Internal(member.sha256 + ".blob"), unpack = Internal(member.sha256 + ".unpack");
                if (File.Exists(final)) File.Delete(final);
                File.Move(unpack, final);
            }
        } finally {
            // After a successful run the .unpack files have already been moved, so this only
            // deletes what a failure left behind.
            foreach (string file in extracted) if (File.Exists(file)) File.Delete(file);
        }
    }
    void DownloadObjects(UpdateManifest manifest, UpdateFile[] changed, Action<UpdateProgress> progress, CancellationToken token) {
        // Several files can share one object, so work is done once per hash.
        UpdateFile[] uniqueChanged = changed.GroupBy(f => f.sha256).Select(g => g.First()).ToArray();
        // Objects whose blob already matches its hash are left out of the download.
        var missing = uniqueChanged.Where(f => !Matches(Internal(f.sha256 + ".blob"), f.sha256)).ToDictionary(f => f.sha256);
        var filesByHash = changed.GroupBy(f => f.sha256).ToDictionary(g => g.Key, g => g.Count());
        // Completed counts files, not objects; with 5 changed files where two share a missing hash
        // and one other is missing, completed starts at 5 - (2 + 1) = 2.
        int completed = changed.Length - missing.Sum(m => filesByHash[m.Key]);
        long totalBytes = uniqueChanged.Sum(f => f.bytes);
        long networkBytes = 0;
        // Bytes are kept per hash, so a resumed or retried object overwrites its count instead of
        // adding to it.
        var received = uniqueChanged.ToDictionary(f => f.sha256, f => 0L);
        var sync = new object();
        var meter = new DownloadMeter();
        meter.Sample(0, true);
        var progressClock = Stopwatch.StartNew();
        Action<string, bool> report = (name, force) => {
            lock (sync) {
                // Reports are spaced at least 100 ms apart unless forced, as FileProgress does.
                if (!force && progressClock.ElapsedMilliseconds < 100) return;
                progressClock.Restart();
                long current = received.Values.Sum();
                // The meter is fed network bytes only, so resumed data does not raise the rate.
                meter.Sample(networkBytes, false);
                progress(new UpdateProgress {
                    Phase = "download",
                    Downloading = true,
                    FileName = name,
                    Done = completed,
                    Total = changed.Length,
                    DownloadedBytes = current,
                    TotalBytes = totalBytes,
                    BytesPerSecond = meter.Rate,
                    Percent = totalBytes == 0 ? 0 : Math.Min(100, current * 100.0 / totalBytes),
                    GameVersion = manifest.game_version,
                    PatchTitle = DisplayTitle(manifest),
                    PatchIds = manifest.patch_ids,
                    ReleaseId = manifest.release_id
                });
            }
        };
        Action<UpdateFile, string, Action<long>> download = (file, part, add) => {
            // The transport reports the bytes on disk so far. Only what arrived since the last
            // report counts as network bytes, so a resumed part does not inflate the speed.
            long onDisk = File.Exists(part) ? new FileInfo(part).Length : 0;
            transport.Download(file, part, bytes => {
                // Interlocked is needed because parallel workers share this counter; Math.Max
                // keeps the delta at zero when the reported size falls below the previous one.
                Interlocked.Add(ref networkBytes, Math.Max(0, bytes - onDisk));
                onDisk = bytes;
                add(bytes);
                report(file.path, false);
            }, token);
            // A part that fails its hash is removed, so the next attempt starts from zero.
            if (!Matches(part, file.sha256)) { File.Delete(part); throw new InvalidDataException("Downloaded file failed verification"); }
        };
        // Begin is paired with Finish in the outer finally, even when a download throws.
        Downloads.Begin();
        try {
            // The lock is re-entrant, so the report lambda can take it again; forcing bypasses the
            // 100 ms spacing.
            lock (sync) { report("กำลังเตรียมดาวน์โหลด", true); }
            UpdatePack[] packs = manifest.packs ?? new UpdatePack[0];
            // Packs are used only when their count is within MaxManifestFiles, and only those
            // passing ValidPack, smallest first.
            if (packs.Length <= MaxManifestFiles) foreach (UpdatePack pack in packs.Where(ValidPack).OrderBy(p => p.bytes)) {
                UpdatePackObject[] members = pack.objects.Where(o => missing.ContainsKey(o.sha256)).ToArray();
                long logicalBytes = members.Sum(o => o.bytes);
                // A pack is skipped when none of its objects is missing or when the archive is
                // larger than the missing bytes it would deliver.
                if (members.Length == 0 || pack.bytes > logicalBytes) continue;
                if (members.Any(m => m.compression == "none")) continue;
                // Required space is the archive, all of its objects unpacked, twice the changed
                // files, and a 16 MiB margin.
                if (freeSpace() < pack.bytes + pack.objects.Sum(o => o.bytes) + changed.Sum(f => f.bytes * 2) + 16L * 1024 * 1024) continue;
                string part = Internal(pack.sha256 + ".pack.part");
                // Transferred is set only after the pack verifies, so an interrupted transfer
                // keeps its part file to resume later.
                bool transferred = false;
                try {
                    var file = new UpdateFile { path = "แพ็ก " + pack.release_id, sha256 = pack.sha256, bytes = pack.bytes, object_path = "objects/" + pack.sha256 };
                    // The no-op callback keeps the pack's bytes out of received; its members are
                    // credited only after extraction succeeds.
                    download(file, part, bytes => { });
                    transferred = true;
                    ExtractPack(pack, part, token);
                    foreach (UpdatePackObject member in members) { received[member.sha256] = member.bytes; completed += filesByHash[member.sha256]; missing.Remove(member.sha256); }
                    lock (sync) { report(file.path, true); }
                } catch (OperationCanceledException) { throw; }
                catch (Exception e) {
                    token.ThrowIfCancellationRequested();
                    // I/O, network, data and unsupported-format errors fall through to individual
                    // downloads; any other exception propagates.
                    if (!(e is IOException || e is WebException || e is InvalidDataException || e is NotSupportedException)) throw;
                } finally { if (transferred && !token.IsCancellationRequested && File.Exists(part)) File.Delete(part); }
            }
            try {
                System.Threading.Tasks.Parallel.ForEach(missing.Values, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = token }, file => {
                    string blob = Internal(file.sha256 + ".blob"), part = Internal(file.sha256 + ".part");
                    bool verified = false;
                    // The blob is checked again here; when it already matches, the object is
                    // credited in full without downloading.
                    if (Matches(blob, file.sha256)) {
                        verified = true;
                        lock (sync) {
                            long bytes = received[file.sha256];
                            received[file.sha256] = file.bytes;
                            networkBytes += file.bytes - bytes;
                            report(file.path, true);
                        }
                        return;
                    }
                    try {
                        // Received for this hash follows the size the transport reports.
                        download(file, part, n => { lock (sync) { received[file.sha256] = n; } });
                        verified = true;
                        // Any stale blob is removed so the verified part can take its name.
                        if (File.Exists(blob)) File.Delete(blob);
                        File.Move(part, blob);
                        lock (sync) {
                            received[file.sha256] = file.bytes;
                            completed += filesByHash[file.sha256];
                            report(file.path, true);
                        }
                    } finally { if (verified && !token.IsCancellationRequested && File.Exists(part)) File.Delete(part); }
                });
            } catch (AggregateException aggregate) {
                // Cancellation takes priority; otherwise the first inner failure is rethrown with
                // its original stack trace.
                token.ThrowIfCancellationRequested();
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(aggregate.Flatten().InnerExceptions[0]).Throw();
                throw;
            }
            // A last check makes cancellation that arrives after the final object still throw.
            Downloads.Checkpoint(token);
        } finally { Downloads.Finish(); }
    }



    /// <summary>
    /// Returns true only when the file has the launcher's exact path and resolves to the running
    /// assembly, ignoring case; if ResolveDirectory throws, the assembly's own location is
    /// compared.
    /// </summary>
    bool IsOwnLauncher(UpdateFile file) {
        if (file.path != "SOLBELOR Launcher.exe") return false;
        string current = System.Reflection.Assembly.GetExecutingAssembly().Location;
        try { current = Path.Combine(LauncherSelfUpdate.ResolveDirectory(Path.GetDirectoryName(current)), Path.GetFileName(current)); } catch { }
        return string.Equals(Path.GetFullPath(Path.Combine(root, file.path)), current, StringComparison.OrdinalIgnoreCase);
    }

    UpdateResult ReadyRelease(UpdateManifest manifest, byte[] raw, byte[] pointer, string previousGameVersion) {
        UpdateResult result = Described(manifest, true, false, null, previousGameVersion);
        string[] plaintext = { "RANPerfHUD.dll", "RPGuard.dll" };
        // Retiring runs only when every signed asset is in the manifest with nothing pending for
        // it, and the manifest lists neither plaintext name.
        if (ProtectedPlayerLaunch.SignedAssets.All(name => manifest.files.Any(file => file.path == name && !pendingFiles.ContainsKey(name))) &&
            !manifest.files.Any(file => plaintext.Contains(file.path, StringComparer.OrdinalIgnoreCase))) {
            foreach (string name in plaintext) if (!pendingFiles.ContainsKey(name)) {
                // While the game is running, the remaining names are left in place for a later
                // call.
                if (gameRunning()) break;
                try {
                    string candidate = Path.Combine(root, name);
                    NoReparse(candidate);
                    if (!File.Exists(candidate)) continue;
                    // The clean snapshot is invalidated before the root's contents change.
                    InvalidateCleanSnapshot(work, true);
                    string retired = Path.Combine(work, "retired-hud");
                    NoReparse(retired);
                    Directory.CreateDirectory(retired);
                    // A GUID prefix keeps repeated retirements of the same name from colliding.
                    string target = Path.Combine(retired, Guid.NewGuid().ToString("N") + "-" + name);
                    NoReparse(target);
                    File.Move(candidate, target);
                    LauncherLog.Event(root, "retired-plaintext-hud " + name);
                } catch (Exception e) {
                    // Listed errors are logged and the file stays in place; anything else
                    // propagates.
                    if (!(e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)) throw;
                    LauncherLog.Error(root, "retire-plaintext-hud-deferred " + name, e);
                }
            }
        }
        // The authenticated manifest, raw manifest bytes and pointer travel with the result for
        // the caller.
        result.AuthenticatedManifest = manifest;
        result.LauncherManifest = raw;
        result.LauncherPointer = pointer;
        return result;
    }
}
}
