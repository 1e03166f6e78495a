/*
 * Replaces the Launcher executable with a newer signed build through a journaled transaction kept
 * in a .launcher-update folder beside it. Stage verifies the signed manifest and pointer,
 * downloads the candidate as a .new file, checks its hash, size, version, flavor and embedded
 * trust, copies the current executable to helper.exe and saves a prepared journal. StartHelper
 * launches that copy, which through HelperMain and RunHelper waits for the parent to exit, swaps
 * the files and starts the new build with a nonce. It then waits for Acknowledge to write the
 * healthy file. The journal moves from prepared to swapped to success, or to rolledback when the
 * old build is restored, and Resume restarts an unfinished one. Paths pass through Safe, which
 * refuses a reparse point anywhere along them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using System.Web.Script.Serialization;

namespace FenroRio
{
    // Staged, signed single-file Launcher transaction.
    public sealed class LauncherSelfUpdate
    {
        /// <summary>
        /// The constructor requires this exact name, and it is also the path named in the download
        /// request.
        /// </summary>
        public const string FileName = "SOLBELOR Launcher.exe";
        /// <summary>
        /// Its length limit matches the bounded reads of the journal file.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = UpdateEngine.MaxStateJsonBytes };

        /// <summary>
        /// target is the resolved executable and directory is its folder. work is the
        /// .launcher-update folder that holds the journal, envelopes, locks, helper copy and health
        /// files.
        /// </summary>
        readonly string directory, work, target;
        readonly UpdateTrust trust;
        /// <summary>
        /// Process-wide, so each distinct skip summary is sent at most once per process, although
        /// it is still logged every time.
        /// </summary>
        static readonly HashSet<string> ReportedSkips = new HashSet<string>();

        /// <summary>
        /// Logs the event locally, then sends it through ClientReport, and wait is passed through
        /// to Send. Only the exception's type name and HResult are included, never its message.
        /// </summary>
        internal static void Report(string root, string phase, string reason, Exception error = null, bool wait = false)
        {
            string message = "self-update-" + phase;
            string summary = error == null ? reason : reason + " " + error.GetType().FullName + " 0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture);
            LauncherLog.Event(root, message + " " + summary);
            if (phase == "skip")
                lock (ReportedSkips) if (!ReportedSkips.Add(summary)) return;
            // Adds TLS 1.2 to the allowed protocols before sending; the OR keeps any flags already
            // set.
            if (ClientReport.Enabled) System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            ClientReport.Send(null, message, summary, wait);
        }

        /// <summary>
        /// Resolves the executable, requires its exact name and derives the work folder beside it.
        /// Safe then refuses the target or work path if a reparse point lies along either one.
        /// </summary>
        public LauncherSelfUpdate(string executable, UpdateTrust identity)
        {
            target = ResolveExecutable(executable);
            if (Path.GetFileName(target) != FileName) throw new InvalidDataException("Unexpected Launcher executable name");
            directory = Path.GetDirectoryName(target);
            work = Path.Combine(directory, ".launcher-update");
            trust = identity;
            Safe(target); Safe(work);
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, StringBuilder path, uint length, uint flags);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool MoveFileEx(string existing, string replacement, uint flags);

        /// <summary>
        /// Opens the path with no access rights, full read/write/delete sharing and OPEN_EXISTING.
        /// For directories it adds FILE_FLAG_BACKUP_SEMANTICS, which is needed to open a folder. It
        /// then asks Windows for the final path with links resolved.
        /// </summary>
        static string FinalPath(string path, bool directory)
        {
            using (Microsoft.Win32.SafeHandles.SafeFileHandle h = CreateFile(path, 0, 7, IntPtr.Zero, 3,
                (uint)(directory ? 0x02000000 : 0), IntPtr.Zero))
            {
                if (h.IsInvalid) throw new IOException("Cannot open Launcher path", System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                StringBuilder sb = new StringBuilder(32768);
                uint n = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0);
                // Zero means failure, and a result at or above the capacity means the buffer was
                // too small, so both throw instead of returning a truncated path.
                if (n == 0 || n >= sb.Capacity) throw new IOException("Cannot resolve Launcher path");
                string result = sb.ToString();
                // After the \\?\ prefix is removed, a network result takes the form
                // UNC\server\..., which fails the drive-letter check below.
                if (result.StartsWith(@"\\?\")) result = result.Substring(4);
                if (!Regex.IsMatch(result, @"\A[A-Za-z]:\\")) throw new IOException("Launcher update requires a local volume");
                return Path.GetFullPath(result);
            }
        }

        public static string ResolveDirectory(string path)
        {
            string result = FinalPath(path, true);
            Safe(result);
            return result;
        }

        /// <summary>
        /// Refuses a linked file, then resolves the folder and the file separately. The folder's
        /// final path plus FileName must equal the file's final path, compared case-insensitively.
        /// </summary>
        public static string ResolveExecutable(string executable)
        {
            string absolute = Path.GetFullPath(executable);
            FileAttributes attrs = File.GetAttributes(absolute);
            if ((attrs & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked Launcher file refused");
            string dir = FinalPath(Path.GetDirectoryName(absolute), true), file = FinalPath(absolute, false);
            if (!String.Equals(Path.Combine(dir, FileName), file, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Launcher file and directory resolve differently");
            // Only fixed and removable drives pass; network, optical and RAM drives throw.
            DriveInfo d = new DriveInfo(Path.GetPathRoot(file));
            if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) throw new IOException("Unsafe Launcher volume");
            Safe(file);
            return file;
        }

        /// <summary>
        /// Runs an optional step and turns any exception into false. When a root is given it
        /// reports the failure as resume-failed, and a log callback that throws is also swallowed.
        /// </summary>
        public static bool Optional(Func<bool> action, Action<string> log, string reportRoot = null)
        {
            try { return action(); }
            catch (Exception e)
            {
                if (reportRoot != null) Report(reportRoot, "helper", "resume-failed", e);
                try { log("Self-update skipped: " + e.GetType().FullName); } catch { }
                return false;
            }
        }

        /// <summary>
        /// True only for a swapped journal with this nonce whose envelopes still verify, with
        /// expiry not enforced. A damaged journal or envelope makes Read or Verified throw instead
        /// of returning false.
        /// </summary>
        public bool IsHealthCheck(string nonce)
        {
            string journal = At("journal.json");
            if (!File.Exists(journal)) return false;
            LauncherUpdateJournal j = Read();
            return j.nonce == nonce && j.state == "swapped" && Verified(j, false).launcher != null;
        }

        /// <summary>
        /// Null means no Launcher offer and passes. Otherwise both versions must parse with 0.5.4 ≤
        /// min_from ≤ version, the hash must be well formed, the size must be 1 byte to 16 MiB, the
        /// object must be objects/ plus the hash, and the flavor must be absent, player or test.
        /// For example, version 1.2.0 with min_from 0.5.3 throws.
        /// </summary>
        public static void ValidateRelease(LauncherRelease release)
        {
            if (release == null) return;
            Version version, minimum;
            if (!Version.TryParse(release.version, out version) || !Version.TryParse(release.min_from, out minimum) ||
                minimum < new Version("0.5.4") || minimum > version || !UpdateEngine.IsHash(release.sha256) || release.bytes < 1L ||
                release.bytes > 16777216L || release.@object != "objects/" + release.sha256 ||
                (release.flavor != null && release.flavor != "player" && release.flavor != "test"))
                throw new InvalidDataException("Invalid signed Launcher release");
        }

        /// <summary>
        /// Walks from the full path up to its root and throws if any existing component is a
        /// reparse point. Components that do not exist yet are skipped, so new files can be checked
        /// before they are created.
        /// </summary>
        static void Safe(string path) { for (string p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p)) if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked Launcher update path refused: " + path); }
        string At(string name) { string p = Path.Combine(work, name); Safe(p); return p; }
        /// <summary>
        /// Checks the path, then writes through UpdateEngine.AtomicWrite.
        /// </summary>
        static void Write(string path, byte[] bytes) { Safe(path); UpdateEngine.AtomicWrite(path, bytes); }
        void Save(LauncherUpdateJournal journal) { Write(At("journal.json"), Encoding.UTF8.GetBytes(Json.Serialize(journal))); }
        /// <summary>
        /// Reads at most MaxStateJsonBytes and strips a leading BOM. It then requires a
        /// 32-character lowercase hex nonce, as Guid's N format produces, a valid old hash and one
        /// of the four known states; anything else throws.
        /// </summary>
        LauncherUpdateJournal Read()
        {
            string path = At("journal.json");
            LauncherUpdateJournal j = Json.Deserialize<LauncherUpdateJournal>(Encoding.UTF8.GetString(
                UpdateEngine.ReadBoundedBytes(path, UpdateEngine.MaxStateJsonBytes)).TrimStart('\uFEFF'));
            if (j == null || !Regex.IsMatch(j.nonce ?? "", @"\A[a-f0-9]{32}\z") ||
                !UpdateEngine.IsHash(j.old_sha256) || !new[] {"prepared", "swapped", "success", "rolledback"}.Contains(j.state))
                throw new InvalidDataException("Invalid Launcher journal");
            return j;
        }

        /// <summary>
        /// Returns the envelope either from inline base64 when neither a file nor a hash is
        /// recorded, or from a work-folder file named hash plus suffix whose SHA-256 must equal
        /// that hash. Mixing the two forms throws, and with suffix .manifest the hash ab… must be
        /// stored as ab….manifest.
        /// </summary>
        byte[] Envelope(string legacy, string file, string hash, string suffix)
        {
            if (file == null && hash == null)
            {
                byte[] b = Convert.FromBase64String(legacy);
                if (b.Length > UpdateEngine.MaxEnvelopeBytes) throw new InvalidDataException("Launcher envelope too large");
                return b;
            }
            if (legacy != null || !UpdateEngine.IsHash(hash) || file != hash + suffix) throw new InvalidDataException("Invalid Launcher envelope reference");
            byte[] bytes = UpdateEngine.ReadBoundedBytes(At(file), UpdateEngine.MaxEnvelopeBytes);
            if (UpdateEngine.Hash(bytes) != hash) throw new InvalidDataException("Launcher envelope SHA256 differs");
            return bytes;
        }

        /// <summary>
        /// Verifies both signed envelopes against trust. Both must then have schema 1, the trusted
        /// channel and profile, the same GUID release_id and the same sequence of at least 1, and
        /// the pointer must name the manifest's hash. When fresh is set, the expiry must also fall
        /// after now and within PointerMaxHours; otherwise it only has to parse.
        /// </summary>
        UpdateManifest Verified(LauncherUpdateJournal journal, bool fresh)
        {
            byte[] manifestBytes = Envelope(journal.manifest, journal.manifest_file, journal.manifest_sha256, ".manifest");
            UpdateManifest manifest = UpdateEngine.VerifyEnvelope<UpdateManifest>(manifestBytes, trust);
            UpdatePointer pointer = UpdateEngine.VerifyEnvelope<UpdatePointer>(Envelope(journal.pointer, journal.pointer_file, journal.pointer_sha256, ".pointer"), trust);
            DateTimeOffset expiry;
            Guid release;
            if (manifest.schema_version != 1 || pointer.schema_version != 1 || manifest.channel != trust.channel ||
                manifest.profile_id != trust.profile_id || pointer.channel != trust.channel || pointer.profile_id != trust.profile_id ||
                !Guid.TryParseExact(manifest.release_id, "D", out release) || manifest.sequence < 1L ||
                manifest.sequence != pointer.sequence || manifest.release_id != pointer.release_id ||
                UpdateEngine.Hash(manifestBytes) != pointer.manifest_sha256 ||
                !DateTimeOffset.TryParse(pointer.expires_at, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry) ||
                (fresh && (expiry <= DateTimeOffset.UtcNow || expiry > DateTimeOffset.UtcNow.AddHours(UpdateEngine.PointerMaxHours))))
                throw new InvalidDataException("Launcher release identity/pointer changed or expired");
            ValidateRelease(manifest.launcher);
            // A missing flavor counts as player, so a test release passes ValidateRelease but is
            // refused here, as is a manifest without a Launcher.
            if (manifest.launcher == null || (manifest.launcher.flavor ?? "player") != "player")
                throw new InvalidDataException("Launcher build flavor differs");
            return manifest;
        }

        /// <summary>
        /// An instance is created inside a separate AppDomain, so the candidate assembly is loaded
        /// reflection-only there and unloaded with that domain.
        /// </summary>
        public sealed class ImageInspection : MarshalByRefObject
        {
            public void Verify(string path, string version, string flavor, string expectedTrust)
            {
                Assembly image = Assembly.ReflectionOnlyLoad(File.ReadAllBytes(path));
                Type engine = image.GetType("FenroRio.UpdateEngine", true);
                // Reads the compiled constants without running any candidate code; both must equal
                // the signed version and flavor.
                if ((string)engine.GetField("LauncherVersion").GetRawConstantValue() != version ||
                    (string)engine.GetField("BuildFlavor").GetRawConstantValue() != flavor)
                    throw new InvalidDataException("Launcher object version/flavor differs from signed pin");
                // The candidate's embedded trust must be enabled and keep the same channel,
                // profile, key and base URL, so an installed update stays on the same feed and
                // signer.
                using (Stream stream = image.GetManifestResourceStream("Launcher.UpdateTrust.json"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    UpdateTrust embedded = Json.Deserialize<UpdateTrust>(reader.ReadToEnd());
                    UpdateTrust expected = Json.Deserialize<UpdateTrust>(expectedTrust);
                    if (!embedded.enabled || embedded.channel != expected.channel || embedded.profile_id != expected.profile_id ||
                        embedded.modulus != expected.modulus || embedded.exponent != expected.exponent || embedded.base_url != expected.base_url)
                        throw new InvalidDataException("Launcher object changes release trust");
                }
            }
        }

        /// <summary>
        /// Keeps the file open with read-only sharing while it checks size and SHA-256 against the
        /// signed release, the executable image and the inspection. Other writers therefore cannot
        /// open it during these checks.
        /// </summary>
        public static void VerifyImage(string path, LauncherRelease release, UpdateTrust identity)
        {
            Safe(path); ValidateRelease(release);
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (fs.Length != release.bytes || UpdateEngine.HashFile(path) != release.sha256) throw new InvalidDataException("Launcher object SHA-256/size differs");
                LauncherChecks.VerifyExecutableImage(path);
                AppDomain inspect = AppDomain.CreateDomain("Launcher image inspection");
                // The trust crosses into the inspection domain as JSON and is deserialized there.
                // The domain is unloaded even when Verify throws.
                try { ((ImageInspection)inspect.CreateInstanceFromAndUnwrap(typeof(LauncherSelfUpdate).Assembly.Location, typeof(ImageInspection).FullName)).Verify(path, release.version, release.flavor ?? "player", Json.Serialize(identity)); }
                finally { AppDomain.Unload(inspect); }
            }
        }

        /// <summary>
        /// Returns false with a skip report when there is nothing to do, and true once a candidate
        /// is downloaded, verified and journaled as prepared. Verification, space and I/O failures
        /// throw.
        /// </summary>
        public bool Stage(byte[] manifest, byte[] pointer, IUpdateTransport transport, System.Threading.CancellationToken token)
        {
            LauncherLog.Event(directory, "self-update-check");
            if (manifest == null || pointer == null)
            {
                Report(directory, "skip", "no-authenticated-feed");
                return false;
            }
            // ValidateRelease runs before the reason checks, so a malformed offer throws instead
            // of being skipped.
            LauncherRelease release = UpdateEngine.VerifyEnvelope<UpdateManifest>(manifest, trust).launcher;
            ValidateRelease(release);
            Version current = new Version(UpdateEngine.LauncherVersion);
            // The checks run in order. Running 1.0.0 with an offer of 1.1.0 and min_from 1.0.5
            // gives below-min-from, while an offer of 1.0.0 stops at no-newer-version.
            string reason = release == null ? "no-offer" :
                (release.flavor ?? "player") != "player" ? "different-flavor" :
                new Version(release.version) <= current ? "no-newer-version" :
                current < new Version(release.min_from) ? "below-min-from" : null;
            if (reason != null)
            {
                Report(directory, "skip", reason);
                return false;
            }
            Directory.CreateDirectory(work);
            // helper.lock is held exclusively for all of staging, so Stage, Resume and RunHelper
            // cannot overlap. A second opener gets an IOException and does not wait.
            using (new FileStream(At("helper.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string journalPath = At("journal.json");
                if (File.Exists(journalPath))
                {
                    LauncherUpdateJournal previous = Read();
                    // An unfinished swap, or a prepared journal whose target no longer matches the
                    // old hash, has to be completed through Resume and the helper first.
                    if (previous.state == "swapped" || (previous.state == "prepared" && !Matches(target, previous.old_sha256)))
                    {
                        Report(directory, "skip", "recovery-required");
                        return false;
                    }
                    // A rollback is not a durable refusal of the exact
                    // same bits. Allow one fresh retry after a normal horizon.
                    if (previous.state == "rolledback")
                    {
                        // The journal's write time dates the rollback. For example, the same
                        // release hash 2 hours later is skipped, but after 6 hours, at a future
                        // timestamp or with a different hash it is retried.
                        TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(journalPath);
                        if (age >= TimeSpan.Zero && age < TimeSpan.FromHours(6.0) &&
                            Verified(previous, false).launcher.sha256 == release.sha256)
                        {
                            Report(directory, "skip", "rollback-cooldown");
                            return false;
                        }
                    }
                }
                string mhash = UpdateEngine.Hash(manifest), phash = UpdateEngine.Hash(pointer);
                // Envelopes are stored under their own hash, the names that Envelope later
                // demands.
                UpdateEngine.WriteEnvelope(At(mhash + ".manifest"), manifest, mhash);
                UpdateEngine.WriteEnvelope(At(phash + ".pointer"), pointer, phash);
                LauncherUpdateJournal journal;
                // The parent's pid and start time let the helper tell this process apart from a
                // later process that reuses the pid.
                using (Process parent = Process.GetCurrentProcess())
                    journal = new LauncherUpdateJournal { nonce = Guid.NewGuid().ToString("N"), state = "prepared",
                    old_sha256 = UpdateEngine.HashFile(target), manifest_file = mhash + ".manifest", manifest_sha256 = mhash,
                    pointer_file = phash + ".pointer", pointer_sha256 = phash, parent_pid = parent.Id, parent_started = parent.StartTime.ToUniversalTime().Ticks };
                // Checks the newly stored envelopes, including expiry, before anything is
                // downloaded.
                Verified(journal, true);
                // Requires three times the release size, twice the envelope bytes and 32 MiB to be
                // free. For example, a 10 MiB release with 20 KiB of envelopes needs about 62 MiB.
                if (new DriveInfo(Path.GetPathRoot(target)).AvailableFreeSpace < release.bytes * 3L + 2L * (manifest.Length + pointer.Length) + 32L * 1048576L)
                    throw new IOException("Insufficient Launcher update space");
                Safe(target + ".new");
                // Download progress is ignored; the hash, size and image of the result are checked
                // right after.
                transport.Download(new UpdateFile { path = LauncherSelfUpdate.FileName, bytes = release.bytes, sha256 = release.sha256, object_path = release.@object },
                    target + ".new", delegate (long count) { }, token);
                VerifyImage(target + ".new", release, trust);
                token.ThrowIfCancellationRequested();
                // The helper runs from this copy, so the target itself can be replaced while the
                // helper runs. The copy's hash must equal old_sha256.
                File.Copy(target, At("helper.exe"), true);
                if (UpdateEngine.HashFile(At("helper.exe")) != journal.old_sha256) throw new IOException("Launcher helper changed");
                // A healthy file from an earlier run is removed, and the journal is saved last, so
                // it only appears once the candidate and helper are in place.
                File.Delete(At("healthy")); Save(journal);
                LauncherLog.Event(directory, "self-update-staged");
                return true;
            }
        }

        /// <summary>
        /// Starts helper.exe with the journal nonce, then polls 100 times at 50 ms, about 5 s, for
        /// helper-ready to contain that nonce. An early exit, a timeout or any exception is
        /// reported and returns false.
        /// </summary>
        public bool StartHelper()
        {
            try
            {
                LauncherUpdateJournal j = Read();
                // Removes a readiness file left by an earlier helper, so only this run's write
                // counts.
                if (File.Exists(At("helper-ready"))) File.Delete(At("helper-ready"));
                using (Process helper = Process.Start(new ProcessStartInfo(At("helper.exe"), "--self-update-helper " + j.nonce) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory, WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    for (int i = 0; i < 100; i++)
                    {
                        if (File.Exists(At("helper-ready")) && File.ReadAllText(At("helper-ready")) == j.nonce) return true;
                        if (helper.HasExited) { Report(directory, "helper", "exited-before-ready"); return false; }
                        System.Threading.Thread.Sleep(50);
                    }
                }
                Report(directory, "helper", "ready-timeout");
            }
            catch (Exception e) { Report(directory, "helper", "start-failed", e); }
            return false;
        }

        /// <summary>
        /// Restarts an unfinished prepared or swapped transaction. The journal is read once to
        /// return early, then read again under helper.lock because a helper may have changed it in
        /// between. The target must hold either the old or the new build, and the parent fields are
        /// rebound to this process before the helper starts.
        /// </summary>
        public bool Resume()
        {
            if (!File.Exists(At("journal.json"))) return false;
            LauncherUpdateJournal j = Read();
            if (j.state != "prepared" && j.state != "swapped") return false;
            using (new FileStream(At("helper.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                j = Read();
                if (j.state != "prepared" && j.state != "swapped") return false;
                LauncherRelease release = Verified(j, false).launcher;
                if (!Matches(target, j.old_sha256) && !Matches(target, release.sha256)) throw new IOException("Launcher recovery conflict");
                using (Process current = Process.GetCurrentProcess()) { j.parent_pid = current.Id; j.parent_started = current.StartTime.ToUniversalTime().Ticks; }
                Save(j);
            }
            return StartHelper();
        }

        /// <summary>
        /// False when the file is missing; otherwise compares its SHA-256 with the hash.
        /// </summary>
        static bool Matches(string path, string hash) { Safe(path); return File.Exists(path) && UpdateEngine.HashFile(path) == hash; }
        /// <summary>
        /// With a nonce, starts the target in health-check mode; with null, starts it normally.
        /// </summary>
        Process Launch(string nonce) { return Process.Start(new ProcessStartInfo(target, nonce == null ? "" : "--self-update-health " + nonce) { UseShellExecute = false, WorkingDirectory = directory }); }
        /// <summary>
        /// Returns an exclusive lock file under .ran-update beside the executable, held while the
        /// executable is checked and replaced. The caller must dispose the stream to release it.
        /// </summary>
        FileStream UpdateLock()
        {
            string marker = Path.Combine(directory, ".ran-update"),
                   path = Path.Combine(marker, "update.lock");
            Safe(path); Directory.CreateDirectory(marker);
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Returns 0 on success or when the transaction already finished, 2 when the parent is
        /// still running after 30 s, and 1 after a failure and rollback attempt. Identity and
        /// version checks throw before any file is touched.
        /// </summary>
        public int RunHelper(string nonce)
        {
            Directory.CreateDirectory(work);
            using (new FileStream(At("helper.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                LauncherUpdateJournal j = Read();
                // The nonce from the command line and the helper's own bytes must both match the
                // journal.
                if (j.nonce != nonce || !Matches(At("helper.exe"), j.old_sha256)) throw new InvalidDataException("Launcher helper identity changed");
                LauncherRelease release = Verified(j, false).launcher;
                // LauncherVersion here is compiled into the helper, which is a copy of the old
                // build, so the release must be newer than it and allow upgrading from it.
                if (new Version(release.version) <= new Version(UpdateEngine.LauncherVersion) ||
                    new Version(release.min_from) > new Version(UpdateEngine.LauncherVersion))
                    throw new InvalidDataException("Launcher helper cannot downgrade or bypass min_from");
                if (j.state == "success" || j.state == "rolledback") { Report(directory, "skip", "transaction-finished", null, true); return 0; }
                // Written only after the checks above pass; this is what ends StartHelper's wait.
                Write(At("helper-ready"), Encoding.UTF8.GetBytes(nonce));
                try
                {
                    // Waits only when the start time matches the journal, because a different
                    // start time means the pid was reused. GetProcessById throws ArgumentException
                    // when the process has already exited.
                    using (Process parent = Process.GetProcessById(j.parent_pid))
                        if (parent.StartTime.ToUniversalTime().Ticks == j.parent_started && !parent.WaitForExit(30000)) { Report(directory, "helper", "parent-exit-timeout", null, true); return 2; }
                }
                catch (ArgumentException) { }
                Process candidate = null;
                // step and reason label the phase for the failure report and are advanced as the
                // work proceeds.
                string step = "swap", reason = "replace-failed";
                try
                {
                    if (j.state == "prepared")
                    {
                        // Verify inside the same lock as the
                        // replacement, so a second helper cannot change the
                        // candidate between validation and File.Replace.
                        using (FileStream updateLock = UpdateLock())
                        {
                            Verified(j, true);
                            Safe(target + ".old");
                            // If the old build is still in place, the candidate is rechecked and
                            // swapped in, with the old build kept as .old. Otherwise only an
                            // earlier swap is accepted, with the new build as target and the old
                            // one as .old.
                            if (Matches(target, j.old_sha256))
                            {
                                VerifyImage(target + ".new", release, trust);
                                File.Replace(target + ".new", target, target + ".old");
                            }
                            else if (!Matches(target, release.sha256) || !Matches(target + ".old", j.old_sha256)) throw new IOException("Launcher changed before replace");
                            // Swapped is saved before the candidate starts, so a crash after this
                            // point resumes at the health check instead of swapping again.
                            j.state = "swapped"; Save(j);
                        }
                    }
                    // The installed target is verified again, whether it was just swapped or found
                    // already swapped.
                    VerifyImage(target, release, trust);
                    step = "health"; reason = "candidate-start-failed";
                    candidate = Launch(nonce);
                    reason = "health-timeout";
                    // Acknowledge writes nonce:sha256, so a healthy file from another transaction
                    // or release does not match.
                    string expected = nonce + ":" + release.sha256;
                    // Polls 300 times at 100 ms, about 30 s; if the candidate exits first, the
                    // wait ends early.
                    for (int i = 0; i < 300; i++)
                    {
                        string seen = null;
                        try { string healthy = At("healthy"); if (File.Exists(healthy)) seen = File.ReadAllText(healthy); }
                        catch (IOException) { } // Expected FILE_SHARE_DELETE race.
                        catch (UnauthorizedAccessException) { }
                        if (seen == expected)
                        {
                            j.state = "success"; Save(j); LauncherLog.Event(directory, "self-update-success"); return 0;
                        }
                        if (candidate.HasExited) { reason = "candidate-exited"; break; }
                        System.Threading.Thread.Sleep(100);
                    }
                    throw new IOException("Launcher startup did not acknowledge health");
                }
                catch (Exception e)
                {
                    // Every failure from the swap onward is reported. The candidate is then
                    // killed, and the old build is restored when the target no longer matches it.
                    Report(directory, step, reason, e);
                    try
                    {
                        if (candidate != null && !candidate.HasExited) { candidate.Kill(); candidate.WaitForExit(5000); }
                        if (!Matches(target, j.old_sha256))
                        {
                            using (FileStream updateLock = UpdateLock())
                            {
                                // Restores only when the target holds the new build and .old holds
                                // the old one. Any other combination throws, leaves the files as
                                // they are and keeps the journal in its earlier state.
                                if (!Matches(target, release.sha256) || !Matches(target + ".old", j.old_sha256))
                                    throw new IOException("Launcher rollback conflict; preserve newer files", e);
                                // Moves .old back over the target without keeping a backup.
                                File.Replace(target + ".old", target, null);
                            }
                        }
                        // Saved as rolledback even when the target was never replaced, so Stage
                        // applies the six-hour cooldown to this release.
                        j.state = "rolledback"; Save(j);
                        // Starts the restored build normally and releases the handle without
                        // waiting.
                        using (Process restored = Launch(null)) { }
                        Report(directory, "rollback", "previous-launcher-restored", null, true);
                    }
                    catch (Exception restore) { Report(directory, "rollback", "restore-failed", restore, true); }
                    return 1;
                }
                finally { if (candidate != null) candidate.Dispose(); }
            }
        }

        /// <summary>
        /// Requires the nonce to match a swapped journal whose envelopes verify and the installed
        /// target to match the signed release. It then publishes nonce:sha256, the value RunHelper
        /// polls for.
        /// </summary>
        public void Acknowledge(string nonce)
        {
            LauncherUpdateJournal j = Read();
            LauncherRelease release = Verified(j, false).launcher;
            if (j.nonce != nonce || j.state != "swapped") throw new InvalidDataException("Unexpected Launcher startup acknowledgement");
            VerifyImage(target, release, trust);
            WriteHealthy(Encoding.UTF8.GetBytes(nonce + ":" + release.sha256));
        }

        // Atomically publish the health acknowledgement.
        void WriteHealthy(byte[] bytes)
        {
            // The unique temporary name sits in the same folder as the final file, so the move
            // stays on one volume.
            string healthy = At("healthy"), temporary = At(Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flushed to disk before the move, so the published file already holds its
                    // content.
                    stream.Flush(true);
                }
                // MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH: the move overwrites an
                // existing healthy file and returns only after it is flushed.
                const uint replaceExisting = 0x1u, writeThrough = 0x8u;
                Stopwatch timeout = Stopwatch.StartNew();
                while (true)
                {
                    Safe(healthy);
                    if (MoveFileEx(temporary, healthy, replaceExisting | writeThrough)) break;
                    int code = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    // A sharing violation (32) or access denied (5) is retried every 25 ms for
                    // under about 2 s. Any other error throws at once.
                    if ((code != 32 && code != 5) || timeout.ElapsedMilliseconds >= 1950)
                        throw new System.ComponentModel.Win32Exception(code);
                    System.Threading.Thread.Sleep(25);
                }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// The helper copy must run as helper.exe inside a .launcher-update folder. The executable
        /// to update is FileName in that folder's parent, checked with
        /// LauncherChecks.EmbeddedTrust.
        /// </summary>
        public static int HelperMain(string nonce)
        {
            string current = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string root = Path.GetDirectoryName(Path.GetDirectoryName(current));
            if (Path.GetFileName(Path.GetDirectoryName(current)) != ".launcher-update" || Path.GetFileName(current) != "helper.exe")
                throw new InvalidDataException("Unexpected helper location");
            return new LauncherSelfUpdate(Path.Combine(root, LauncherSelfUpdate.FileName), LauncherChecks.EmbeddedTrust()).RunHelper(nonce);
        }
    }
}
