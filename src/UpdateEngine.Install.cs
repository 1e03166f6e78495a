/*
 * Runs one update pass for the game folder while holding an exclusive lock file, and finishes or
 * rolls back an interrupted install recorded in journal.json. Run recovers any leftover journal,
 * then checks the fetched version pointer against the persisted accepted.json so an older or
 * conflicting release is refused. It takes a cached "ready" shortcut when every stored record
 * agrees with the pointer; otherwise it hashes the disk, downloads the changed objects, backs them
 * up, writes the journal, replaces the files and verifies them. Recover either confirms the new
 * release on disk or restores each journaled file, checking everything before it writes anything.
 * Both methods share pendingFiles, the clean snapshot and the verified launcher fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FenroRio {
    public sealed partial class UpdateEngine {
        /// <summary>
        /// Returns an UpdateResult for the waiting, ready or installed outcomes and throws on
        /// invalid metadata, disk changes or failed steps. forPlay and timerCheck may reuse a
        /// cached ready result, preferInstalled skips the network entirely, and startupCheck may
        /// skip full hashing when a clean snapshot is proven.
        /// </summary>
        private UpdateResult Run(Action<UpdateProgress> progress, CancellationToken token,
                bool forPlay, bool preferInstalled, bool timerCheck, bool startupCheck) {
            // Cleared on entry so no policy from an earlier run survives into this one.
            activePolicy = null;
            // Both directories go through NoReparse before anything under them is read or created.
            NoReparse(root);
            NoReparse(work);
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException("ไม่พบโฟลเดอร์เกม");
            Directory.CreateDirectory(work);
            var lockPath = Internal("update.lock");
            FileStream lockFile;
            try {
                // FileShare.None makes a second concurrent Run fail to open the lock. The using
                // block keeps the lock held through recovery, download and install until Run
                // returns.
                lockFile = new FileStream(lockPath,
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            } catch (IOException inner) {
                // Only the two listed low-word codes count as another holder and return
                // WaitingForUpdateLock. Any other IOException propagates.
                var code = inner.HResult & 0xFFFF;
                if (code != 32 && code != 33) throw;
                LauncherLog.Event(root, "update-lock-busy");
                return new UpdateResult { WaitingForUpdateLock = true };
            }
            using (lockFile) {
                token.ThrowIfCancellationRequested();
                // Captured before any step runs, because this flag later blocks the startup
                // shortcut and blocks saving a clean snapshot.
                var hadRepairPaths = repairPaths.Count != 0;
                if (FullVerify || hadRepairPaths) InvalidateCleanSnapshot(work, true);
                // A journal means the last install did not finish. startupCheck is forced off so
                // the startup shortcut further down cannot skip verification after recovery.
                if (File.Exists(Internal("journal.json"))) {
                    InvalidateCleanSnapshot(work, false);
                    startupCheck = false;
                    // If the game is running, the method returns without touching files and the
                    // journal stays in place for the next run.
                    if (gameRunning())
                        return new UpdateResult { WaitingForGame = true,
                            Error = "ออกจากเกมเพื่อกู้คืนอัปเดตครั้งก่อน" };
                    Report(progress, "recover", "กำลังกู้คืนการอัปเดต…",
                        "ตรวจชุดติดตั้งครั้งก่อน", 0, true);
                    Recover();
                }
                var installed = ReadInstalledManifest(root, trust);
                // Returns the installed release without contacting the server, after reloading and
                // validating the pending-file records.
                if (preferInstalled && installed != null) {
                    pendingFiles = ReadPending(root);
                    ValidatePendingFiles();
                    LauncherLog.Event(root, "local-installed-ready");
                    var local = Described(installed, true, false, null, null);
                    local.UsingInstalledRelease = true;
                    return local;
                }
                // Runs only after any journal recovery above has finished.
                CleanLockedOld(Path.Combine(work, "locked-old"));
                var previousGameVersion = installed == null ? null : installed.game_version;

                Report(progress, "connect", "กำลังตรวจอัปเดต…", "เชื่อมต่อข้อมูลเวอร์ชัน", 0, true);
                token.ThrowIfCancellationRequested();
                var pointerBytes = RetryNetwork(() => transport.Metadata("latest", token), token);
                var pointer = Verify<UpdatePointer>(pointerBytes);
                DateTimeOffset pointerExpires;
                // The pointer must match the trusted channel and profile, have a non-negative
                // sequence, and expire in the future but no later than PointerMaxHours from now. A
                // pointer that has already expired or expires beyond that window is rejected.
                if (pointer == null || pointer.schema_version != 1 || pointer.channel != trust.channel
                    || pointer.profile_id != trust.profile_id || pointer.sequence < 0
                    || !DateTimeOffset.TryParse(pointer.expires_at, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out pointerExpires)
                    || pointerExpires <= DateTimeOffset.UtcNow
                    || pointerExpires > DateTimeOffset.UtcNow.AddHours(PointerMaxHours))
                    throw new InvalidDataException("ข้อมูลเวอร์ชันหมดอายุหรือไม่รองรับ");
                // Without accepted.json, a default AcceptedUpdate is the baseline for the rollback
                // check below.
                var accepted = File.Exists(Internal("accepted.json"))
                    ? Serializer().Deserialize<AcceptedUpdate>(ReadStateText(Internal("accepted.json"), MaxEnvelopeBytes))
                    : new AcceptedUpdate();
                // Compare only trusted, server-format IDs/hashes; never accept a
                // manifest-provided release_id until its exact bytes match.
                if (pointer.sequence < accepted.sequence
                    || (pointer.sequence == accepted.sequence
                        && (pointer.release_id != accepted.release_id
                            || pointer.manifest_sha256 != accepted.manifest_sha256)))
                    throw new InvalidDataException("ตรวจพบข้อมูลเวอร์ชันย้อนหลังหรือขัดแย้ง");
                // Sequence 0 with no id and no hash means no release is published. Only the native
                // install check runs, and the current pending files are reported as ready.
                if (pointer.sequence == 0 && pointer.release_id == null && pointer.manifest_sha256 == null) {
                    CheckNativeInstall(null);
                    return new UpdateResult { Ready = true,
                        PendingFiles = pendingFiles.Values.ToArray(),
                        PreviousGameVersion = previousGameVersion };
                }
                Guid parsedRelease;
                // The release id must be a hyphenated GUID before it is put into the "releases/"
                // request path, and the manifest hash must pass IsHash.
                if (!Guid.TryParseExact(pointer.release_id, "D", out parsedRelease)
                    || !IsHash(pointer.manifest_sha256))
                    throw new InvalidDataException("ข้อมูลเวอร์ชันไม่ครบ");
                // Cached shortcut: no full verify or repair is pending, and the stored ready
                // result, ready manifest hash, installed manifest and accepted record all name
                // this pointer's release, sequence and hash.
                if (forPlay || timerCheck) {
                    if (!FullVerify && repairPaths.Count == 0 && readyForPlay != null
                        && readyForPlay.Ready && readyForPlay.ReleaseId == pointer.release_id
                        && readyManifestHash == pointer.manifest_sha256
                        && installed != null && installed.release_id == pointer.release_id
                        && installed.sequence == pointer.sequence
                        && accepted.sequence == pointer.sequence
                        && accepted.manifest_sha256 == pointer.manifest_sha256) {
                        // Parsed from the launcher manifest bytes kept with the earlier ready
                        // result, not fetched again.
                        var cachedManifest = Manifest(readyForPlay.LauncherManifest);
                        if (timerCheck) {
                            verifiedLauncherManifest = readyForPlay.LauncherManifest;
                            verifiedLauncherPointer = pointerBytes;
                        }
                        CheckNativeInstall(cachedManifest);
                        if (timerCheck) {
                            // Keep the safety timer fast, but do not claim "ready"
                            // if a bounded stat finds a swapped owner/application.
                            // A transient mismatch falls through to full verification.
                            if (!TimerFilesMatch(cachedManifest, token)) InvalidateCleanSnapshot(work, false);
                            else {
                                verifiedLauncherManifest = readyForPlay.LauncherManifest;
                                verifiedLauncherPointer = pointerBytes;
                                var ready = ReadyRelease(cachedManifest,
                                    verifiedLauncherManifest, pointerBytes, previousGameVersion);
                                LastRunReusedReady = true;
                                return ready;
                            }
                        } else {
                            // The play path trusts the cached match and does not run
                            // TimerFilesMatch.
                            verifiedLauncherManifest = readyForPlay.LauncherManifest;
                            verifiedLauncherPointer = pointerBytes;
                            var ready = ReadyRelease(cachedManifest,
                                verifiedLauncherManifest, pointerBytes, previousGameVersion);
                            LastRunReusedReady = true;
                            return ready;
                        }
                    }
                }

                // The local installed-release.json is reused only when its bytes hash to the
                // pointer's manifest hash. A read IOException just falls back to downloading.
                byte[] manifestBytes = null;
                var localManifestReused = false;
                try {
                    var localBytes = File.Exists(Internal("installed-release.json"))
                        ? File.ReadAllBytes(Internal("installed-release.json")) : null;
                    if (localBytes != null && Hash(localBytes) == pointer.manifest_sha256) {
                        manifestBytes = localBytes;
                        localManifestReused = true;
                    }
                } catch (IOException) { }
                if (manifestBytes == null)
                    manifestBytes = RetryNetwork(() => transport.Metadata(
                        "releases/" + pointer.release_id + ".json", token), token);
                // Whichever source supplied the bytes, they must hash to the pointer value, and
                // the parsed sequence and release id must equal the pointer's.
                if (Hash(manifestBytes) != pointer.manifest_sha256)
                    throw new InvalidDataException("รายการอัปเดตไม่ตรงกับเวอร์ชันล่าสุด");
                var manifest = Manifest(manifestBytes);
                if (manifest.sequence != pointer.sequence || manifest.release_id != pointer.release_id)
                    throw new InvalidDataException("รายการอัปเดตคนละเวอร์ชัน");
                verifiedLauncherManifest = manifestBytes;
                verifiedLauncherPointer = pointerBytes;
                CheckNativeInstall(manifest);
                // Only a plain startup check, not play or timer, clears sessionHashCache before
                // any hashing below.
                if (startupCheck && !forPlay && !timerCheck) sessionHashCache = null;
                // Startup shortcut: it needs the reused local manifest, matching installed and
                // accepted records, a clean snapshot and a TimerFilesMatch pass. Any miss falls
                // through to the full snapshot.
                if (startupCheck && !forPlay && !timerCheck && !FullVerify
                    && !hadRepairPaths && pendingFiles.Count == 0) {
                    if (localManifestReused && installed != null
                        && installed.release_id == pointer.release_id && installed.sequence == pointer.sequence
                        && accepted.sequence == pointer.sequence
                        && accepted.manifest_sha256 == pointer.manifest_sha256
                        && HasCleanSnapshot(pointer, manifest)
                        && TimerFilesMatch(manifest, token)) {
                        LastRunReusedReady = true;
                        return ReadyRelease(manifest, manifestBytes, pointerBytes, previousGameVersion);
                    }
                }
                InvalidateCleanSnapshot(work, false);
                // Maps every manifest path to its current disk hash. Later steps treat a null
                // entry as a missing file.
                var beforeStates = Snapshot(manifest, progress);
                // Preflight: a path with a pending record must still hash to that record, and
                // other non-launcher files must pass RequireKnownSource. This runs before
                // accepted.json is advanced, so a rejected disk state leaves it unchanged.
                foreach (var item in manifest.files) {
                    PendingFile pending;
                    if (pendingFiles.TryGetValue(item.path, out pending)) {
                        if (beforeStates[item.path] != pending.sha256)
                            throw new UnknownGameFileException(item.path);
                    } else if (!IsOwnLauncher(item)) {
                        RequireKnownSource(item, beforeStates[item.path]);
                    }
                }

                // Persisted before any download or replacement, so later runs refuse older
                // pointers even if this install fails.
                Save("accepted.json", new AcceptedUpdate {
                    sequence = pointer.sequence,
                    release_id = pointer.release_id,
                    manifest_sha256 = pointer.manifest_sha256
                });

                // Only files that are not the launcher, have no pending record and differ from the
                // manifest hash are replaced.
                var required = manifest.files.Where(f => !IsOwnLauncher(f)
                        && !pendingFiles.ContainsKey(f.path)
                        && beforeStates[f.path] != f.sha256).ToArray();
                // Nothing to replace: the release is recorded as installed. The snapshot is saved
                // only when every manifest file already matched and no repair or pending records
                // were involved.
                if (required.Length == 0) {
                    Installed(manifest, manifestBytes);
                    CleanCompletedCache();
                    if (!hadRepairPaths && pendingFiles.Count == 0
                        && manifest.files.All(file => beforeStates[file.path] == file.sha256))
                        SaveCleanSnapshot(pointer);
                    return ReadyRelease(manifest, manifestBytes, pointerBytes, previousGameVersion);
                }

                // The clean snapshot is dropped before any file changes.
                InvalidateCleanSnapshot(work, true);
                // Each file needs twice its size plus its existing target's size, plus three
                // copies of the manifest and 16 MiB. For example, a 10 MiB file over an 8 MiB
                // target with a 100 KiB manifest needs 20 + 8 + 0.3 + 16 ≈ 44.3 MiB.
                long needed = required.Sum(f => f.bytes * 2L
                    + (File.Exists(Target(f.path)) ? new FileInfo(Target(f.path)).Length : 0L))
                    + manifestBytes.LongLength * 3L + 16 * 1024 * 1024;
                if (freeSpace() < needed)
                    throw new IOException("พื้นที่ว่างไม่พอสำหรับดาวน์โหลดและสำรองไฟล์เกม");
                foreach (var file in required)
                    LauncherLog.File(root, "repair-start", file.path,
                        beforeStates[file.path], file.sha256);
                // If the game started during the download, the staged objects are reported as
                // downloaded and nothing is installed.
                DownloadObjects(manifest, required, progress, token);
                if (gameRunning())
                    return Described(manifest, false, true,
                        "ดาวน์โหลดพร้อมแล้ว · ออกจากเกมเพื่อติดตั้ง", previousGameVersion);
                token.ThrowIfCancellationRequested();
                // Re-checks the disk against the preflight hashes. It runs again after backups so
                // a change made while copying is also caught.
                RequireUnchanged(manifest, beforeStates);

                var backups = new List<UpdateBackup>();
                foreach (var file in required) {
                    var target = Target(file.path);
                    var before = beforeStates[file.path];
                    if (before != null) {
                        // The backup name is derived from the path's hash, so each path has one
                        // .bak that is overwritten. The copy must re-hash to the before value.
                        var backup = Internal(Hash(Utf8.GetBytes(file.path)) + ".bak");
                        File.Copy(target, backup, true);
                        if (!Matches(backup, before))
                            throw new IOException("สำรองไฟล์เกมไม่สำเร็จ: " + file.path);
                    }
                    // Files that did not exist get a record with a null before hash and no .bak.
                    // locked_old is a fresh random name per record.
                    var record = new UpdateBackup {
                        path = file.path, before_sha256 = before, after_sha256 = file.sha256,
                        locked_old = Guid.NewGuid().ToString("N")
                    };
                    backups.Add(record);
                }
                RequireUnchanged(manifest, beforeStates);
                var manifestHash = Hash(manifestBytes);
                var manifestFile = manifestHash + ".manifest";
                // The manifest envelope is written before the journal so that the journal's
                // manifest_file reference always resolves for Recover.
                WriteEnvelope(Internal(manifestFile), manifestBytes, manifestHash);
                // Written after all backups exist and before the first replacement. From here on,
                // its presence makes the next run call Recover.
                Save("journal.json", new UpdateTransaction { schema_version = 2, manifest_file = manifestFile,
                    manifest_sha256 = manifestHash, files = backups.ToArray() });
                try {
                    for (var i = 0; i < required.Length; i++) {
                        if (gameRunning()) throw new IOException("เกมถูกเปิดระหว่างติดตั้ง ต้องออกจากเกมเพื่อกู้คืน");
                        // Never replace a user-added/changed asset or a file
                        // inserted after the preflight barrier.
                        var p = Target(required[i].path);
                        // Re-checked just before each write: a file that was absent must still be
                        // absent, and an existing file must still hash to its before value.
                        if (backups[i].before_sha256 == null
                            ? File.Exists(p) : !Matches(p, backups[i].before_sha256))
                            throw new IOException("ไฟล์เกมเปลี่ยนระหว่างติดตั้ง: " + required[i].path);
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        NoReparse(p);
                        // The staged blob is named by its expected hash and re-hashed before its
                        // bytes are written.
                        var source = Internal(required[i].sha256 + ".blob");
                        if (!Matches(source, required[i].sha256))
                            throw new IOException("ไฟล์พักเปลี่ยนก่อนติดตั้ง: " + required[i].path);
                        WriteClientFile(backups[i], File.ReadAllBytes(source), false);
                        Report(progress, "install", "กำลังติดตั้งอัปเดต…",
                            (i + 1) + " / " + required.Length + " ไฟล์",
                            100.0 * (i + 1) / required.Length, false, manifest, i + 1, required.Length);
                        // Receives the count of files replaced so far.
                        if (afterReplace != null) afterReplace(i + 1);
                    }
                    int checkedFiles = 0;
                    // The total covers replaced files plus every pending file, which are
                    // re-checked at their own targets.
                    int checkTotal = required.Length + pendingFiles.Count;
                    var verifyProgress = FileProgress(progress, "verify", "ตรวจความถูกต้องหลังติดตั้ง",
                        manifest, checkTotal);
                    foreach (var file in required) {
                        PendingFile keptPending;
                        var expectedDisk = pendingFiles.TryGetValue(file.path, out keptPending)
                            ? keptPending.sha256 : file.sha256;
                        if (!Matches(Target(file.path), expectedDisk))
                            throw new IOException("ตรวจไฟล์หลังติดตั้งไม่ผ่าน: " + file.path + " · ตรวจและซ่อมไฟล์");
                        if (verifyProgress != null) verifyProgress(++checkedFiles);
                    }
                    foreach (var pending in pendingFiles.Values) {
                        if (!Matches(PendingTarget(pending.path), pending.sha256))
                            throw new UnknownGameFileException(pending.path);
                        if (verifyProgress != null) verifyProgress(++checkedFiles);
                    }
                    // The preflight hashes are overlaid with the new hashes, so RequireUnchanged
                    // checks the whole manifest against the expected post-install state.
                    var finalKnown = new Dictionary<string, string>(beforeStates, StringComparer.OrdinalIgnoreCase);
                    foreach (var file in required) finalKnown[file.path] = file.sha256;
                    RequireUnchanged(manifest, finalKnown);
                    // The installed record is written before the journal is deleted. A crash
                    // between the two leaves a journal that Recover will find already complete.
                    Installed(manifest, manifestBytes);
                    File.Delete(Internal("journal.json"));
                    CleanCompletedCache();
                    foreach (var file in required)
                        LauncherLog.File(root, "repair-success", file.path,
                            HashFile(Target(file.path)), file.sha256);
                } catch {
                    // Any failure rolls back unless the game is running; then the journal stays
                    // for the next run. The exception is rethrown either way.
                    if (!gameRunning()) Recover();
                    throw;
                }
                var final = ReadyRelease(manifest, manifestBytes, pointerBytes, previousGameVersion);
                final.UpdatedFiles = required.Length;
                // Sums the manifest sizes of the replaced files, not the bytes downloaded.
                final.UpdatedBytes = required.Sum(f => f.bytes);
                return final;
            }
        }
        /// <summary>
        /// Expects journal.json to exist. It is called at the start of Run and from Run's failure
        /// path.
        /// </summary>
        private void Recover() {
            var tx = Serializer().Deserialize<UpdateTransaction>(ReadStateText(Internal("journal.json"), MaxStateJsonBytes));
            // Schema 1 embeds the manifest as base64. Schema 2 references a separate envelope
            // named by its hash plus ".manifest". A journal that mixes the two forms is rejected.
            if (tx == null || tx.files == null
                    || (tx.schema_version != 1 && tx.schema_version != 2))
                throw new InvalidDataException("บันทึกกู้คืนไม่ถูกต้อง");
            byte[] manifestBytes;
            if (tx.schema_version == 1) {
                if (tx.manifest_file != null || tx.manifest_sha256 != null)
                    throw new InvalidDataException("Ambiguous legacy journal");
                manifestBytes = Convert.FromBase64String(tx.manifest);
            } else {
                if (tx.manifest != null || !IsHash(tx.manifest_sha256)
                        || tx.manifest_file != tx.manifest_sha256 + ".manifest")
                    throw new InvalidDataException("Invalid journal manifest reference");
                manifestBytes = ReadBoundedBytes(Internal(tx.manifest_file), MaxEnvelopeBytes);
                if (Hash(manifestBytes) != tx.manifest_sha256)
                    throw new InvalidDataException("Journal manifest SHA256 differs");
            }
            var manifest = Manifest(manifestBytes);
            pendingFiles = ReadPending(root);
            ValidatePendingFiles();
            // ToDictionary throws on paths that differ only by case, so a manifest with such
            // duplicates stops recovery.
            var files = manifest.files.ToDictionary(f => f.path, StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            UpdateFile file;
            foreach (var b in tx.files) {
                // Every entry must be non-null and unique, appear in the manifest, carry the
                // manifest's hash as its after value, and have a before value that is null or
                // passes IsHash.
                if (b == null || !seen.Add(b.path) || !files.TryGetValue(b.path, out file)
                        || b.after_sha256 != file.sha256
                        || (b.before_sha256 != null && !IsHash(b.before_sha256)))
                    throw new InvalidDataException("รายการกู้คืนไม่ตรงกับชุดอัปเดต · .ran-update/journal.json");
                // The results are discarded. Target and LockedOld run for every entry so that any
                // exception they raise stops recovery before a file is touched.
                Target(b.path); LockedOld(b, false);
            }
            // If every manifest file already holds its expected hash (the pending hash where one
            // is recorded), the install is confirmed rather than rolled back.
            bool verifiedAfter = manifest.files.All(f => Matches(Target(f.path),
                pendingFiles.ContainsKey(f.path) ? pendingFiles[f.path].sha256 : f.sha256));
            if (verifiedAfter) {
                Installed(manifest, manifestBytes);
                File.Delete(Internal("journal.json"));
                return; // exact new release: never restore a stale before-image
            }
            // First pass, read-only: each file must be at its before or after hash, or missing
            // with a verified locked-old copy, and any needed .bak must verify. Rollback starts
            // only when all entries pass.
            foreach (var b in tx.files) {
                // Paths with pending records are skipped in both passes.
                if (pendingFiles.ContainsKey(b.path)) continue; // content-safe resume
                var target = Target(b.path);
                var current = File.Exists(target) ? HashFile(target) : null;
                var oldPath = LockedOld(b, false); var afterPath = LockedOld(b, true);
                var oldOk = oldPath != null && File.Exists(oldPath)
                    && b.before_sha256 != null && Matches(oldPath, b.before_sha256);
                var afterOk = afterPath != null && File.Exists(afterPath)
                    && Matches(afterPath, b.after_sha256);
                if (current != b.before_sha256 && current != b.after_sha256
                        && (current != null || (!oldOk && !afterOk)))
                    throw new IOException("ไฟล์ใหม่อยู่นอกบันทึกกู้คืน หยุดเพื่อรักษางานล่าสุด: " + b.path);
                // A committed state may restore without a before-image, but the
                // retained user backup must be proven before leaving update mode.
                if (current != b.before_sha256 && b.before_sha256 != null
                        && !Matches(Internal(Hash(Utf8.GetBytes(b.path)) + ".bak"), b.before_sha256))
                    throw new IOException("ไฟล์สำรองไม่ผ่านการตรวจสอบ ยังเปิดเกมไม่ได้");
            }
            InvalidateCleanSnapshot(work, true);
            // Second pass restores files in reverse journal order.
            foreach (var b in tx.files.Reverse()) {
                if (pendingFiles.ContainsKey(b.path)) continue;
                if (gameRunning()) throw new IOException("ออกจากเกมก่อนกู้คืนอัปเดต");
                var target = Target(b.path);
                var current = File.Exists(target) ? HashFile(target) : null;
                var oldPath = LockedOld(b, false); var afterPath = LockedOld(b, true);
                var oldReady = oldPath != null && File.Exists(oldPath) && b.before_sha256 != null
                    && Matches(oldPath, b.before_sha256);
                var afterReady = afterPath != null && File.Exists(afterPath) && Matches(afterPath, b.after_sha256);
                if (current != b.before_sha256 && current != b.after_sha256
                        && (current != null || (!oldReady && !afterReady)))
                    throw new IOException("ไฟล์เปลี่ยนจากบันทึกกู้คืน ต้องตรวจสอบก่อนดำเนินการต่อ");
                // Files already at their before hash need nothing.
                if (current == b.before_sha256) continue;
                // Preference order: move the locked-old before-image back, first moving any
                // current file aside. Otherwise delete a file the install created, moving it aside
                // if it is locked. Otherwise rewrite the file from its verified .bak.
                if (oldReady) {
                    if (current != null) MoveLockedOld(b, true);
                    File.Move(oldPath, target);
                } else if (b.before_sha256 == null) {
                    try { File.Delete(target); } catch (Exception x) {
                        if (!IsReplacementLock(x) || b.locked_old == null) throw;
                        MoveLockedOld(b, true);
                    }
                } else {
                    var backup = Internal(Hash(Utf8.GetBytes(b.path)) + ".bak");
                    if (!Matches(backup, b.before_sha256))
                        throw new IOException("ไฟล์สำรองไม่ผ่านการตรวจสอบ ยังเปิดเกมไม่ได้");
                    WriteClientFile(b, File.ReadAllBytes(backup), true);
                }
                // After a restore, a created file must be gone and any other file must hash to its
                // before value.
                if (b.before_sha256 == null
                        ? File.Exists(target) : !Matches(target, b.before_sha256))
                    throw new IOException("ตรวจไฟล์หลังกู้คืนไม่ผ่าน: " + b.path
                        + " · เปิดโฟลเดอร์ log เพื่อให้ผู้ดูแลตรวจ");
            }
            // Pending files are validated again, and the journal is deleted only after every entry
            // has been restored.
            ValidatePendingFiles();
            File.Delete(Internal("journal.json"));
        }
    }
}
