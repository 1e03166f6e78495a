/*
 * Keeps the update engine's local state on disk: per-file hashes, the clean-snapshot marker,
 * pending and native-install journals, and installed release records, all kept inside the work
 * directory. Snapshot hashes every manifest file under the game root, reusing cached hashes keyed
 * by a length-and-write-time stamp, and saves the cache; SaveCleanSnapshot and HasCleanSnapshot
 * then tie that cache stamp to a release so a later run can skip hashing. Target and Internal
 * confine every path to the game root or a fixed set of work file names, and NoReparse rejects
 * linked folders and files on the way. AtomicWrite backs every state write, and WriteClientFile
 * adds a move-aside path for locked client files. The rest covers progress throttling, network
 * retry, display titles and pack checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenroRio {
    public sealed partial class UpdateEngine {
        /// <summary>
        /// Writes UTF-8 with no byte order mark and throws on invalid bytes or characters, so a
        /// damaged state file fails to read instead of decoding to replacement characters.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        void CheckNativeInstall(UpdateManifest manifest) {
            // Pending files are reloaded and checked before the journal is looked at, so a bad
            // pending target throws even when no native-install journal exists.
            pendingFiles = ReadPending(root);
            ValidatePendingFiles();
            string journal = Internal("native-install.json");
            if (!File.Exists(journal)) return;
            var native = Serializer().Deserialize<NativeInstallBarrier>(File.ReadAllText(journal, Utf8));
            // With no manifest the map is empty, so any journal that lists at least one file
            // counts as unfinished; a journal with no files is always cleared.
            var published = manifest == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : manifest.files.ToDictionary(file => file.path, file => file.sha256, StringComparer.OrdinalIgnoreCase);
            // An entry is unfinished if the manifest lacks its path, publishes a different hash
            // for it, or its pending target does not yet hold that hash.
            bool unfinished = native.files.Any(file =>
                !published.ContainsKey(file.path) ||
                published[file.path] != file.sha256 ||
                !Matches(PendingTarget(file.path), file.sha256));
            // When every entry is settled the journal is deleted and the pending list reread; when
            // any entry is unfinished the journal is left in place.
            if (!unfinished) { File.Delete(journal); pendingFiles = ReadPending(root); return; }
        }

        /// <summary>
        /// Throws on the first pending entry whose target is missing or has a different hash.
        /// </summary>
        void ValidatePendingFiles() {
            foreach (var pending in pendingFiles.Values) {
                if (!Matches(PendingTarget(pending.path), pending.sha256)) {
                    // The clean snapshot is dropped before throwing, so the next run cannot skip
                    // hashing on the strength of a stale marker.
                    InvalidateCleanSnapshot(work);
                    throw new UnknownGameFileException(pending.path);
                }
            }
        }

        /// <summary>
        /// Produces "length|ticks"; for example a 1024-byte file with write time 5000 ticks gives
        /// "1024|5000". Any change in size or UTC write time gives a new stamp, and the cached hash
        /// for the file no longer matches.
        /// </summary>
        static string FileStamp(FileInfo info) {
            return info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// These four types count as recoverable state failures; callers swallow or downgrade them
        /// and let any other exception propagate.
        /// </summary>
        static bool SnapshotStateError(Exception error) {
            return error is IOException || error is UnauthorizedAccessException ||
                error is InvalidDataException || error is ArgumentException;
        }

        /// <summary>
        /// Deletes the clean-snapshot marker. If that fails with a state error and required is set,
        /// the hash cache is deleted instead, so the cache stamp kept in the marker can no longer
        /// match and HasCleanSnapshot returns false. Errors raised while deleting the cache
        /// propagate.
        /// </summary>
        internal static void InvalidateCleanSnapshot(string stateDirectory, bool required = false) {
            string path = Path.Combine(stateDirectory, CleanSnapshotFile);
            try { NoReparse(path); File.Delete(path); }
            catch (Exception error) {
                if (!SnapshotStateError(error)) throw;
                if (required) {
                    string cache = Path.Combine(stateDirectory, "hashcache.json");
                    NoReparse(cache); File.Delete(cache);
                }
            }
        }

        /// <summary>
        /// Returns true only when the marker has exactly four lines (release id, manifest hash, UTC
        /// round-trip time, cache stamp) matching the pointer, the cache file still has the
        /// recorded stamp, and the loaded cache is non-empty and holds an entry for every manifest
        /// path.
        /// </summary>
        bool HasCleanSnapshot(UpdatePointer pointer, UpdateManifest manifest) {
            try {
                string path = Path.Combine(work, CleanSnapshotFile);
                NoReparse(path);
                if (!File.Exists(path)) return false;
                string[] parts = ReadStateText(path, 512).Split('\n');
                // Any marker written for another release or manifest makes the whole snapshot
                // unusable.
                if (parts.Length != 4 || parts[0] != pointer.release_id || parts[1] != pointer.manifest_sha256) return false;
                DateTimeOffset checkedAt;
                // The "o" format with a zero offset only accepts the UTC form that
                // SaveCleanSnapshot writes.
                if (!DateTimeOffset.TryParseExact(parts[2], "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out checkedAt) || checkedAt.Offset != TimeSpan.Zero) return false;
                string cache = Internal("hashcache.json");
                // The stamp is checked again after loading, so a cache rewritten between the first
                // check and the load is caught.
                if (FileStamp(new FileInfo(cache)) != parts[3]) return false;
                // This replaces sessionHashCache even when the method then returns false.
                sessionHashCache = LoadHashCache();
                return FileStamp(new FileInfo(cache)) == parts[3] && sessionHashCache.Count != 0 &&
                    manifest.files.All(file => sessionHashCache.ContainsKey(file.path));
            } catch (Exception error) {
                // A missing cache file makes FileInfo.Length throw FileNotFoundException, an
                // IOException, which lands here and yields false.
                if (!SnapshotStateError(error)) throw;
                return false;
            }
        }

        void SaveCleanSnapshot(UpdatePointer pointer) {
            // snapshotCacheStamp is only set once Snapshot has saved the cache, so no marker is
            // written for a cache that failed to persist.
            if (snapshotCacheStamp == null) return;
            try {
                string path = Path.Combine(work, CleanSnapshotFile);
                NoReparse(path);
                // The line order must match what HasCleanSnapshot splits and compares.
                AtomicWrite(path, Utf8.GetBytes(string.Join("\n", new[] {
                    pointer.release_id, pointer.manifest_sha256,
                    DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    snapshotCacheStamp
                })));
            }
            catch (Exception error) { if (!SnapshotStateError(error)) throw; }
        }

        /// <summary>
        /// Cache values have the form "&lt;64-hex hash&gt;|&lt;stamp&gt;", so their length must be
        /// 65 plus the stamp length. With stamp "1024|5000" (9 characters) a valid value is 74
        /// characters ending in "|1024|5000", and the first 64 characters are returned. A missing
        /// entry, null value or stale stamp gives null.
        /// </summary>
        static string CachedHash(Dictionary<string, string> cache, string path, string stamp) {
            string value;
            if (cache == null || !cache.TryGetValue(path, out value) || value == null || value.Length != 65 + stamp.Length ||
                !value.EndsWith("|" + stamp, StringComparison.Ordinal)) return null;
            return value.Substring(0, 64);
        }

        /// <summary>
        /// Executables, libraries and script files bypass the stamp cache and are always hashed;
        /// the match ignores case and is anchored at the end of the path.
        /// </summary>
        static bool AlwaysHash(string path) {
            return Regex.IsMatch(path, @"\.(?:exe|dll|sys|bat|cmd|ps1|ocx)\z", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Fast check that every manifest file is already in place without a full Snapshot. It
        /// gives up at once when files are pending, no session cache is loaded, or the cache file
        /// is gone.
        /// </summary>
        bool TimerFilesMatch(UpdateManifest manifest, CancellationToken token) {
            if (pendingFiles.Count != 0 || sessionHashCache == null || !File.Exists(Internal("hashcache.json"))) return false;
            // At least four workers run even on machines with fewer processors; a cancelled token
            // makes ForEach throw OperationCanceledException instead of returning.
            var loop = new ParallelOptions {
                MaxDegreeOfParallelism = Math.Max(4, Environment.ProcessorCount), CancellationToken = token
            };
            return Parallel.ForEach(manifest.files, loop, (file, state) => {
                try {
                    var info = new FileInfo(Target(file.path));
                    // A missing file, a hash mismatch, or a read error of the three caught types
                    // calls Stop, and IsCompleted is then false; other exceptions leave ForEach as
                    // an AggregateException.
                    if (info.Exists && (AlwaysHash(file.path) ? (HashFile(info.FullName) == file.sha256 || IsOwnLauncher(file))
                        : CachedHash(sessionHashCache, file.path, FileStamp(info)) == file.sha256)) return;
                } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (InvalidDataException) { }
                state.Stop();
            }).IsCompleted;
        }

        /// <summary>
        /// Returns path to hash for every manifest file, with null for files that are absent, and
        /// saves the merged hash cache even when hashing fails partway.
        /// </summary>
        Dictionary<string, string> Snapshot(UpdateManifest manifest, Action<UpdateProgress> progress = null) {
            // Clearing the stamp first keeps SaveCleanSnapshot from using a stamp left over from
            // an earlier scan.
            SnapshotCount++; snapshotCacheStamp = null;
            var values = new string[manifest.files.Length];
            bool fullVerify = FullVerify;
            // FullVerify is a one-shot request and is consumed by this call.
            FullVerify = false;
            if (sessionHashCache == null) sessionHashCache = LoadHashCache();
            // Progress is only reported for a forced verify or the first scan of a session with an
            // empty cache; later scans are mostly cache hits.
            bool fullScan = fullVerify || (!scanStarted && sessionHashCache.Count == 0);
            if (fullScan) FullScanCount++;
            scanStarted = true;
            // On a full verify lookups use an empty cache, so every file is rehashed, and the
            // entries carried into the new cache are dropped as well.
            var cache = fullVerify ? new Dictionary<string, string>() : sessionHashCache;
            var fresh = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(cache, StringComparer.OrdinalIgnoreCase);
            Action<int> reportFiles = fullScan
                ? FileProgress(progress, "check", "เวอร์ชัน " + manifest.game_version, manifest, manifest.files.Length)
                : null;
            int checkedFiles = 0;
            LauncherLog.Check(root, manifest.game_version, 0, manifest.files.Length);
            try {
                Parallel.For(0, manifest.files.Length, new ParallelOptions {
                    MaxDegreeOfParallelism = Math.Max(4, Environment.ProcessorCount)
                }, i => {
                    var file = manifest.files[i];
                    string relative = file.path;
                    try {
                        string full = Target(relative);
                        if (File.Exists(full)) {
                            string stamp = FileStamp(new FileInfo(full));
                            // Pending files, always-hash types and paths queued in repairPaths are
                            // hashed afresh; any other file uses its cached hash when the stamp
                            // still matches.
                            bool forceHash = pendingFiles.ContainsKey(relative) || AlwaysHash(relative);
                            if (!forceHash && !repairPaths.Contains(relative)) values[i] = CachedHash(cache, relative, stamp);
                            if (values[i] == null) { values[i] = HashFile(full); fresh[relative] = values[i] + "|" + stamp; }
                        }
                    }
                    catch { repairDiagnostics[relative] = file; throw; }
                    PendingFile pending;
                    // A file counts as a mismatch unless it matches the manifest, matches its own
                    // pending entry, or is the launcher itself; a missing file (null hash) counts
                    // too.
                    if (!IsOwnLauncher(file) && values[i] != file.sha256 && (!pendingFiles.TryGetValue(relative, out pending) || pending.sha256 != values[i])) {
                        repairDiagnostics[relative] = file; LauncherLog.File(root, "file-mismatch", relative, values[i], file.sha256);
                    }
                    int done = Interlocked.Increment(ref checkedFiles);
                    if (reportFiles != null) reportFiles(done);
                });
            } catch (AggregateException error) { throw error.Flatten().InnerExceptions[0]; }
            finally {
                LauncherLog.Check(root, manifest.game_version, checkedFiles, manifest.files.Length);
                // The finally block keeps hashes computed before a failure, clears repairPaths and
                // saves the cache; a failed save leaves snapshotCacheStamp null.
                sessionHashCache = fresh.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
                repairPaths.Clear();
                try {
                    Save("hashcache.json", sessionHashCache);
                    snapshotCacheStamp = FileStamp(new FileInfo(Internal("hashcache.json")));
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // Manifest paths that differ only in case make ToDictionary throw, because the
            // comparer ignores case.
            return manifest.files.Select((file, i) => new { path = file.path, hash = values[i] })
                .ToDictionary(x => x.path, x => x.hash, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any read or parse failure gives an empty cache, which only costs a rehash of every file.
        /// </summary>
        Dictionary<string, string> LoadHashCache() {
            try {
                string path = Internal("hashcache.json");
                return File.Exists(path) ? new Dictionary<string, string>(
                    Serializer().Deserialize<Dictionary<string, string>>(ReadStateText(path, MaxEnvelopeBytes)),
                    StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>();
            } catch (Exception) { return new Dictionary<string, string>(); }
        }

        /// <summary>
        /// Re-snapshots the manifest and throws IOException if any file's hash differs from the
        /// earlier snapshot, including a file that appeared or vanished; before must hold every
        /// manifest path.
        /// </summary>
        void RequireUnchanged(UpdateManifest manifest, Dictionary<string, string> before) {
            var current = Snapshot(manifest);
            foreach (var file in manifest.files) {
                if (current[file.path] != before[file.path]) throw new IOException("ไฟล์เปลี่ยนระหว่างตรวจแพตช์ หยุดเพื่อรักษางานใหม่: " + file.path);
            }
        }

        /// <summary>
        /// Accepts exactly 64 lowercase hex characters; uppercase hashes are rejected.
        /// </summary>
        internal static bool IsHash(string value) { return value != null && Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z"); }

        /// <summary>
        /// Beyond SafeGamePath, a pending path must sit under data/ or textures/ or equal one of
        /// the listed names; both checks are case-sensitive.
        /// </summary>
        public static bool SafePendingPath(string value) {
            if (!SafeGamePath(value)) return false;
            if (value.StartsWith("data/", StringComparison.Ordinal) || value.StartsWith("textures/", StringComparison.Ordinal)) return true;
            return new[] { "GameClient.exe", "RANPerfHUD.dll", "RPThai43.dll", "BugTrap.dll", "RPGuard.dll", "RANClient-Test.ini", "param.ini", "RANPerfHUD.dll.enc", "RPGuard.dll.enc", "protected-launch-manifest.json", "SOLBELOR Protected Launch.exe" }.Contains(value, StringComparer.Ordinal);
        }

        /// <summary>
        /// Walks from the full path up to the volume root and throws if any existing directory on
        /// the way is a reparse point.
        /// </summary>
        internal static void NoReparse(string path) {
            for (var current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("ไม่รองรับโฟลเดอร์เชื่อมโยงในตำแหน่งติดตั้ง: " + path);
            // DirectoryInfo reports a file path as not existing, so the file itself needs this
            // separate check.
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("ไฟล์ติดตั้งเป็นทางเชื่อมโยง: " + path);
        }

        /// <summary>
        /// Maps a manifest path to a full path under root, after the policy check, and rejects
        /// anything that normalizes outside it. For root C:\Game, "../Game2/x" becomes C:\Game2\x,
        /// which fails the C:\Game\ prefix test.
        /// </summary>
        string Target(string relative) {
            if (!AllowedPath(relative, activePolicy)) throw new InvalidDataException("ตำแหน่งไฟล์ไม่อยู่ในขอบเขตอัปเดต: " + relative);
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ไฟล์อยู่นอกโฟลเดอร์เกม");
            NoReparse(full); return full;
        }

        /// <summary>
        /// Only these fixed names and hash-named artifacts can be addressed in the work directory,
        /// so callers cannot reach other files through it.
        /// </summary>
        string Internal(string name) {
            if (!Regex.IsMatch(name, @"\A(?:accepted\.json|hashcache\.json|installed\.json|installed-release\.json|pending\.json|journal\.json|native-install\.json|update\.lock|[a-f0-9]{64}\.(?:part|blob|bak|unpack|pack\.part|manifest))\z")) throw new InvalidDataException("ตำแหน่งงานอัปเดตไม่ถูกต้อง");
            string path = Path.Combine(work, name); NoReparse(path); return path;
        }

        /// <summary>
        /// The temporary file sits in the target's own directory, so Replace or Move stays on one
        /// volume; CreateNew with a random name never overwrites an existing file.
        /// </summary>
        internal static void AtomicWrite(string path, byte[] bytes) {
            string temporary = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // Flush(true) pushes the bytes to disk before the swap, so the target never holds
                // a partly written file.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Serializes to UTF-8 without a byte order mark and writes through AtomicWrite to an
        /// allowed work file name.
        /// </summary>
        void Save(string name, object value) { AtomicWrite(Internal(name), Utf8.GetBytes(Serializer().Serialize(value))); }

        /// <summary>
        /// Returns null when the entry has no locked-file name, otherwise the move-aside path for
        /// it. Forward and rollback copies use different suffixes so they cannot overwrite each
        /// other.
        /// </summary>
        string LockedOld(UpdateBackup entry, bool rollback = false) {
            if (entry.locked_old == null) return null;
            if (!Regex.IsMatch(entry.locked_old, @"\A[a-f0-9]{32}\z")) throw new InvalidDataException("Invalid locked-file journal");
            // Called only to validate the entry path; it throws for paths outside the game root.
            Target(entry.path);
            string path = Path.Combine(work, "locked-old", entry.locked_old + (rollback ? ".rollback.old" : ".old"));
            NoReparse(path);
            return path;
        }

        static bool IsReplacementLock(Exception error) {
            // Only the low 16 bits of HResult are compared, against the Win32 codes 5 and 32.
            int win32 = error.HResult & 0xffff;
            return (error is IOException || error is UnauthorizedAccessException) && (win32 == 5 || win32 == 32);
        }

        /// <summary>
        /// Renames the current client file into locked-old so a new copy can be written at its
        /// path; throws when the entry has no recovery name.
        /// </summary>
        void MoveLockedOld(UpdateBackup entry, bool rollback) {
            string recovery = LockedOld(entry, rollback);
            if (recovery == null) throw new IOException("Locked-file recovery unavailable for this journal");
            Directory.CreateDirectory(Path.GetDirectoryName(recovery)); NoReparse(recovery);
            File.Move(Target(entry.path), recovery);
        }

        void WriteClientFile(UpdateBackup entry, byte[] bytes, bool rollback = false) {
            string full = Target(entry.path);
            try {
                // Opening with FileShare.None detects a file held by another process before
                // anything is replaced.
                if (File.Exists(full)) using (new FileStream(full, FileMode.Open, FileAccess.Write, FileShare.None)) { }
                AtomicWrite(full, bytes);
            } catch (Exception error) {
                // The move-aside retry only runs for a lock-type error on an existing file whose
                // entry names a recovery file; every other failure is rethrown.
                if (!IsReplacementLock(error) || entry.locked_old == null || !File.Exists(full)) throw;
                MoveLockedOld(entry, rollback); AtomicWrite(full, bytes);
            }
        }

        /// <summary>
        /// Best-effort recursive delete: every error is swallowed, and a reparse-point file or
        /// directory makes NoReparse throw, so it is skipped rather than followed.
        /// </summary>
        void CleanLockedOld(string directory) {
            try {
                NoReparse(directory); if (!Directory.Exists(directory)) return;
                foreach (string file in Directory.GetFiles(directory)) try { NoReparse(file); File.Delete(file); } catch { }
                foreach (string child in Directory.GetDirectories(directory)) CleanLockedOld(child);
                try { Directory.Delete(directory); } catch { }
            } catch { }
        }

        /// <summary>
        /// Returns false for a missing file instead of hashing it.
        /// </summary>
        internal static bool Matches(string path, string hash) { return File.Exists(path) && HashFile(path) == hash; }

        void Installed(UpdateManifest manifest, byte[] raw) {
            // The signed release bytes are written and read back byte for byte before the summary
            // is saved, so installed.json is not saved unless the release record it describes was
            // stored intact.
            AtomicWrite(Internal("installed-release.json"), raw);
            if (!File.ReadAllBytes(Internal("installed-release.json")).SequenceEqual(raw)) throw new IOException("บันทึก installed-release.json หลังติดตั้งไม่ตรง · ตรวจและซ่อมไฟล์");
            Save("installed.json", new { manifest.sequence, manifest.release_id, manifest.game_version, patch_title=DisplayTitle(manifest), manifest.patch_ids, manifest.notes });
        }

        /// <summary>
        /// Builds a throwaway engine only to reach Internal and Manifest; returns null when no
        /// release record exists.
        /// </summary>
        public static UpdateManifest ReadInstalledManifest(string clientRoot, UpdateTrust identity) {
            var engine = new UpdateEngine(clientRoot, identity, () => false, null, null, null);
            string path = engine.Internal("installed-release.json");
            if (!File.Exists(path)) return null;
            try { return engine.Manifest(ReadBoundedBytes(path, MaxEnvelopeBytes)); }
            catch (Exception error) {
                // Format, I/O and signature failures become one InvalidDataException carrying the
                // original message; other exception types pass through unchanged.
                if (!(error is IOException) && !(error is InvalidDataException) && !(error is ArgumentException) && !(error is InvalidOperationException) && !(error is FormatException) && !(error is CryptographicException)) throw;
                throw new InvalidDataException("ตรวจ .ran-update/installed-release.json ไม่ผ่าน: " + error.Message + " · รอผู้ดูแลคืนบันทึก release ที่ลงลายเซ็นถูกต้อง", error);
            }
        }

        /// <summary>
        /// Uses the trimmed title, else the first line of the notes, else a version label; for
        /// example notes "Fix A\r\nMore" give "Fix A".
        /// </summary>
        public static string DisplayTitle(UpdateManifest manifest) {
            if (!string.IsNullOrWhiteSpace(manifest.patch_title)) return manifest.patch_title.Trim();
            string firstLine = (manifest.notes ?? "").Replace("\r", "").Split('\n')[0].Trim();
            if (!string.IsNullOrEmpty(firstLine)) return firstLine;
            return "อัปเดตเกม " + manifest.game_version;
        }

        /// <summary>
        /// PendingFiles is copied into a new array from the current pendingFiles.
        /// </summary>
        UpdateResult Described(UpdateManifest manifest, bool ready, bool waiting = false, string error = null, string previousGameVersion = null) {
            return new UpdateResult { Ready = ready, WaitingForGame = waiting, Error = error,
                GameVersion = manifest.game_version, Notes = manifest.notes, PatchTitle = DisplayTitle(manifest),
                PatchIds = manifest.patch_ids, ReleaseId = manifest.release_id,
                PendingFiles = pendingFiles.Values.ToArray(),
                PreviousGameVersion = previousGameVersion };
        }

        /// <summary>
        /// Returns null instead of throwing when the summary is absent, larger than 16 KiB,
        /// unreadable, or has a release id that is not a hyphenated GUID, a version that is empty
        /// or over 32 characters, a title over 120 or notes over 2000 characters.
        /// </summary>
        public UpdateResult InstalledInformation() {
            try {
                string file = Internal("installed.json");
                if (!File.Exists(file)) return null;
                if (new FileInfo(file).Length > 16 * 1024) return null;
                // The strict encoding throws DecoderFallbackException on bad bytes, which is an
                // ArgumentException and so also yields null.
                var manifest = Serializer().Deserialize<UpdateManifest>(File.ReadAllText(file, Utf8));
                Guid parsedRelease;
                if (manifest == null || !Guid.TryParseExact(manifest.release_id, "D", out parsedRelease) ||
                    string.IsNullOrEmpty(manifest.game_version) || manifest.game_version.Length > 32 ||
                    (manifest.patch_title ?? "").Length > 120 || (manifest.notes ?? "").Length > 2000) return null;
                return Described(manifest, false);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Deletes only hash-named download and unpack artifacts; the JSON state files and
        /// update.lock do not match the pattern and stay.
        /// </summary>
        void CleanCompletedCache() {
            foreach (string file in Directory.GetFiles(work)) {
                if (!Regex.IsMatch(Path.GetFileName(file), "\\A[a-f0-9]{64}\\.(?:bak|blob|part|unpack|pack\\.part|manifest)\\z")) continue;
                // NoReparse sits outside the inner try, so a linked artifact stops the cleanup
                // with an exception, while a file that is busy or denied is just skipped.
                NoReparse(file); try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Does nothing without a progress callback; the release fields are left null when no
        /// manifest is given.
        /// </summary>
        static void Report(Action<UpdateProgress> progress, string phase, string title, string detail, double percent, bool indeterminate, UpdateManifest manifest = null, int done = 0, int total = 0) {
            if (progress != null) progress(new UpdateProgress { Phase = phase, Done = done, Total = total, Title = title, Detail = detail, Percent = percent, Indeterminate = indeterminate, GameVersion = manifest == null ? null : manifest.game_version, PatchTitle = manifest == null ? null : DisplayTitle(manifest), PatchIds = manifest == null ? null : manifest.patch_ids, ReleaseId = manifest == null ? null : manifest.release_id });
        }

        /// <summary>
        /// Sends an initial 0% report (100% when total is 0) and returns a throttled callback, or
        /// null without a progress callback.
        /// </summary>
        static Action<int> FileProgress(Action<UpdateProgress> progress, string phase, string detail, UpdateManifest manifest, int total) {
            if (progress == null) return null;
            Report(progress, phase, "กำลังตรวจไฟล์เกม…", detail, total == 0 ? 100 : 0, false, manifest, 0, total);
            var clock = Stopwatch.StartNew(); object sync = new object(); int reported = 0;
            return delegate(int done) {
                lock (sync) {
                    // The lock is needed because callbacks come from parallel workers. Counts at
                    // or below the last report are dropped, and a report is skipped if under 100
                    // ms have passed since the last one, unless done equals total. With total 500,
                    // calls inside the first 100 ms are dropped, a later one such as 37 is
                    // reported and restarts the clock, and 500 is always sent.
                    if (done <= reported || (done < total && clock.ElapsedMilliseconds < 100)) return;
                    Report(progress, phase, "กำลังตรวจไฟล์เกม…", detail, 100.0 * done / total, false, manifest, done, total);
                    reported = done; clock.Restart();
                }
            };
        }

        /// <summary>
        /// Socket resets, aborts, timeouts and network outages count as transient; so do web errors
        /// with no HTTP response from the listed statuses, and HTTP 5xx responses, while 4xx does
        /// not. Otherwise the inner exception chain is searched.
        /// </summary>
        static bool Transient(Exception error) {
            SocketException socket = error as SocketException;
            if (socket != null) return socket.SocketErrorCode == SocketError.ConnectionReset || socket.SocketErrorCode == SocketError.ConnectionAborted || socket.SocketErrorCode == SocketError.TimedOut || socket.SocketErrorCode == SocketError.NetworkDown || socket.SocketErrorCode == SocketError.NetworkUnreachable;
            WebException web = error as WebException;
            if (web != null) {
                HttpWebResponse response = web.Response as HttpWebResponse;
                if (response == null) return web.Status == WebExceptionStatus.Timeout || web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ReceiveFailure || web.Status == WebExceptionStatus.SendFailure || web.Status == WebExceptionStatus.ConnectionClosed;
                int status = (int)response.StatusCode; return status >= 500 && status <= 599;
            }
            return error.InnerException != null && Transient(error.InnerException);
        }

        /// <summary>
        /// Makes at most three attempts, waiting 1 s after the first failure and 3 s after the
        /// second; the third failure is rethrown.
        /// </summary>
        static T RetryNetwork<T>(Func<T> action, CancellationToken token) {
            for (int attempt = 0; ; attempt++) {
                token.ThrowIfCancellationRequested();
                try { return action(); }
                catch (Exception error) {
                    token.ThrowIfCancellationRequested();
                    if (attempt >= 2 || !Transient(error)) throw;
                    // WaitOne returns true when the token is cancelled during the wait, which ends
                    // the retry with OperationCanceledException.
                    if (token.WaitHandle.WaitOne(attempt == 0 ? 1000 : 3000)) token.ThrowIfCancellationRequested();
                }
            }
        }


        /// <summary>
        /// Prefixes are matched ignoring case and in order; data/gui/ is grouped with textures, and
        /// any path not matched falls back to the last category.
        /// </summary>
        public static string DownloadCategory(string path) {
            if (path.StartsWith("sounds/", StringComparison.OrdinalIgnoreCase)) return "เสียง";
            if (path.StartsWith("textures/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("data/gui/", StringComparison.OrdinalIgnoreCase)) return "ภาพและหน้าจอ";
            if (path.StartsWith("data/glogic/level/", StringComparison.OrdinalIgnoreCase)) return "แผนที่";
            return "ข้อมูลเกม";
        }

        /// <summary>
        /// A pack must be a zip with a hyphenated GUID release id, a lowercase SHA-256, a size
        /// above zero and no more than MaxTotalBytes plus 16 MiB, and between 1 and
        /// MaxManifestFiles objects.
        /// </summary>
        static bool ValidPack(UpdatePack pack) {
            Guid release; if (pack == null || pack.format != "zip" || !Guid.TryParseExact(pack.release_id, "D", out release) ||
                !IsHash(pack.sha256) || pack.bytes <= 0 || pack.bytes > MaxTotalBytes + 16L * 1024 * 1024 ||
                pack.objects == null || pack.objects.Length == 0 || pack.objects.Length > MaxManifestFiles) return false;
            var seen = new HashSet<string>(StringComparer.Ordinal); long total = 0;
            foreach (var item in pack.objects) {
                // Each object needs a unique valid hash and a size from 0 to 256 MiB; the object
                // sizes together must not exceed MaxTotalBytes.
                if (item == null || !IsHash(item.sha256) || !seen.Add(item.sha256) || item.bytes < 0 ||
                    item.bytes > 256L * 1024 * 1024) return false;
                total += item.bytes;
            }
            return total <= MaxTotalBytes;
        }
    }
}
