/*
 * Checks and prepares signed updates for a game client folder. Each manifest arrives as a JSON
 * envelope whose payload is verified with RSA-SHA256 against the trust key before it is parsed,
 * and Manifest then rejects the release unless channel, profile, launcher version, counts, hashes,
 * sizes and paths all pass. Paths are admitted either by the static rules in AllowedPath(string)
 * or, when the release carries a path policy, by its exact list and compiled patterns, which
 * ValidatePolicy builds and AllowedPath(string, policy) reuses. Manifest stores the accepted
 * policy in activePolicy. Pending install records are read from the .ran-update work folder, and
 * BeginAutomaticRepair queues manifest paths for at most one repair per engine instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FenroRio {
    public sealed partial class UpdateEngine {
        /// <summary>
        /// Compared with each manifest's min_launcher_version as a System.Version, so a release
        /// requiring 0.6.0 is rejected because 0.6.0 is greater than 0.5.33.
        /// </summary>
        public const string LauncherVersion = "0.5.33";
        public const string BuildFlavor = "player";
        /// <summary>
        /// Caps both the file entries of a manifest and the exact list of a path policy.
        /// </summary>
        public const int MaxManifestFiles = 1000000;
        /// <summary>
        /// 1 GiB (1,073,741,824 bytes), the limit on raw envelope size and the default read limit
        /// of ReadStateText.
        /// </summary>
        public const int MaxEnvelopeBytes = 1024 * 1024 * 1024;
        /// <summary>
        /// Used as the serializer's MaxJsonLength; 1536 MiB is 1,610,612,736, which still fits in
        /// an int.
        /// </summary>
        internal const int MaxStateJsonBytes = 1536 * 1024 * 1024;
        /// <summary>
        /// 64 GiB, the per-file ceiling MaximumFileBytes returns when no special case matches.
        /// </summary>
        public const long MaxFileBytes = 64L * 1024 * 1024 * 1024;
        /// <summary>
        /// 1 TiB, the limit on the summed bytes of all files in one manifest.
        /// </summary>
        public const long MaxTotalBytes = 1024L * 1024 * 1024 * 1024;
        const string CleanSnapshotFile = "clean-snapshot.state";
        internal const int PointerMaxHours = 9600;
        /// <summary>
        /// root is a full path without a trailing separator; work is the .ran-update folder inside
        /// it.
        /// </summary>
        readonly string root, work;
        readonly UpdateTrust trust;
        readonly IUpdateTransport transport;
        readonly Func<bool> gameRunning;
        readonly Action<int> afterReplace;
        readonly Func<long> freeSpace;
        /// <summary>
        /// Set by Manifest only after a release passes every check; null means the static path
        /// rules apply.
        /// </summary>
        UpdatePathPolicy activePolicy;
        public volatile bool FullVerify;
        /// <summary>
        /// Once true, BeginAutomaticRepair returns false for the rest of this instance's life.
        /// </summary>
        bool automaticRepairAttempted;
        /// <summary>
        /// Keyed without regard to case; a path listed here is never queued for automatic repair.
        /// </summary>
        Dictionary<string, PendingFile> pendingFiles = new Dictionary<string, PendingFile>(StringComparer.OrdinalIgnoreCase);
        public readonly DownloadControl Downloads = new DownloadControl();
        public int FullScanCount { get; private set; }
        public int SnapshotCount { get; private set; }
        public bool LastRunReusedReady { get; private set; }
        bool scanStarted;
        /// <summary>
        /// Holds forward-slash manifest paths queued by BeginAutomaticRepair; case-insensitive, so
        /// "Data/a.dds" and "data/a.dds" become one entry.
        /// </summary>
        readonly HashSet<string> repairPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly ConcurrentDictionary<string, UpdateFile> repairDiagnostics = new ConcurrentDictionary<string, UpdateFile>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> sessionHashCache;
        string snapshotCacheStamp;
        UpdateResult readyForPlay;
        string readyManifestHash;
        byte[] verifiedLauncherManifest, verifiedLauncherPointer;
        /// <summary>
        /// Lazily built cache for LegacyExactPaths; unlike the lists below it, it is assigned after
        /// the static constructor.
        /// </summary>
        static HashSet<string> legacyExactPaths;
        static readonly HashSet<string> TyrannyPaths;
        static readonly HashSet<string> MarketC7Paths;
        static readonly HashSet<string> BossSchedulePaths;
        static readonly HashSet<string> TyrannyElitePaths;
        static readonly HashSet<string> TyrannyDetailPaths;
        static readonly HashSet<string> BattlePassPremiumIcons;
        static readonly HashSet<string> VipMembershipIcons;
        static readonly HashSet<string> GachaIcons;
        static readonly HashSet<string> MuayOnlyQuestPaths;
        static readonly HashSet<string> CombinedQuestPaths;
        static readonly HashSet<string> MuayQuestPaths;
        static readonly HashSet<string> OwnChatGachaIcons;
        public static readonly string[] NexusDarkFloraDragonPaths;
        public static readonly string[] NexusFourKindPaths;
        public static readonly string[] NexusPetDefinitionPaths;
        public static readonly string[] NexusBulkPaths;
        public static readonly string[] NexusSecondBulkPaths;
        public static readonly string[] NexusThirdBulkPaths;
        public static readonly string[] NexusFollowupBulkPaths;
        public static readonly string[] NexusExact103Paths;
        public static readonly string[] NexusExact104Paths;
        public static readonly string[] NexusExact105Paths;
        public static readonly string[] NexusExact106Paths;
        public static readonly string[] NexusExact107Paths;
        public static readonly string[] NexusExact108Paths;
        public static readonly string[] NexusExact109Paths;
        public static readonly string[] NexusExact111Paths;
        public static readonly string[] NexusExact112Paths;
        public static readonly string[] RuntimeUiRelease2Paths;
        public static readonly string[] RuntimeUiReleasePaths;
        public static readonly string[] SkillIconSharpenPaths;
        public static readonly string[] FashionImport582FixPaths;
        public static readonly string[] FashionImport582Paths;
        public static readonly string[] NexusExact113Paths;

        static UpdateEngine() {
            // The reviewed path lists are not part of this project, so each one starts empty and
            // only the rules and the signed path policy admit paths.
            TyrannyPaths = new HashSet<string>(); MarketC7Paths = new HashSet<string>(); BossSchedulePaths = new HashSet<string>();
            TyrannyElitePaths = new HashSet<string>(); TyrannyDetailPaths = new HashSet<string>(); BattlePassPremiumIcons = new HashSet<string>();
            VipMembershipIcons = new HashSet<string>(); GachaIcons = new HashSet<string>(); MuayOnlyQuestPaths = new HashSet<string>();
            CombinedQuestPaths = new HashSet<string>(); MuayQuestPaths = new HashSet<string>(); OwnChatGachaIcons = new HashSet<string>();
            // The chained assignment makes every listed array field point to one shared
            // zero-length array, so LegacyExactPaths unions to an empty set.
            NexusDarkFloraDragonPaths = NexusFourKindPaths = NexusPetDefinitionPaths = NexusBulkPaths = NexusSecondBulkPaths = NexusThirdBulkPaths =
                NexusFollowupBulkPaths = NexusExact103Paths = NexusExact104Paths = NexusExact105Paths = NexusExact106Paths = NexusExact107Paths =
                NexusExact108Paths = NexusExact109Paths = NexusExact111Paths = NexusExact112Paths = RuntimeUiRelease2Paths = RuntimeUiReleasePaths =
                SkillIconSharpenPaths = FashionImport582FixPaths = FashionImport582Paths = NexusExact113Paths = new string[0];
        }

        public UpdateEngine(string clientRoot, UpdateTrust identity, Func<bool> isGameRunning, IUpdateTransport download = null, Action<int> replaced = null, Func<long> available = null) {
            // GetFullPath followed by trimming the separator gives a stable prefix for the
            // containment check in PendingTarget; for example "C:\Game\" becomes "C:\Game".
            root = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar);
            // When called from the relocated bootstrap, translate its file handle
            // back to the canonical user-facing client folder.
            try { if (Directory.Exists(root)) root = LauncherSelfUpdate.ResolveDirectory(root).TrimEnd(Path.DirectorySeparatorChar); } catch { }
            // ReadPending builds the same .ran-update folder name from its own clientRoot
            // argument.
            work = Path.Combine(root, ".ran-update");
            trust = identity;
            gameRunning = isGameRunning;
            // When no transport is passed in, an HTTP transport is built from the same trust
            // identity.
            transport = download ?? new HttpUpdateTransport(identity);
            afterReplace = replaced;
            HttpUpdateTransport http = transport as HttpUpdateTransport;
            // Only the built-in HTTP transport is given the Downloads control and the log root; a
            // custom transport receives neither.
            if (http != null) { http.Control = Downloads; http.LogRoot = root; }
            // The default free-space check queries the drive holding root each time it is called,
            // not once at construction.
            freeSpace = available ?? (() => new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace);
        }

        /// <summary>Starts exactly one automatic repair of manifest files for the next safe request.</summary>
        public bool BeginAutomaticRepair(IEnumerable<string> failedPaths) {
            // Never alter files while a player is playing, and ignore paths outside the manifest.
            if (automaticRepairAttempted || gameRunning() || verifiedLauncherManifest == null) return false;
            // Manifest re-verifies the stored signed bytes with all of its checks on every call
            // and also resets activePolicy as a side effect.
            var current = new HashSet<string>(Manifest(verifiedLauncherManifest).files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
            foreach (string path in failedPaths) {
                // Callers may report Windows-style paths; converting backslashes lets "data\a.dds"
                // match the manifest entry "data/a.dds", with case ignored by the set.
                string normalized = path.Replace('\\', '/');
                if (current.Contains(normalized) && !pendingFiles.ContainsKey(normalized)) repairPaths.Add(normalized);
            }
            // When nothing qualifies, the flag stays false, so a later call with other paths can
            // still start the single repair.
            if (repairPaths.Count == 0) return false;
            // The snapshot is invalidated before the flag is set; if that call throws, the flag
            // stays false while repairPaths keeps what was queued.
            InvalidateCleanSnapshot(work, false);
            automaticRepairAttempted = true;
            return true;
        }

        /// <summary>Per-file bound that still protects total disk/download budgets.</summary>
        public static long MaximumFileBytes(string path) {
            // This one texture is capped at 132 bytes.
            if (path == "textures/shadow/rp_mkt26_piece_lm.dds") return 132L;
            // One ground map file may reach 256 MiB.
            if (path == "data/map/sps_groundf_rebake2.wld2") return 268435456L;
            // 16 MiB × 4 + 128 gives 67,108,992 bytes for shadow textures listed in TyrannyPaths.
            if (TyrannyPaths.Contains(path) && path.StartsWith("textures/shadow/", StringComparison.Ordinal)) return 16L * 1024 * 1024 * 4 + 128L;
            return MaxFileBytes;
        }
        /// <summary>
        /// Unions all legacy arrays into an ordinal set and caches it; concurrent first calls may
        /// each build a set, but the contents are identical.
        /// </summary>
        static HashSet<string> LegacyExactPaths() {
            HashSet<string> paths = legacyExactPaths;
            if (paths == null) {
                paths = new HashSet<string>(new[] { NexusBulkPaths, NexusSecondBulkPaths, NexusThirdBulkPaths, NexusFollowupBulkPaths,
                    NexusExact103Paths, NexusExact104Paths, NexusExact105Paths, NexusExact106Paths, NexusExact107Paths, NexusExact108Paths, NexusExact109Paths, NexusExact111Paths, NexusExact112Paths, NexusExact113Paths,
                    FashionImport582Paths, FashionImport582FixPaths, SkillIconSharpenPaths, RuntimeUiReleasePaths, RuntimeUiRelease2Paths, NexusPetDefinitionPaths, NexusFourKindPaths, NexusDarkFloraDragonPaths }
                    .SelectMany(list => list), StringComparer.Ordinal);
                legacyExactPaths = paths;
            }
            return paths;
        }
        /// <summary>
        /// Static rules used when a release has no path policy. The equality and set checks are
        /// ordinal, so "Data/glogic/VIPConfig.ini" is refused even though
        /// "data/glogic/VIPConfig.ini" passes.
        /// </summary>
        public static bool AllowedPath(string path) {
            // Any "..", even inside a name such as "a..b.dds", rejects the path.
            if (path == null || path.Contains("..")) return false;
            // A reserved device name counts only when it is followed by a dot or ends the segment:
            // "data/con.txt" and "AUX" are refused, while "CONSOLE.dat" passes.
            foreach (string part in path.Split('/')) if (Regex.IsMatch(part, @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)", RegexOptions.IgnoreCase)) return false;
            // Retained only for signed pointers already issued before ownership moved to path policy.
            if (LegacyExactPaths().Contains(path)) return true;
            if (MarketC7Paths.Contains(path) || TyrannyPaths.Contains(path) || TyrannyElitePaths.Contains(path) || TyrannyDetailPaths.Contains(path) || BossSchedulePaths.Contains(path)) return true;
            if (path == "data/glogic/Quest/quest.lst") return true;
            if (MuayOnlyQuestPaths.Contains(path)) return true;
            if (CombinedQuestPaths.Contains(path)) return true;
            if (path == "data/glogic/npctalk/gametalk.dat") return true;
            if (MuayQuestPaths.Contains(path)) return true;
            if (OwnChatGachaIcons.Contains(path)) return true;
            if (GachaIcons.Contains(path)) return true;
            if (BattlePassPremiumIcons.Contains(path)) return true;
            if (VipMembershipIcons.Contains(path)) return true;
            if (path == "data/glogic/RandomOption.rsf") return true;
            if (path == "data/glogic/default.charclass") return true;
            if (path == "data/glogic/VIPConfig.ini") return true;
            if (path == "data/glogic/BattlePassTask.bpsf" || path == "data/glogic/BattlePassConfig.ini" || path == "data/gui/battlepasstask.xml") return true;
            if (path == "data/glogic/ItemCodexData.icsf" || path == "data/gui/itemcodex.xml") return true;
            // Admits fixed glogic files, any .crowsale file directly in data/glogic, and .genitem
            // files under genitem/ whose names use letters, digits, underscore, space, parentheses
            // or hyphen; "data/glogic/genitem/drop 1.genitem" matches.
            if (Regex.IsMatch(path, @"\Adata/glogic/(?:(?:item\.isf|ItemStrTable\.txt|ItemMix\.ims|skill\.ssf|SkillStrTable\.txt|crow\.mnsf)|[a-zA-Z0-9_ ()-]+\.crowsale|genitem/[a-zA-Z0-9_ ()-]+\.genitem)\z")) return true;
            // Identity-sign assets are numbered 01 to 15 only;
            // "data/effect/rp_identity_sign_07.egp" matches, while "_00" or "_16" does not.
            return Regex.IsMatch(path, @"\A(?:data/skinobject/[mw]_rp_identity_sign_(?:0[1-9]|1[0-5])\.cps|data/effect/rp_identity_sign_(?:0[1-9]|1[0-5])\.egp|textures/effect/rp_identity_sign_(?:0[1-9]|1[0-5])\.png|textures/gui/(?:slot/)?rp_identity_sign_(?:0[1-9]|1[0-5])_icon\.png)\z");
        }
        /// <summary>
        /// Produces 64 lowercase hex characters with no separators, the form used for every hash
        /// comparison in this class.
        /// </summary>
        public static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Streams the file through a 256 KiB buffer with a sequential-scan hint, so large game
        /// files are never loaded whole.
        /// </summary>
        public static string HashFile(string path) { using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, FileOptions.SequentialScan)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// A new serializer is built on each call, with a recursion depth limit of 40.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = MaxStateJsonBytes, RecursionLimit = 40 }; }
        /// <summary>
        /// The length is checked before the buffer is allocated. The loop is needed because Read
        /// may return fewer bytes than asked, and a zero read before the buffer is full throws
        /// EndOfStreamException.
        /// </summary>
        internal static byte[] ReadBoundedBytes(string path, long limit) {
            NoReparse(path);
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (fs.Length > limit) throw new InvalidDataException("ข้อมูลใหญ่เกินกำหนด: " + Path.GetFileName(path));
                var bytes = new byte[(int)fs.Length]; int offset = 0;
                while (offset < bytes.Length) { int read = fs.Read(bytes, offset, bytes.Length - offset); if (read == 0) throw new EndOfStreamException(); offset += read; }
                return bytes;
            }
        }
        /// <summary>
        /// Decodes the bytes as UTF-8 and drops a leading byte-order-mark character if present.
        /// </summary>
        static string ReadStateText(string path, int limit = MaxEnvelopeBytes) {
            return Utf8.GetString(ReadBoundedBytes(path, limit)).TrimStart('\uFEFF');
        }
        /// <summary>
        /// Checks size and hash before writing, then reads the file back and throws IOException if
        /// the bytes on disk hash differently.
        /// </summary>
        internal static void WriteEnvelope(string path, byte[] raw, string hash) {
            if (raw.Length > MaxEnvelopeBytes || Hash(raw) != hash) throw new InvalidDataException("Invalid journal envelope");
            NoReparse(path); AtomicWrite(path, raw);
            if (Hash(ReadBoundedBytes(path, MaxEnvelopeBytes)) != hash) throw new IOException("Journal envelope SHA256 differs after write");
        }
        /// <summary>
        /// Instance shortcut that verifies with this engine's trust key.
        /// </summary>
        T Verify<T>(byte[] raw) { return VerifyEnvelope<T>(raw, trust); }
        /// <summary>
        /// The outer JSON names the algorithm and holds the base64 payload and signature. The
        /// signature is checked over the decoded payload bytes, and only afterwards is the payload
        /// parsed as T. Malformed base64 raises FormatException from Convert.
        /// </summary>
        public static T VerifyEnvelope<T>(byte[] raw, UpdateTrust identity) {
            if (raw.Length > MaxEnvelopeBytes) throw new InvalidDataException("รายการอัปเดตใหญ่เกินกำหนด");
            var envelope = Serializer().Deserialize<UpdateEnvelope>(Utf8.GetString(raw));
            if (envelope == null || envelope.algorithm != "RSA-SHA256") throw new InvalidDataException("รูปแบบลายเซ็นไม่รองรับ");
            byte[] payload = Convert.FromBase64String(envelope.payload);
            using (var rsa = new RSACryptoServiceProvider()) {
                // Keeps the imported public key from being stored in the machine's key container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(identity.modulus), Exponent = Convert.FromBase64String(identity.exponent) });
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.signature))) throw new InvalidDataException("ลายเซ็นอัปเดตไม่ถูกต้อง");
            }
            return Serializer().Deserialize<T>(Utf8.GetString(payload));
        }
        /// <summary>
        /// Accepts only relative forward-slash paths of up to 260 characters. Each segment needs at
        /// least one character, must not start with a dot, and must not end with a dot or space;
        /// "data/.hidden" and "a//b" both fail. Reserved names followed by a space are refused as
        /// well.
        /// </summary>
        public static bool SafeGamePath(string path) {
            if (string.IsNullOrEmpty(path) || path.Length > 260 || path.Contains("..") || path.Contains("\\") || Path.IsPathRooted(path)) return false;
            foreach (string part in path.Split('/')) if (!Regex.IsMatch(part, @"\A[A-Za-z0-9_()+ -][A-Za-z0-9_ ().+-]*\z") || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:[ .]|\z)", RegexOptions.IgnoreCase)) return false;
            return true;
        }
        /// <summary>
        /// A null policy is accepted and means the static rules apply. Otherwise the policy must
        /// have schema 1, at most 64 patterns of 1 to 1024 characters each, and an exact list that
        /// is unique under ordinal comparison and passes SafeGamePath.
        /// </summary>
        public static void ValidatePolicy(UpdatePathPolicy policy) {
            if (policy == null) return;
            if (policy.schema_version != 1 || policy.allow == null || policy.exact == null || policy.allow.Length > 64 || policy.exact.Length > MaxManifestFiles || policy.exact.Any(p => !SafeGamePath(p)) || policy.exact.Distinct(StringComparer.Ordinal).Count() != policy.exact.Length || policy.allow.Any(p => string.IsNullOrEmpty(p) || p.Length > 1024)) throw new InvalidDataException("กฎตำแหน่งไฟล์ใน release ไม่ถูกต้อง (path_policy) · รอทีมงานเผยแพร่กฎที่แก้ไขแล้ว");
            // Each pattern is anchored as \A(?:p)\z, so it has to match the whole path, and gets a
            // 100 ms match timeout; an invalid pattern surfaces as InvalidDataException.
            try { policy.Paths = new HashSet<string>(policy.exact, StringComparer.Ordinal); policy.Patterns = policy.allow.Select(p => new Regex(@"\A(?:" + p + @")\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))).ToArray(); }
            catch (ArgumentException ex) { throw new InvalidDataException("กฎตำแหน่งไฟล์ path_policy มี regex ไม่ถูกต้อง · รอทีมงานแก้ไข", ex); }
        }
        /// <summary>
        /// SafeGamePath is applied before the policy, and the policy is compiled on first use if
        /// Paths is still null. Only the exact list can admit executables: "bin/game.exe" passes if
        /// listed exactly but never through a pattern.
        /// </summary>
        public static bool AllowedPath(string path, UpdatePathPolicy policy) {
            if (policy == null) return AllowedPath(path);
            if (!SafeGamePath(path)) return false;
            if (policy.Paths == null) ValidatePolicy(policy);
            if (policy.Paths.Contains(path)) return true;
            if (Regex.IsMatch(path, @"\.(?:exe|dll|sys|bat|cmd|ps1|ocx)\z", RegexOptions.IgnoreCase)) return false;
            // A pattern that times out counts as no match rather than an error.
            try { return policy.Patterns.Any(p => p.IsMatch(path)); } catch (RegexMatchTimeoutException) { return false; }
        }
        /// <summary>
        /// Verifies the signature, then checks every header field. removals must be an empty array.
        /// patch_ids is optional, but when present it holds at most 50 distinct GUIDs in hyphenated
        /// "D" form.
        /// </summary>
        UpdateManifest Manifest(byte[] raw) {
            var m = Verify<UpdateManifest>(raw); Guid parsed;
            Version minimum;
            if (m == null || m.schema_version != 1 || m.channel != trust.channel || m.profile_id != trust.profile_id || m.sequence < 1 || !Guid.TryParseExact(m.release_id, "D", out parsed) || !Version.TryParse(m.min_launcher_version, out minimum) || minimum > new Version(LauncherVersion) || m.files == null || m.files.Length < 1 || m.files.Length > MaxManifestFiles || m.removals == null || m.removals.Length != 0 || string.IsNullOrEmpty(m.game_version) || m.game_version.Length > 32 || (m.notes ?? "").Length > 2000 || (m.patch_title ?? "").Length > 120 || (m.patch_title ?? "").Any(char.IsControl) || (m.patch_ids != null && (m.patch_ids.Length > 50 || m.patch_ids.Any(patch => !Guid.TryParseExact(patch, "D", out parsed)) || m.patch_ids.Distinct().Count() != m.patch_ids.Length))) throw new InvalidDataException("เวอร์ชันอัปเดตไม่รองรับ กรุณาตรวจรุ่นลันเชอร์");
            // The policy is compiled before the file loop so that AllowedPath uses the prebuilt
            // sets and does not compile them again.
            ValidatePolicy(m.path_policy);
            // seen ignores case, so "Data/a.dds" and "data/a.dds" in one manifest count as a
            // duplicate even though policy exact lists compare ordinally.
            LauncherSelfUpdate.ValidateRelease(m.launcher); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (var f in m.files) {
                // object_path must equal "objects/" plus the file hash, and previous_sha256, when
                // present, may list at most 256 distinct valid hashes.
                if (f == null || !AllowedPath(f.path, m.path_policy) || !seen.Add(f.path) || !IsHash(f.sha256) || f.object_path != "objects/" + f.sha256 || f.bytes < 0 || f.bytes > MaximumFileBytes(f.path) || (f.previous_sha256 != null && (f.previous_sha256.Length > 256 || f.previous_sha256.Any(hash => !IsHash(hash)) || f.previous_sha256.Distinct(StringComparer.Ordinal).Count() != f.previous_sha256.Length))) throw new InvalidDataException("รายการไฟล์อัปเดตไม่ถูกต้อง: " + (f == null ? "(ไม่มีข้อมูลไฟล์)" : f.path) + " · รอทีมงานแก้ไข release");
                // total is a long: at most 1,000,000 files of up to 64 GiB each sum to about 6.9 ×
                // 10^16, far below the long limit.
                total += f.bytes;
            }
            // Reject obviously impossible or corrupt manifests above a terabyte.
            if (total > MaxTotalBytes) throw new InvalidDataException("ชุดอัปเดตใหญ่เกินกำหนด");
            // When the launcher executable appears among the files, its hash and size must equal
            // the signed launcher pin; without that entry no pin is required.
            var launcherFile = m.files.FirstOrDefault(f => f.path == "SOLBELOR Launcher.exe");
            if (launcherFile != null && (m.launcher == null || launcherFile.sha256 != m.launcher.sha256 || launcherFile.bytes != m.launcher.bytes)) throw new InvalidDataException("Launcher inventory differs from signed self-update pin");
            // activePolicy is replaced only after every check has passed, so a rejected manifest
            // leaves the previous policy in place.
            activePolicy = m.path_policy;
            return m;
        }
        /// <summary>
        /// For example, an actual hash listed in previous_sha256 is accepted, while any other hash
        /// present on disk throws UnknownGameFileException.
        /// </summary>
        static void RequireKnownSource(UpdateFile file, string actual) {
            // A missing file, the release's own hash or a hash it replaces is a known source.
            if (actual != null && actual != file.sha256 && (file.previous_sha256 == null || !file.previous_sha256.Contains(actual, StringComparer.Ordinal))) throw new UnknownGameFileException(file.path);
        }
        /// <summary>
        /// Reads native-install.json and then pending.json, skipping whichever is absent; a path
        /// found in both keeps the pending.json record. It uses the clientRoot argument as given,
        /// not a normalized root.
        /// </summary>
        public static Dictionary<string, PendingFile> ReadPending(string clientRoot) {
            var result = new Dictionary<string, PendingFile>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in new[] { "native-install.json", "pending.json" }) {
                string state = Path.Combine(Path.Combine(clientRoot, ".ran-update"), file); NoReparse(state);
                if (!File.Exists(state)) continue;
                try {
                    Guid parsed;
                    // Each state file is capped at 2 MiB before it is read.
                    if (new FileInfo(state).Length > 2 * 1024 * 1024) throw new InvalidDataException("ข้อมูลใหญ่เกินกำหนด");
                    string text = File.ReadAllText(state, Utf8); PendingFile[] records;
                    if (file == "native-install.json") {
                        var native = Serializer().Deserialize<NativeInstallBarrier>(text);
                        if (native == null || native.schema_version != 1 || !Guid.TryParseExact(native.job_id, "D", out parsed) || !Guid.TryParseExact(native.patch_id, "D", out parsed) || native.files == null || native.files.Length == 0 || native.files.Any(f => f == null)) throw new InvalidDataException("schema หรือรหัสแพตช์ไม่ถูกต้อง");
                        // Native records take the barrier's patch id, and their title is built
                        // from that id.
                        records = native.files.Select(f => new PendingFile { path = f.path, sha256 = f.sha256, patch_id = native.patch_id, title = "แพตช์ " + native.patch_id }).ToArray();
                    } else {
                        var pending = Serializer().Deserialize<PendingInstall>(text);
                        if (pending == null || pending.schema_version != 1 || pending.files == null) throw new InvalidDataException("schema ไม่ถูกต้อง");
                        records = pending.files;
                    }
                    // Allows up to 10,000 records per file. Each record needs a pending-safe path,
                    // a valid hash, a GUID patch id and a non-blank title of at most 120
                    // characters with no control characters, and paths must be unique within the
                    // file ignoring case.
                    if (records.Length > 10000 || records.Any(f => f == null || !SafePendingPath(f.path) || !IsHash(f.sha256) || !Guid.TryParseExact(f.patch_id, "D", out parsed) || string.IsNullOrWhiteSpace(f.title) || f.title.Length > 120 || f.title.Any(char.IsControl)) || records.Select(f => f.path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != records.Length) throw new InvalidDataException("รายการไฟล์/path/hash/ชื่อแพตช์ไม่ถูกต้อง");
                    foreach (var item in records) result[item.path] = item;
                } catch (Exception ex) { if (ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException) throw new InvalidDataException("อ่าน .ran-update/" + file + " ไม่ได้: " + ex.Message + " · รอผู้ดูแลตรวจบันทึกแพตช์กลาง (ไม่ลบไฟล์เอง)", ex); throw; }
            }
            return result;
        }
        /// <summary>
        /// The prefix check uses root plus a separator, so with root "C:\Game" a result that
        /// resolves into "C:\Game2\x" is refused.
        /// </summary>
        string PendingTarget(string relative) {
            if (!SafePendingPath(relative)) throw new InvalidDataException("ตำแหน่งไฟล์ pending ไม่ปลอดภัย: " + relative);
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("pending อยู่นอกโฟลเดอร์เกม");
            NoReparse(full); return full;
        }
    }
}
