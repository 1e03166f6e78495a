/*
 * Manages an optional replacement d3d9.dll in the game folder, using a two-line state file that
 * holds a mode ("on", "off" or "failed") and the launch time in ticks. Before a launch, the
 * embedded DLL is installed only if the mode is on and a background Vulkan check passes. The
 * launch time is then recorded. After the run, or while the game is starting, the DLL's log is
 * checked for a success line. If the line is missing, the DLL is removed and the mode becomes
 * "failed". Only a d3d9.dll that has both the ownership marker and the expected hash is ever
 * removed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace FenroRio {
	public static class DxvkMode {
		/// <summary>
		/// Expected hash of the embedded DLL. It is checked against the resource bytes, the temp
		/// copy and the installed file, and it is the text of the ownership marker.
		/// </summary>
		public const string Sha256 = "265888C31CA78DFFA290C39CB7E50BFB02762590E41927906E46FB32F01497FA";
		const string Resource = "Launcher.Dxvk.d3d9.dll";
		/// <summary>
		/// LogShowsPicture needs this line in the log and also needs "Presenter: Failed" to be
		/// absent.
		/// </summary>
		const string Success = "Presenter: Actual swapchain properties";

		[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetWindowText(IntPtr hwnd, string text);
		[DllImport("user32.dll")] static extern bool IsWindowUnicode(IntPtr hwnd);

		/// <summary>
		/// Shared result of the Vulkan check: null means supported, any other value is a message
		/// for the user.
		/// </summary>
		static Task<string> probe;
		public static Task ProbeTask() { Warm(); return probe ?? Task.FromResult<string>(null); }
		/// <summary>
		/// Exceptions from Probe become a message containing the exception type name, so the task
		/// ends with a string and is not faulted.
		/// </summary>
		public static void Warm() { try { if (probe == null) probe = Task.Run(delegate { try { return Probe(); } catch (Exception e) { return "ตรวจ Vulkan ไม่สำเร็จ (" + e.GetType().Name + ")"; } }); } catch {} }
		/// <summary>
		/// On a 4-second timeout this returns a timeout message, but the task keeps running, so a
		/// later call can get the real result.
		/// </summary>
		public static string SupportError() { Warm(); var t = probe; return t == null || !t.Wait(4000) ? "ตรวจการ์ดจอไม่ทันเวลา" : t.Result; }
		static string Probe() {
			var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			// Both the 32-bit and the 64-bit Vulkan loaders must be present.
			if (!File.Exists(Path.Combine(win, @"SysWOW64\vulkan-1.dll")) || !File.Exists(Path.Combine(win, @"System32\vulkan-1.dll"))) return "เครื่องนี้ยังไม่มีไดรเวอร์ Vulkan";
			var api = Vulkan.BestDeviceApi();
			if (api == 0) return "ไม่พบการ์ดจอที่รองรับ Vulkan";
			// Vulkan packs major into bits 22–28 and minor into bits 12–21. For example, 1.3 is
			// (1<<22)|(3<<12), giving major 1, minor 3, which is rejected for being below 1.4.
			uint major = (api >> 22) & 0x7F, minor = (api >> 12) & 0x3FF;
			if (major < 1 || (major == 1 && minor < 4)) return "ไดรเวอร์การ์ดจอเก่าเกินไป (Vulkan " + major + "." + minor + " ต้อง 1.4 ขึ้นไป)";
			return null;
		}

		static string Dll(string root) { return Path.Combine(root, "d3d9.dll"); }
		static string Log(string root) { return Path.Combine(root, "GameClient_d3d9.log"); }
		static string StateFile(string root) { return Path.Combine(root, ".ran-update", "dxvk-mode.txt"); }
		static string OwnedFile(string root) { return Path.Combine(root, ".ran-update", "dxvk-installed.txt"); }
		/// <summary>
		/// A missing or unreadable file, or one with fewer than two lines, gives {"off","0"}, so
		/// callers can always index [0] and [1].
		/// </summary>
		static string[] Read(string root) { try { var s = File.ReadAllLines(StateFile(root)); if (s.Length >= 2) return s; } catch {} return new[] { "off", "0" }; }
		/// <summary>
		/// A second line of 0 means there is no launch waiting to be judged.
		/// </summary>
		static void Write(string root, string mode, long launch) { var p = StateFile(root); Directory.CreateDirectory(Path.GetDirectoryName(p)); UpdateEngine.AtomicWrite(p, Encoding.ASCII.GetBytes(mode + "\r\n" + launch + "\r\n")); }
		public static string Mode(string root) { return Read(root)[0]; }

		/// <summary>
		/// Enabling is refused while the game runs or when the probe reports an error. Disabling
		/// removes the DLL before writing the state, and either way the launch stamp is reset to 0.
		/// </summary>
		public static void SetEnabled(string root, bool on, Func<bool> gameRunning) { if (gameRunning()) throw new InvalidOperationException("กรุณาปิดเกมก่อนเปลี่ยนโหมด Vulkan"); if (on) { var err = SupportError(); if (err != null) throw new InvalidOperationException(err); } if (!on) RemoveOurs(root); Write(root, on ? "on" : "off", 0); LauncherLog.Event(root, "dxvk-mode set=" + (on ? "on" : "off")); }

		public static bool BeforeLaunch(string root) {
			try {
				// Settles the previous run first, which may switch the mode to "failed" before it
				// is read below.
				AfterPreviousRun(root, false);
				var st = Read(root);
				// The launch ticks let LogShowsPicture ignore any log written before this launch.
				if (st[0] == "on" && SupportError() == null && InstallOurs(root)) { Write(root, "on", DateTime.UtcNow.Ticks); LauncherLog.Event(root, "dxvk-launch"); return true; }
				RemoveOurs(root);
				// Clears a stale launch stamp but keeps the mode.
				if (st[1] != "0") Write(root, st[0], 0);
			} catch (Exception e) { try { RemoveOurs(root); } catch {} LauncherLog.Error(root, "dxvk-before-launch", e); }
			return false;
		}

		public static string AfterPreviousRun(string root, bool gameRunning) {
			try {
				var st = Read(root); long t;
				// The run is judged only when the mode is on, a launch stamp exists and the game
				// has exited.
				if (st[0] != "on" || !long.TryParse(st[1], out t) || t == 0 || gameRunning) return null;
				if (LogShowsPicture(root, t)) { Write(root, "on", 0); return null; }
				RemoveOurs(root); Write(root, "failed", 0);
				LauncherLog.Event(root, "dxvk-fallback no-picture");
				return "โหมด Vulkan เปิดภาพบนเครื่องนี้ไม่ได้ · กลับเป็นโหมดปกติให้แล้ว";
			} catch (Exception e) { LauncherLog.Error(root, "dxvk-after-run", e); return null; }
		}

		public static async Task<bool> WatchFirstPicture(string root, Func<Process[]> games, Func<bool> canFallback = null) {
			// When canFallback is given, seen starts true, so an empty process list counts as
			// closed right away.
			var since = DateTime.UtcNow; DateTime? sawWindow = null; bool seen = canFallback != null;
			while (true) {
				await Task.Delay(500);
				if (PictureShown(root)) { Write(root, "on", 0); LauncherLog.Event(root, "dxvk-picture-ok"); return true; }
				var open = games();
				try {
					if (open.Length > 0) seen = true;
					if (sawWindow == null && open.Any(delegate (Process p) { try { p.Refresh(); return p.MainWindowHandle != IntPtr.Zero; } catch { return false; } })) sawWindow = DateTime.UtcNow;
					// Hung means 20 s after the first main window appeared, or, with canFallback,
					// 25 s after the watch began. For example, a window at 3 s with no picture
					// triggers at about 23.5 s.
					bool closed = seen && open.Length == 0, hung = (sawWindow != null && DateTime.UtcNow - sawWindow.Value > TimeSpan.FromSeconds(20)) || (canFallback != null && DateTime.UtcNow - since > TimeSpan.FromSeconds(25));
					if (closed || hung) {
						// A false answer from canFallback ends the watch without killing the game
						// or changing the state.
						if (canFallback != null && !canFallback()) return true;
						foreach (var p in open) { try { p.Kill(); p.WaitForExit(10000); } catch {} }
						RemoveOurs(root); Write(root, "failed", 0);
						LauncherLog.Event(root, "dxvk-fallback-now reason=" + (closed ? "closed" : "no-picture"));
						return false;
					}
					// Only reachable without canFallback: if no game process appeared within 120
					// s, the watch stops and leaves the state as it is.
					if (!seen && (DateTime.UtcNow - since) > TimeSpan.FromSeconds(120)) return true;
				} finally { foreach (var p in open) p.Dispose(); }
			}
		}

		/// <summary>
		/// The sharing flags let the log be read while the game still has it open for writing.
		/// </summary>
		static string ReadShared(string path) { using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var r = new StreamReader(f, Encoding.ASCII)) return r.ReadToEnd(); }
		public static bool PictureShown(string root) { try { var st = Read(root); long t; if (!long.TryParse(st[1], out t) || t == 0) return false; return LogShowsPicture(root, t); } catch { return false; } }
		/// <summary>
		/// The log's write time, in UTC ticks, must not be earlier than the launch stamp.
		/// </summary>
		static bool LogShowsPicture(string root, long launch) { var path = Log(root); if (!File.Exists(path) || File.GetLastWriteTimeUtc(path).Ticks < launch) return false; var log = ReadShared(path); return log.Contains(Success) && !log.Contains("Presenter: Failed"); }

		/// <summary>
		/// Polls every 500 ms, up to 120 times by default, or about 60 s. Only the first process
		/// with a non-empty title is tagged, and EndsWith stops the tag being added twice.
		/// </summary>
		public static async Task LabelGameWindow(string root, bool vulkan, Func<Process[]> games, int attempts = 120) { try { for (int i = 0; i < attempts; i++) { var open = games(); try { foreach (var p in open) { p.Refresh(); var h = p.MainWindowHandle; if (h == IntPtr.Zero) continue; var cur = new StringBuilder(256); GetWindowText(h, cur, 200); if (cur.Length == 0) continue; var tag = IsWindowUnicode(h) ? (vulkan ? " · โหมด Vulkan" : " · โหมดปกติ") : (vulkan ? " - Vulkan" : " - Normal"); var now = cur.ToString(); if (!now.EndsWith(tag)) SetWindowText(h, now + tag); return; } } finally { foreach (var p in open) p.Dispose(); } await Task.Delay(500); } } catch (Exception e) { LauncherLog.Error(root, "dxvk-title", e); } }
		static bool Ours(string root) { var p = Dll(root); return File.Exists(OwnedFile(root)) && File.Exists(p) && string.Equals(UpdateEngine.HashFile(p), Sha256, StringComparison.OrdinalIgnoreCase); }
		/// <summary>
		/// If the delete fails, the DLL is moved into .ran-update under a ticks-based name. The
		/// marker is then deleted if d3d9.dll is gone or its hash differs, and a foreign d3d9.dll
		/// is left alone.
		/// </summary>
		static void RemoveOurs(string root) { var p = Dll(root); if (Ours(root)) { try { File.Delete(p); } catch (Exception) { File.Move(p, Path.Combine(root, ".ran-update", "dxvk-old-" + DateTime.UtcNow.Ticks + ".dll")); } LauncherLog.Event(root, "dxvk-removed"); } if (File.Exists(OwnedFile(root)) && (!File.Exists(p) || !string.Equals(UpdateEngine.HashFile(p), Sha256, StringComparison.OrdinalIgnoreCase))) File.Delete(OwnedFile(root)); }

		static bool InstallOurs(string root) {
			var p = Dll(root);
			// A d3d9.dll that is not ours is never overwritten.
			if (File.Exists(p)) { if (Ours(root)) return true; LauncherLog.Event(root, "dxvk-skip foreign-d3d9"); return false; }
			byte[] bytes; using (var s = typeof(DxvkMode).Assembly.GetManifestResourceStream(Resource)) { if (s == null) return false; using (var ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); } }
			if (!string.Equals(UpdateEngine.Hash(bytes), Sha256, StringComparison.OrdinalIgnoreCase)) return false;
			var work = Path.Combine(root, ".ran-update"); Directory.CreateDirectory(work);
			var tmp = Path.Combine(work, "dxvk-" + Guid.NewGuid().ToString("N") + ".tmp");
			try {
				// CreateNew on a random name avoids a clash, and Flush(true) puts the bytes on
				// disk before the hash check.
				using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
				if (!string.Equals(UpdateEngine.HashFile(tmp), Sha256, StringComparison.OrdinalIgnoreCase)) return false;
				// The marker is written before the move, so the moved file is recognized as ours.
				// If a file appears first and the move fails, the marker is taken back.
				UpdateEngine.NoReparse(p); File.WriteAllText(OwnedFile(root), Sha256);
				try { File.Move(tmp, p); } catch (IOException) { File.Delete(OwnedFile(root)); LauncherLog.Event(root, "dxvk-skip appeared-d3d9"); return false; }
			} finally { if (File.Exists(tmp)) File.Delete(tmp); }
			// Checks the moved file again before reporting success.
			if (!Ours(root)) return false; LauncherLog.Event(root, "dxvk-installed"); return true;
		}

		static class Vulkan {
			const uint VK_API_VERSION_1_1 = (1u << 22) | (1u << 12);
			/// <summary>
			/// These mirror VkApplicationInfo and VkInstanceCreateInfo. sType values 0 and 1 are
			/// their structure types in the Vulkan standard.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)] struct AppInfo { public int sType; public IntPtr pNext, pApplicationName; public uint applicationVersion; public IntPtr pEngineName; public uint engineVersion, apiVersion; }
			[StructLayout(LayoutKind.Sequential)] struct CreateInfo { public int sType; public IntPtr pNext; public uint flags; public IntPtr pApplicationInfo; public uint enabledLayerCount; public IntPtr ppEnabledLayerNames; public uint enabledExtensionCount; public IntPtr ppEnabledExtensionNames; }
			[DllImport("vulkan-1.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] static extern int vkCreateInstance(ref CreateInfo info, IntPtr allocator, out IntPtr instance);
			[DllImport("vulkan-1.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] static extern void vkDestroyInstance(IntPtr instance, IntPtr allocator);
			[DllImport("vulkan-1.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] static extern int vkEnumeratePhysicalDevices(IntPtr instance, ref uint count, [Out] IntPtr[] devices);
			[DllImport("vulkan-1.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] static extern void vkGetPhysicalDeviceProperties(IntPtr device, IntPtr properties);
			public static uint BestDeviceApi() {
				// The 4096-byte buffer holds VkPhysicalDeviceProperties. apiVersion is at offset 0
				// and deviceType at offset 16, after driverVersion, vendorID and deviceID.
				var app = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AppInfo))); var props = Marshal.AllocHGlobal(4096); IntPtr inst = IntPtr.Zero;
				try {
					Marshal.StructureToPtr(new AppInfo { sType = 0, apiVersion = VK_API_VERSION_1_1 }, app, false);
					var info = new CreateInfo { sType = 1, pApplicationInfo = app };
					if (vkCreateInstance(ref info, IntPtr.Zero, out inst) != 0) return 0;
					// The first call only asks for the device count. Any failure, or zero devices,
					// returns 0.
					uint count = 0; if (vkEnumeratePhysicalDevices(inst, ref count, null) != 0 || count == 0) return 0;
					var devices = new IntPtr[count];
					// Only negative results are errors, so a positive VK_INCOMPLETE still goes on,
					// using the returned count.
					if (vkEnumeratePhysicalDevices(inst, ref count, devices) < 0) return 0;
					uint discrete = 0, other = 0;
					foreach (var dev in devices.Take((int)count)) {
						vkGetPhysicalDeviceProperties(dev, props);
						uint api = (uint)Marshal.ReadInt32(props, 0);
						var deviceType = (uint)Marshal.ReadInt32(props, 16);
						// Type 2 is a discrete GPU and type 1 is an integrated GPU. Other types
						// are ignored.
						if (deviceType == 2) discrete = Math.Max(discrete, api);
						else if (deviceType == 1) other = Math.Max(other, api);
					}
					// The highest discrete version is preferred, then the highest integrated one,
					// and 0 if there is neither.
					return discrete != 0 ? discrete : other;
				} finally { if (inst != IntPtr.Zero) vkDestroyInstance(inst, IntPtr.Zero); Marshal.FreeHGlobal(props); Marshal.FreeHGlobal(app); }
			}
		}
	}
}
