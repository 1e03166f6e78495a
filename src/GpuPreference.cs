/*
 * Sets a per-user DirectX GPU preference for the game executable unless one already exists, and
 * logs the outcome with the names of the graphics adapters found. Adapter names come from a DXGI
 * scan that WarmAdapters starts on a background task; AdapterNames returns them only once that
 * task has finished, so logging never waits. The delegate-based Apply overload holds the control
 * flow, while the registry-backed Apply only supplies the check and the write. Every failure is
 * caught and either logged or dropped, so none reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FenroRio {
    // Prefer the high-performance adapter for the native client.
    // Only the game's own per-application preference is set; no
    // driver profile or system setting is touched.
    public static class GpuPreference {
        /// <summary>
        /// Methods must keep the native vtable order after IUnknown; only GetDesc is called, but
        /// the earlier slots keep its offset right.
        /// </summary>
        [ComImport, Guid("2411e7e1-12ac-4ccf-bd14-9798e8534dc0"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface Adapter {
            [PreserveSig] int SetPrivateData(ref Guid name, uint size, IntPtr data);
            [PreserveSig] int SetPrivateDataInterface(ref Guid name, IntPtr data);
            [PreserveSig] int GetPrivateData(ref Guid name, ref uint size, IntPtr data);
            [PreserveSig] int GetParent(ref Guid id, out IntPtr parent);
            [PreserveSig] int EnumOutputs(uint index, out IntPtr output);
            [PreserveSig] int GetDesc(out AdapterDescription description);
        }

        /// <summary>
        /// Field order and types must match the native description struct; the three memory sizes
        /// are pointer-sized, hence UIntPtr.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AdapterDescription {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
            public uint VendorId, DeviceId, SubSysId, Revision;
            public UIntPtr DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
            public uint LuidLow;
            public int LuidHigh;
        }

        /// <summary>
        /// EnumAdapters is the only method called; the four before it occupy the slots ahead of it.
        /// </summary>
        [ComImport, Guid("7b7166ec-21c7-44ae-b21a-c9ae321ae369"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface Factory {
            [PreserveSig] int SetPrivateData(ref Guid name, uint size, IntPtr data);
            [PreserveSig] int SetPrivateDataInterface(ref Guid name, IntPtr data);
            [PreserveSig] int GetPrivateData(ref Guid name, ref uint size, IntPtr data);
            [PreserveSig] int GetParent(ref Guid id, out IntPtr parent);
            [PreserveSig] int EnumAdapters(uint index, out Adapter adapter);
        }

        [DllImport("dxgi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int CreateDXGIFactory(ref Guid id, out Factory factory);

        /// <summary>
        /// Assigned only while null, so once set it is never replaced and a failed scan stays null
        /// for the rest of the process.
        /// </summary>
        private static Task<string[]> adapterScan;

        // Probe the adapters on a background thread. Results are read
        // back only if the scan had already finished.
        public static void WarmAdapters() {
            try {
                if (adapterScan == null) {
                    // The inner catch turns any scan failure into a null result, so the task
                    // completes instead of faulting.
                    adapterScan = Task.Run(delegate {
                        try {
                            return ScanAdapters();
                        } catch {
                            return (string[])null;
                        }
                    });
                }
            } catch {
            }
        }

        public static string[] AdapterNames() {
            Task<string[]> scan = adapterScan;
            // Null while pending, never started or failed; Result is read only after completion,
            // so it cannot block.
            if (scan == null || scan.Status != TaskStatus.RanToCompletion) return null;
            return scan.Result;
        }

        // Never overwrites a preference that is already set.
        public static void Apply(string root, string gamePath) {
            // The value name is the full executable path, matched case-insensitively against
            // existing names; CreateSubKey creates the key if absent.
            Apply(root, gamePath, path => {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences")) {
                    return SetIfMissing(path,
                        name => Array.Exists(key.GetValueNames(), delegate(string v) {
                            return string.Equals(v, name, StringComparison.OrdinalIgnoreCase);
                        }),
                        name => key.SetValue(name, "GpuPreference=2;", RegistryValueKind.String));
                }
            }, AdapterNames);
        }

        public static string SetIfMissing(string path, Func<string, bool> exists, Action<string> write) {
            // Returns 'kept' or 'set' for the log; a throwing write reaches Apply, which logs it
            // as an error.
            if (exists(path)) return "kept";
            write(path);
            return "set";
        }

        public static void Apply(string root, string gamePath, Func<string, string> ensurePreference, Func<string[]> adapters) {
            // Starts as 'error' so a failure resolving the path or setting the preference is
            // logged with its exception.
            string result = "error";
            Exception error = null;
            string path;
            try {
                path = Path.GetFullPath(gamePath);
                result = ensurePreference(path);
            } catch (Exception ex) {
                error = ex;
            }
            string[] names = null;
            // Adapter lookup and logging are guarded separately, so either can fail without hiding
            // the preference result; names may be null.
            try {
                names = adapters();
            } catch { }
            try {
                LauncherLog.GpuPreference(root, result, names, error);
            } catch { }
        }

        private static string[] ScanAdapters() {
            Guid factoryId = typeof(Factory).GUID;
            Factory factory;
            Marshal.ThrowExceptionForHR(CreateDXGIFactory(ref factoryId, out factory));
            try {
                var names = new List<string>();
                // At most 32 adapters are read; each is released in its finally and the factory in
                // the outer one, even when GetDesc fails.
                for (uint index = 0; index < 32; index++) {
                    Adapter adapter;
                    int hr = factory.EnumAdapters(index, out adapter);
                    if (hr == unchecked((int)0x887A0002)) break; // DXGI_ERROR_NOT_FOUND
                    // Any HRESULT other than not-found throws, which the WarmAdapters task turns
                    // into a null result.
                    Marshal.ThrowExceptionForHR(hr);
                    try {
                        AdapterDescription description;
                        Marshal.ThrowExceptionForHR(adapter.GetDesc(out description));
                        names.Add(description.Description);
                    } finally {
                        Marshal.ReleaseComObject(adapter);
                    }
                }
                return names.ToArray();
            } finally {
                Marshal.ReleaseComObject(factory);
            }
        }
    }
}
