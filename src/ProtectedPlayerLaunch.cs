/*
 * Verifies and runs a protected game launch for installed releases whose inventory includes the
 * protected descriptor file. FromApprovedInventory checks the inventory entries, confirms the
 * descriptor's and broker's size and SHA-256, and reads a release GUID from the descriptor.
 * StartAsync re-verifies those files and keeps read-share handles open on them. While they are
 * held, it fetches two keys from a key service, calls the caller's renderer callback, and writes
 * the release id, descriptor hash and keys to the broker's standard input. The broker's one-line
 * reply of a PID and creation time is checked against the live process before that game Process is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace FenroRio
{
    // Predictable staging and trusted launch names: no user-selectable file name or dialog.
    internal sealed class ProtectedPlayerLaunch
    {
        /// <summary>
        /// The descriptor name also marks a release as protected: FromApprovedInventory returns
        /// null when no inventory entry carries it.
        /// </summary>
        internal const string ManifestName = "protected-launch-manifest.json";
        internal const string BrokerName = "SOLBELOR Protected Launch.exe";
        internal const string HudCacheName = "RANPerfHUD.dll.enc";
        internal const string GuardCacheName = "RPGuard.dll.enc";
        internal static readonly string[] SignedAssets = new string[] { ManifestName, BrokerName, HudCacheName, GuardCacheName };

        private readonly string root;
        /// <summary>
        /// Inventory entries for the descriptor, broker and game client, each re-hashed on every
        /// StartAsync call.
        /// </summary>
        private readonly UpdateFile manifest, broker, game;
        /// <summary>
        /// Nonzero GUID taken from the descriptor, sent in "D" form to both the key service and the
        /// broker.
        /// </summary>
        private readonly Guid release;
        private string certificatePin;
        private Uri keyIssuer = KeyEndpoint;
        /// <summary>
        /// When empty, StartAsync opens no extra locks; otherwise it reads indexes 0 and 1, so it
        /// needs at least two entries.
        /// </summary>
        private UpdateFile[] localEncryptedFiles = new UpdateFile[0];
        /// <summary>
        /// Exactly 64 lowercase hex characters; \A and \z reject a trailing newline, and uppercase
        /// is rejected to match the lowercase hex OpenVerified produces.
        /// </summary>
        private static readonly Regex Sha256 = new Regex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant);
        private static readonly Uri KeyEndpoint = new Uri("https://keys.launch-service.example/player-launch/keys");

        private ProtectedPlayerLaunch(string root, Guid release, UpdateFile manifest, UpdateFile broker, UpdateFile game)
        {
            this.root = root; this.release = release; this.manifest = manifest; this.broker = broker; this.game = game;
        }

        // Only releases that carry a protected bundle are handled here; any other release
        // yields null so the ordinary First Run/Update flow continues.
        internal static ProtectedPlayerLaunch FromApprovedInventory(string root, UpdateManifest installed)
        {
            if (installed == null || !installed.files.Any(file => file.path == ManifestName))
            {
                return null;
            }
            // These plaintext names are matched case-insensitively, while Required matches paths
            // exactly.
            if (installed.files.Any(file =>
                    string.Equals(file.path, "RANPerfHUD.dll", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(file.path, "RPGuard.dll", StringComparison.OrdinalIgnoreCase)))
            { throw new InvalidDataException("Protected release contains a plaintext DLL"); }
            // Each call throws unless exactly one entry has the path, a positive size and a
            // well-formed hash.
            UpdateFile bundle = Required(installed, ManifestName), broker = Required(installed, BrokerName), game = Required(installed, "GameClient.exe");
            Required(installed, HudCacheName); Required(installed, GuardCacheName);
            // The descriptor and broker are hashed now; the game client is only checked as an
            // entry here and first hashed in StartAsync.
            Guid identity = ReadBundleRelease(root, bundle);
            VerifyFile(root, broker);
            return new ProtectedPlayerLaunch(root, identity, bundle, broker, game);
        }

        private sealed class BundleHeader
        {
            public string profile { get; set; }
            public string release_id { get; set; }
        }

        private static Guid ReadBundleRelease(string root, UpdateFile manifest)
        {
            // OpenVerified also requires the file length to equal bytes, so this caps the bytes
            // actually read at 8192.
            if (manifest.bytes > 8192) { throw new InvalidDataException("Protected descriptor is too large"); }
            using (FileStream opened = OpenVerified(root, manifest))
            {
                opened.Position = 0; // keep the exact stream that the descriptor hash verified
                // The second UTF8Encoding argument makes invalid UTF-8 throw instead of decoding
                // to replacement characters.
                using (StreamReader reader = new StreamReader(opened, new UTF8Encoding(false, true)))
                {
                    JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8192 };
                    BundleHeader header = json.Deserialize<BundleHeader>(reader.ReadToEnd());
                    Guid parsed;
                    // The round-trip comparison accepts only lowercase hyphenated text: an
                    // uppercase or braced id parses, but ToString("D") yields a different string
                    // and the check fails.
                    if (header == null || header.profile != "solbelor-player-protection" ||
                        !Guid.TryParseExact(header.release_id, "D", out parsed) || parsed == Guid.Empty ||
                        parsed.ToString("D") != header.release_id)
                    { throw new InvalidDataException("Invalid protected bundle identity"); }
                    return parsed;
                }
            }
        }

        private static UpdateFile Required(UpdateManifest installed, string path)
        {
            // Ordinal exact comparison; a duplicated path gives two matches and is rejected.
            UpdateFile[] matches = installed.files.Where(file => file.path == path).ToArray();
            // A null hash becomes an empty string, which fails the pattern.
            if (matches.Length != 1 || matches[0].bytes <= 0 || !Sha256.IsMatch(matches[0].sha256 ?? ""))
            { throw new InvalidDataException("Protected release is missing a required signed file"); }
            return matches[0];
        }

        private static FileStream OpenVerified(string root, UpdateFile expected)
        {
            string path = Path.Combine(root, expected.path);
            UpdateEngine.NoReparse(path); // retain a read-share lock during hashing and launch
            // FileShare.Read lets others read the file but not write or delete it while this
            // handle is open.
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    // BitConverter gives "AB-CD-..."; removing dashes and lowercasing gives the
                    // same form the Sha256 pattern requires of expected.sha256.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (stream.Length != expected.bytes || actual != expected.sha256)
                    { throw new InvalidDataException("Protected startup file does not match the signed release"); }
                }
                // The stream is returned positioned at its end and still holding the read-share
                // lock; the caller owns it and must dispose it, while any failure disposes it
                // here.
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }

        private static void VerifyFile(string root, UpdateFile expected)
        {
            // Verification only: the handle is released at once, so StartAsync opens and checks
            // the file again.
            using (FileStream ignored = OpenVerified(root, expected)) { }
        }

        // Start the broker while the verified descriptor, broker and game files stay locked.
        // Key acquisition intentionally completes before prepareRenderer(), so failures leave the prior HUD/Proxy in place.
        public async Task<Process> StartAsync(Action prepareRenderer)
        {
            // UseShellExecute must be false for the standard input and output redirection.
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(root, BrokerName))
            {
                WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // These handles stay open through the key request, callback, broker start and
            // handshake, and close only when the method returns or throws; a null resource in
            // using is skipped on dispose.
            using (FileStream manifestLock = OpenVerified(root, manifest))
            using (FileStream brokerLock = OpenVerified(root, broker))
            using (FileStream gameLock = OpenVerified(root, game))
            using (FileStream hudLock = localEncryptedFiles.Length == 0 ? null : OpenVerified(root, localEncryptedFiles[0]))
            using (FileStream guardLock = localEncryptedFiles.Length == 0 ? null : OpenVerified(root, localEncryptedFiles[1]))
            {
                // Obtain both independent secrets before disarming the prior renderer.
                Dictionary<string, string> keys = await RequestKeysAsync(keyIssuer, release, manifest.sha256, certificatePin);
                // Reached only after RequestKeysAsync returns, so a key failure skips the callback
                // entirely.
                prepareRenderer();
                using (Process broker = Process.Start(startInfo))
                {
                    if (broker == null) { throw new IOException("Protected launch transport unavailable"); }
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // Produces {"release_id":...,"manifest_sha256":...,"keys":{...}} as one JSON
                    // line.
                    string package = serializer.Serialize(new
                    {
                        release_id = release.ToString("D"),
                        manifest_sha256 = manifest.sha256,
                        keys = keys
                    });
                    // Disposing the writer closes the broker's standard input, so the broker sees
                    // end of input after this single line.
                    using (StreamWriter writer = broker.StandardInput)
                    {
                        await writer.WriteLineAsync(package);
                    }
                    // Success is the game PID and creation time printed by the broker.
                    Task<string> handshake = broker.StandardOutput.ReadLineAsync();
                    // Waits at most 15000 ms for the first output line.
                    Task finished = await Task.WhenAny(handshake, Task.Delay(15000));
                    if (finished != handshake) { throw new IOException("Protected launch confirmation timed out"); }
                    return OpenReportedGame(await handshake, root);
                }
            }
        }

        // One bounded outbound request; certificate validation, response size and key shape are strict.
        internal static async Task<Dictionary<string,string>> RequestKeysAsync(Uri endpoint, Guid release, string manifestHash, string certificatePin = null)
        {
            // OR-ing adds TLS 1.2 without removing other protocols; the setting applies to the
            // whole process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // 512 characters and four nesting levels are enough for the expected {"keys":{...}}
            // reply.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 512, RecursionLimit = 4 };
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            // With redirects off, a 3xx reply comes back as a response and fails the StatusCode
            // check below.
            request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false;
            // With a pin, the proxy is bypassed and the certificate is accepted only when
            // UpdateEngine.Hash of its raw data equals the pin.
            if (certificatePin != null)
            {
                request.Proxy = null;
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    certificate != null && UpdateEngine.Hash(certificate.GetRawCertData()) == certificatePin;
            }
            // The body holds only a GUID and a hex string, so ASCII encoding is lossless.
            byte[] body = Encoding.ASCII.GetBytes(serializer.Serialize(new { release_id = release.ToString("D"), manifest_sha256 = manifestHash }));
            request.ContentLength = body.Length;
            // After five seconds the token aborts the request and cancels the pending write and
            // reads.
            using (CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            using (deadline.Token.Register(request.Abort))
            {
                try
                {
                    using (Stream output = await request.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        await output.WriteAsync(body, 0, body.Length, deadline.Token).ConfigureAwait(false);
                    }
                    using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    using (Stream input = response.GetResponseStream())
                    {
                        // One byte over the limit lets oversize replies be detected: a 600-byte
                        // body stops filling at 513, and 513 > 512 throws.
                        byte[] responseBuffer = new byte[513];
                        int responseSize = 0, read;
                        while (responseSize < responseBuffer.Length &&
                               (read = await input.ReadAsync(responseBuffer, responseSize, responseBuffer.Length - responseSize, deadline.Token).ConfigureAwait(false)) > 0)
                        { responseSize += read; }
                        if (response.StatusCode != HttpStatusCode.OK || responseSize > 512)
                        { throw new WebException("Invalid DLL key service reply", WebExceptionStatus.ProtocolError); }
                        // Expected shape is {"keys":{"RANPerfHUD.dll":"<64
                        // hex>","RPGuard.dll":"<64 hex>"}}; any extra top-level or inner entry
                        // fails the count checks.
                        Dictionary<string, Dictionary<string, string>> reply = serializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(Encoding.ASCII.GetString(responseBuffer, 0, responseSize));
                        if (reply == null || reply.Count != 1 || !reply.TryGetValue("keys", out Dictionary<string,string> keys) ||
                            keys == null || keys.Count != 2 || !ValidKey(keys, "RANPerfHUD.dll") || !ValidKey(keys, "RPGuard.dll"))
                        { throw new WebException("The server did not return both DLL keys", WebExceptionStatus.ProtocolError); }
                        return keys;
                    }
                }
                catch (OperationCanceledException exception) { throw new WebException("DLL key request timed out", exception, WebExceptionStatus.Timeout, null); }
            }
        }
        /// <summary>
        /// A key must be present, non-null and exactly 64 lowercase hex characters.
        /// </summary>
        private static bool ValidKey(Dictionary<string,string> keys, string name)
        {
            string value;
            return keys.TryGetValue(name, out value) && value != null && Sha256.IsMatch(value);
        }
        // The broker output is deliberately not trusted by itself: bind and open the exact PID/creation-time.
        private static Process OpenReportedGame(string received, string root)
        {
            // Two space-separated decimals with no leading zeros or signs; the length caps still
            // allow out-of-range values, such as a PID of 9999999999, which TryParse then rejects.
            Match reply = Regex.Match(received ?? "", @"\A([1-9][0-9]{0,9}) ([1-9][0-9]{0,19})\z", RegexOptions.CultureInvariant);
            int pid; long expectedStart;
            // Because the start value has no leading zero, it is never 0, so ProcessImagePath
            // always checks the creation time here.
            if (!reply.Success || !int.TryParse(reply.Groups[1].Value, out pid) || !long.TryParse(reply.Groups[2].Value, out expectedStart))
            { throw new IOException("Protected game startup was not confirmed"); }
            Process candidate = Process.GetProcessById(pid);
            try
            {
                // Both the image path (case-insensitive, equal to root plus GameClient.exe) and
                // the creation time must match, so a reused PID fails.
                if (!string.Equals(ProcessImagePath(pid, expectedStart), Path.Combine(root, "GameClient.exe"), StringComparison.OrdinalIgnoreCase) || candidate.HasExited)
                { throw new IOException("Protected game process identity changed"); }
                // The caller owns and must dispose the returned Process.
                return candidate;
            }
            catch { candidate.Dispose(); throw; }
        }

        // Return the full image path for a PID, checked against the expected creation time when one is given.
        internal static string ProcessImagePath(int pid, long expectedStart)
        {
            // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, the access both queries need.
            using (SafeFileHandle process = OpenProcess(0x1000, false, pid))
            {
                if (process.IsInvalid) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
                // A size in characters; the call overwrites it with the number of characters
                // written.
                int size = 32768;
                StringBuilder path = new StringBuilder(size);
                if (!QueryFullProcessImageNameW(process, 0, path, ref size)) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
                // Zero means the caller skips the creation-time check.
                if (expectedStart != 0)
                {
                    long ignored1, ignored2, ignored3, creation;
                    // Creation time comes back as a FILETIME packed into a long, so the broker's
                    // printed value must use that same representation.
                    if (!GetProcessTimes(process, out creation, out ignored1, out ignored2, out ignored3))
                    { throw new Win32Exception(Marshal.GetLastWin32Error()); }
                    if (creation != expectedStart) { throw new IOException("Protected game process identity changed"); }
                }
                return path.ToString();
            }
        }
        /// <summary>
        /// The SafeFileHandle closes the process handle when the using block ends.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeFileHandle OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryFullProcessImageNameW(SafeFileHandle process, int flags, StringBuilder path, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessTimes(SafeFileHandle process, out long creation, out long exit, out long kernel, out long user);
    }
}
