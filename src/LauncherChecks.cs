/*
 * Decides whether the game client may start by building the accepted SHA-256 hashes for each
 * required file, hashing the files against them, and probing three server ports at the same time.
 * The built-in list from ReviewedFiles is overridden by the installed manifest and by pending
 * staged files. Two config files can be restored from embedded copies while no game process is
 * running. Running game processes count only when their executable path is this folder's
 * GameClient.exe, and PrepareLaunch starts that client elevated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Web.Script.Serialization;
namespace FenroRio {
    public static class LauncherChecks {
        public const string VmAddress = "game.example";
        public const string GuardSha256 = "D6F9787D56B941387CF72F696450BF730CB3EB53406BBE18D9BB4973E4DD8144";
        public const string LegacyCommandSha256 = "CA761A0D17BC8BFF91412A94472408DEA2B72A7DA51558EA066A5222FAB0F52A";
        /// <summary>
        /// Paired by index with ServiceNames, so port 5029 is reported as Field; both arrays must
        /// keep the same length.
        /// </summary>
        public static readonly int[] Ports = new[] { 5001, 5029, 5502 };
        public static readonly string[] ServiceNames = new[] { "Login", "Field", "Agent" };
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern IntPtr CreateFileMapping(Microsoft.Win32.SafeHandles.SafeFileHandle file, IntPtr attributes, uint protection, uint maximumHigh, uint maximumLow, string name);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Asks Windows to build a read-only mapping section of the file with these section flags.
        /// A zero handle means Windows refused the file, and its last error code goes into the
        /// message. The section is closed at once, because only whether it can be created is
        /// tested.
        /// </summary>
        public static void VerifyExecutableImage(string path) {
            using(FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                IntPtr section = CreateFileMapping(stream.SafeFileHandle, IntPtr.Zero, 0x11000000 | 0x2, 0, 0, null);
                if(section == IntPtr.Zero)
                    throw new InvalidDataException("ไฟล์เกมมีโครงสร้างไม่ถูกต้อง (Windows " + Marshal.GetLastWin32Error() + ")");
                CloseHandle(section);
            }
        }
        public static string ClientRoot { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string GamePath { get { return Path.Combine(ClientRoot, "GameClient.exe"); } }
        public static ProcessStartInfo PrepareLaunch() {
            // UseShellExecute with the runas verb asks Windows for elevation, so the user may be
            // prompted.
            return new ProcessStartInfo { FileName = GamePath, Arguments = "/app_run", WorkingDirectory = ClientRoot, UseShellExecute = true, Verb = "runas" };
        }
        /// <summary>
        /// Built-in accepted hashes per client-relative path. An entry with no hashes can never
        /// pass VerifyFiles unless the manifest or a pending stage supplies one. Each call returns
        /// a new dictionary, so callers may change it freely.
        /// </summary>
        public static Dictionary<string, string[]> ReviewedFiles() {
            return new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) { { @"data\gui\gameword.xml", new[] { "C27540102C53D582C9D828B3D5380C5442AEA557720D470D32C4365B61152D97" } }, { @"data\gui\gameintext.xml", new string[0] }, { @"GameClient.exe", new[] {
                "9166581E9E3CA80B1AB56BAE4626218C58D452DB01CE21F190338347C41B26B2",
                "DDADEF8E58FF7E6F4393CF82FEACB4844C3A7955B9FF10C1F391423BA561C440",
                "11D61736DB663F26D1B4FC5CE5A6F3CC9EC5BC11519882F4F965C13DBC248DFA"
            } }, { @"RPThai43.dll", new[] { "AD465CCE41542BC4A885443F9DE6476351C885EB9423AF2296A1530465930CD8" } }, { @"RANPerfHUD.dll", new string[0] }, { @"data\gui\solbelor-login.png", new[] { "7D8FB39C27112DBCE41CC5D2D82C2E81C6158EA874CB2AFB46D022485CBCF7F0" } }, { @"RANClient-Test.ini", new[] {
                "2DC55F22E67F7BD6A6579E353140D5240B0A101375B800A97BAC91810DD7B275",
                "407450BC9B0920EB398762172DF5B2D79E2D8A9FFE871DEA1D2AD28B54686F8F"
            } }, { @"param.ini", new[] { "E59FC646C9F2A2DBD8EF6A039A84C1A8656B155931BCA84257D53A41A145EE93", "8F3CB74B194E965ECBEB44D4A97BEC6458C4F290E5BCDE06205D706F2A4F7EE9" } }, { @"data\gui\uigame.uisf", new string[0] }, { @"textures\gui\rp_vip_a_ready.dds", new[] { "519DE437B8029A1A47990D3B48BA2831FA29CFEDEC386534B7A041552F580ED2" } }, { @"textures\gui\rp_vip_a_claimed.dds", new[] { "1C36965E2B8A7AAD3752CA92EE98E281782B03F05327E28B0590591BB3BB1052" } }, { @"textures\gui\rp_toolbar_ui0.dds", new[] { "777533070CAF3143931102AA6CBA789B1997A1B6FBABC54D09184271B700F952" } }, { @"data\Shaders\shaders.bin", new[] { "233FC70BC18CFA66BE52D0F49541DAC1583EE7775DCF5D3B19D620252001189B" } }, { @"data\glogic\level\w_tradezone1.lev", new[] { "1699B878EFC7CA3368EF95F741580E0700CFC8A91C6E185FEF9816258BE6AFFE" } } };
        }
        public static UpdateTrust EmbeddedTrust() {
            using(Stream stream = typeof(LauncherChecks).Assembly.GetManifestResourceStream("Launcher.UpdateTrust.json")) using(StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return new JavaScriptSerializer().Deserialize<UpdateTrust>(reader.ReadToEnd());
        }
        public static Dictionary<string, string[]> ReviewedFiles(string clientRoot, UpdateTrust identity) {
            Dictionary<string, string[]> files = ReviewedFiles();
            UpdateManifest manifest = UpdateEngine.ReadInstalledManifest(clientRoot, identity);
            // ToDictionary throws on two manifest paths that differ only by case, which fails the
            // whole check.
            var installed = manifest == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : manifest.files.ToDictionary(f => f.path, f => f.sha256, StringComparer.OrdinalIgnoreCase);
            // A release counts as protected when the manifest lists any signed asset. With no
            // manifest nothing is installed, so the release is never protected.
            bool protectedRelease = ProtectedPlayerLaunch.SignedAssets.Any(installed.ContainsKey);
            string hash;
            if(protectedRelease) {
                if(installed.ContainsKey("RANPerfHUD.dll") || installed.ContainsKey("RPGuard.dll")) throw new InvalidDataException("Protected release contains a plaintext DLL");
                files.Remove("RANPerfHUD.dll");
                // Each signed asset must appear in the manifest with exactly that casing, because
                // the files search is ordinal while installed ignores case. Its manifest hash
                // becomes the only accepted one.
                foreach(string name in ProtectedPlayerLaunch.SignedAssets) { if(!installed.TryGetValue(name, out hash) || !manifest.files.Any(file => file.path == name)) throw new InvalidDataException("Protected release is missing a required signed file"); files[name] = new[] { hash }; }
            }
            Dictionary<string, PendingFile> pending = UpdateEngine.ReadPending(clientRoot);
            // Keys keep their backslashes, while manifest and pending lookups use the slash form.
            // A pending hash wins over a manifest hash, which wins over the built-in hashes. With
            // a manifest, any path left with no hashes is dropped and not checked at all. Signed
            // assets of a protected release skip both the pending override and that removal.
            foreach(string path in files.Keys.ToArray()) {
                string normalized = path.Replace('\\', '/');
                if(installed.TryGetValue(normalized, out hash)) files[path] = new[] { hash };
                else if(manifest != null && UpdateEngine.AllowedPath(normalized)) files[path] = new string[0];
                if(protectedRelease && ProtectedPlayerLaunch.SignedAssets.Contains(normalized, StringComparer.Ordinal)) continue;
                PendingFile stage;
                if(pending.TryGetValue(normalized, out stage)) files[path] = new[] { stage.sha256 };
                if(manifest != null && files[path].Length == 0) files.Remove(path);
            }
            return files;
        }
        public static string Sha256(string file) { using(FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) using(SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); } }
        public static FileCheck[] VerifyFiles(string root, IDictionary<string, string[]> expected) { return VerifyFiles(root, expected, null); }
        public static FileCheck[] VerifyFiles(string root, IDictionary<string, string[]> expected, Func<bool> gameRunning) {
            // The trailing separator stops a sibling folder such as C:\GameX from passing the
            // prefix test for C:\Game.
            string prefix = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            return expected.Select(entry => {
                var f = new FileCheck { Path = entry.Key };
                try {
                    string full = Path.GetFullPath(Path.Combine(prefix, entry.Key));
                    if(Path.IsPathRooted(entry.Key) || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("File path leaves client folder");
                    // Applies only to the two config names, compared case-sensitively, and only
                    // when a game-running test is given. When RepairConfig returns false (the game
                    // is running), the file is marked as waiting instead of being hashed.
                    if(gameRunning != null && (entry.Key == "param.ini" || entry.Key == "RANClient-Test.ini") && !RepairConfig(root, entry.Key, entry.Value, gameRunning)) { f.WaitingForGame = true; f.Error = "กำลังรอปิดเกมเพื่อซ่อมไฟล์ตั้งค่าอัตโนมัติ"; return f; }
                    // A missing or unreadable file throws in Sha256 and lands in the catch with
                    // Hash still null, which the readiness log then records as missing.
                    f.Hash = Sha256(full); f.Ready = entry.Value.Contains(f.Hash, StringComparer.OrdinalIgnoreCase); if(!f.Ready) f.Error = "ไฟล์ไม่ตรงกับ release หรือแพตช์ทดสอบ · ตรวจและซ่อมไฟล์";
                    // The image test runs only after the hash is accepted. If it throws, the catch
                    // sets Ready back to false.
                    if(f.Ready && string.Equals(entry.Key, "GameClient.exe", StringComparison.OrdinalIgnoreCase)) VerifyExecutableImage(full);
                } catch(Exception ex) { f.Ready = false; f.Error = ex.Message; }
                return f;
            }).ToArray();
        }
        static bool RepairConfig(string root, string name, string[] accepted, Func<bool> gameRunning) {
            string target = Path.Combine(root, name);
            UpdateEngine.NoReparse(target);
            string before = File.Exists(target) ? Sha256(target) : null;
            if(accepted.Contains(before, StringComparer.OrdinalIgnoreCase)) return true;
            if(gameRunning()) return false;
            byte[] embedded; using(Stream source=typeof(LauncherChecks).Assembly.GetManifestResourceStream("Launcher.Repair."+name)) { if(source==null) throw new InvalidDataException("Missing embedded config repair: "+name); using(MemoryStream copy=new MemoryStream()) { source.CopyTo(copy); embedded=copy.ToArray(); } }
            string expected=UpdateEngine.Hash(embedded);
            // The embedded copy is used only when its hash is both in the built-in list and among
            // the hashes the caller accepts. A manifest that expects different bytes therefore
            // stops the repair rather than writing the wrong file.
            if(!ReviewedFiles()[name].Contains(expected,StringComparer.OrdinalIgnoreCase)||!accepted.Contains(expected,StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Embedded config differs from required hash: "+name);
            string metadata=Path.Combine(root,".ran-update"); UpdateEngine.NoReparse(metadata); Directory.CreateDirectory(metadata);
            string updateLock=Path.Combine(metadata,"update.lock"); UpdateEngine.NoReparse(updateLock);
            // Opened with FileShare.None, so while another holder keeps update.lock open this
            // throws, and VerifyFiles reports the file as not ready.
            using(new FileStream(updateLock,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                // The hash and game state are read again under the lock, because the file may have
                // been repaired or the game started since the first check.
                UpdateEngine.NoReparse(target); before=File.Exists(target)?Sha256(target):null;
                if(accepted.Contains(before,StringComparer.OrdinalIgnoreCase)) return true;
                if(gameRunning()) return false;
                UpdateEngine.InvalidateCleanSnapshot(metadata,true);
                if(before!=null){
                    // The replaced file is kept rather than deleted, as repaired/<name>.<UTC
                    // ticks>.bad, for example param.ini.<ticks>.bad.
                    string savedPath=Path.Combine(metadata,"repaired",name+"."+DateTime.UtcNow.Ticks+".bad"); UpdateEngine.NoReparse(savedPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(savedPath)); File.Move(target,savedPath);
                }
                UpdateEngine.AtomicWrite(target,embedded);
                string after=Sha256(target);
                // Re-hashing the written file confirms that the bytes on disk equal the embedded
                // ones before success is logged.
                if(!string.Equals(after,expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Config repair verification failed: "+name);
                LauncherLog.Event(root,"repair-config file="+name+" found="+(before??"unavailable").ToLowerInvariant());
            }
            return true;
        }
        public static int[] AlphaViewport(byte[] pixels, int width, int height) {
            if(width <= 0 || height <= 0 || pixels.Length != checked(width * height * 4)) throw new ArgumentException("Invalid BGRA image");
            int left = width, right = -1, top = height, bottom = -1;
            // Pixels are 4 bytes each in BGRA order, so byte 3 is alpha; alpha below 8 counts as
            // empty. When no pixel is visible, right stays -1 and the whole image is returned.
            for(int y=0; y<height; y++) for(int x=0; x<width; x++) { if(pixels[(y*width+x)*4+3] < 8) continue; left = Math.Min(left,x); right = Math.Max(right,x); top = Math.Min(top,y); bottom = Math.Max(bottom,y); }
            if(right < left) return new[] { 0, 0, width, height };
            // Pads the box by 5 pixels, clamped to the image, and returns x, y, width, height. For
            // example, width 100 and height 50 with visible pixels at x 10..20 and y 3..40 gives
            // 5, 0, 21, 46.
            left = Math.Max(0,left-5); top = Math.Max(0,top-5); right = Math.Min(width-1,right+5); bottom = Math.Min(height-1,bottom+5);
            return new[] { left, top, right-left+1, bottom-top+1 };
        }
        public static async Task<bool> ProbePort(string address, int port, int timeoutMs) {
            using(var client = new TcpClient()) {
                try {
                    Task connect = client.ConnectAsync(address,port);
                    // Observes the exception of a connect that is abandoned after the timeout, so
                    // its failure is not left unobserved. Awaiting it below rethrows a failed
                    // connect, and the catch turns that into false.
                    connect.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    Task completed = await Task.WhenAny(connect, Task.Delay(timeoutMs));
                    if(completed != connect) return false;
                    await connect;
                    return client.Connected;
                } catch { return false; }
            }
        }
        public static async Task<CheckResult> CheckAsync() {
            Task<FileCheck[]> files = Task.Run(() => {
                // File hashing runs on a pool thread while the port probes below run concurrently.
                // The game-running test disposes the Process objects it receives each time it is
                // asked.
                var expected = ReviewedFiles(ClientRoot, EmbeddedTrust()); var values = VerifyFiles(ClientRoot, expected, delegate { Process[] running = FindGames(); try { return running.Length > 0; } finally { foreach(Process p in running) p.Dispose(); } }).ToList();
                // expected[f.Path] always exists, because every result path is a key of expected.
                // An entry with no hashes logs null as the expected value.
                foreach(FileCheck f in values.Where(f=>!f.Ready)) LauncherLog.File(ClientRoot,"readiness-mismatch",f.Path,f.Hash,expected[f.Path].FirstOrDefault());
                string d3dx9=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"SysWOW64\\d3dx9_43.dll");
                values.Add(new FileCheck { Path="d3dx9_43.dll", Ready=File.Exists(d3dx9), Error=File.Exists(d3dx9)?null:"กำลังรอ DirectX พร้อมใช้งาน · Launcher จะตรวจใหม่ให้อัตโนมัติ" });
                return values.ToArray();
            });
            // All three probes run at once with a 1500 ms limit each, so the service results take
            // at most about 1.5 s.
            PortCheck[] services = await Task.WhenAll(Ports.Select(async (p,i) => new PortCheck { Port=p, Name=ServiceNames[i], Ready=await ProbePort(VmAddress,p,1500) }));
            return new CheckResult { Files = await files, Services = services };
        }
        public static string ServerState(CheckResult check) {
            if(check == null || check.Services == null || check.Services.Length == 0) return "unknown";
            return check.Services.All(service => service.Ready) ? "online" : "closed";
        }
        public static bool IsDyingGame(int threadCount, bool hasWindow, bool readable) { return readable && threadCount <= 1 && !hasWindow; }
        public static Process[] FindGames() { return FindGames(0,0); }
        /// <summary>
        /// With pid 0, every client is considered and dying ones are skipped. With a pid, only that
        /// process is kept and a dying one is not skipped. The caller owns the returned processes
        /// and must dispose them; every other process is disposed here.
        /// </summary>
        internal static Process[] FindGames(int pid,long started) {
            var safe = new List<Process>();
            foreach(Process process in Process.GetProcessesByName("GameClient")) {
                if(pid!=0 && process.Id!=pid) { process.Dispose(); continue; }
                bool dying=false; try { dying=IsDyingGame(process.Threads.Count,process.MainWindowHandle!=IntPtr.Zero,true); } catch {}
                if(dying&&pid==0) { LauncherLog.Event(ClientRoot,"dying-game-skipped pid="+process.Id); process.Dispose(); continue; }
                // Only live processes whose image path equals GamePath, ignoring case, are kept,
                // so a client run from another folder is ignored. Any error disposes and skips the
                // process.
                try { if(!process.HasExited && string.Equals(ProtectedPlayerLaunch.ProcessImagePath(process.Id,started), GamePath, StringComparison.OrdinalIgnoreCase)) safe.Add(process); else process.Dispose(); } catch { process.Dispose(); }
            }
            return safe.ToArray();
        }
    }

}
