/*
 * Wraps the Windows calls the app needs. Drives enumerates mounted volumes and marks USB ones by
 * their storage bus type. Eject matches a drive letter to its disk through a storage number query,
 * asks Plug and Play to eject that disk's parent, and maps the result to a veto number. FindUsers
 * gathers up to max files and bisects them through Restart Manager to name each holding process.
 * The Explorer helpers go through Shell.Application, and CloseApp and KillApp end processes by id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace NekoUsbEject {
    /// <summary>Windows に聞く所（ドライブ・取り外し・使っているアプリ・エクスプローラーの窓）。</summary>
    public static class Win {
        /// <summary>メディアの入っているドライブ。USB かどうかはバスの種類（7）で。</summary>
        public static List<Drive> Drives() {
            var list = new List<Drive>();
            uint mask = GetLogicalDrives();
            for (int i = 0; i < 26; i++) {
                // Bit 0 of the mask is A: and bit 25 is Z:.
                if ((mask & (1u << i)) == 0) continue;
                char c = (char)('A' + i);
                var label = new StringBuilder(261);
                uint serial, maxLen, flags;
                // Letters with no readable volume fail here and are left out of the list.
                if (!GetVolumeInformationW(c + @":\", label, label.Capacity, out serial, out maxLen, out flags, null, 0)) continue;
                ulong free, total, totalFree;
                GetDiskFreeSpaceExW(c + @":\", out free, out total, out totalFree);
                // STORAGE_PROPERTY_QUERY { StorageDeviceProperty, PropertyStandardQuery }。BusType は 28 バイト目。
                var desc = Ioctl(@"\\.\" + c + ":", 0x2D1400, new byte[12]);
                list.Add(new Drive { Letter = c, Label = label.ToString(), Total = (long)total,
                                     Serial = (serial >> 16).ToString("X4") + "-" + (serial & 0xffff).ToString("X4"),
                                     Usb = desc != null && desc.Length > 28 && desc[28] == 7 });
            }
            return list;
        }

        /// <summary>path の機器に DeviceIoControl。開けなければ null、失敗なら空。</summary>
        static byte[] Ioctl(string path, uint code, byte[] input) {
            IntPtr h = CreateFileW(path, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (h == new IntPtr(-1)) return null;
            var o = new byte[1024];
            int n;
            bool ok = DeviceIoControl(h, code, input, input.Length, o, o.Length, out n, IntPtr.Zero);
            CloseHandle(h);
            // The whole 1024-byte buffer is returned, and callers read fixed offsets from it. The
            // handle is closed before either result.
            return ok ? o : new byte[0];
        }

        /// <summary>0: はずせた。負: もう無い。正: Logic.Veto の番号（PNP の理由 + 1）。</summary>
        public static int Eject(char letter, out string err) {
            err = "";
            var num = Ioctl(@"\\.\" + letter + ":", 0x2D1080, new byte[0]);
            // The volume itself cannot be opened, which the caller reads as already removed.
            if (num == null) { err = letter + ": がありません"; return -1; }
            // Other failures return 1, the veto number for PNP reason 0.
            if (num.Length == 0) { err = "機器の番号がわかりません"; return 1; }

            var disk = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
            int len;
            char[] buf = null;
            if (CM_Get_Device_Interface_List_SizeW(out len, ref disk, null, 0) != 0
                || CM_Get_Device_Interface_ListW(ref disk, null, buf = new char[len], len, 0) != 0) { err = "ディスクの一覧がありません"; return 1; }
            // Paths are NUL-separated and the list ends with extra NULs, which RemoveEmptyEntries
            // drops.
            foreach (var path in new string(buf).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries)) {
                // 同じ種類・同じ番号のディスクが、このドライブ。
                var dn = Ioctl(path, 0x2D1080, new byte[0]);
                // The first 8 bytes of both replies must match; interfaces that cannot be opened
                // or queried are skipped.
                if (dn == null || dn.Length == 0 || BitConverter.ToInt64(dn, 0) != BitConverter.ToInt64(num, 0)) continue;
                var key = new DEVPROPKEY { fmtid = new Guid("78c34fc8-104a-4aca-9ea4-524d52996e57"), pid = 256 };
                int type, size = 0;
                // This first call has a null buffer only to learn size; the second call reads the
                // property into id.
                CM_Get_Device_Interface_PropertyW(path, ref key, out type, null, ref size, 0);
                var id = new byte[size];
                int dev, parent, veto;
                if (CM_Get_Device_Interface_PropertyW(path, ref key, out type, id, ref size, 0) != 0
                    || CM_Locate_DevNodeW(out dev, Encoding.Unicode.GetString(id).TrimEnd('\0'), 0) != 0
                    || CM_Get_Parent(out parent, dev, 0) != 0) { err = "機器が見つかりません"; return 1; }
                var name = new StringBuilder(260);
                // Ejection is requested on the disk's parent node, and on a veto, name is filled
                // and becomes err.
                int cr = CM_Request_Device_EjectW(parent, out veto, name, name.Capacity, 0);
                err = name.ToString();
                // Success gives 0, result 0x17 gives veto + 1 (a veto of 3 becomes 4, as the tests
                // expect with a held file), and anything else gives 1.
                return cr == 0 ? 0 : cr == 0x17 ? veto + 1 : 1;
            }
            err = "ディスクが見つかりません";
            return 1;
        }

        /// <summary>ドライブの中のファイル（max 個まで）を使っているプロセス。プロセスとファイルの組ごとに1行。</summary>
        public static List<User> FindUsers(char letter, int max) {
            var files = new List<string>();
            Walk(letter + @":\", files, max);
            var found = new List<User>();
            Find(files, found);
            return found;
        }

        static void Walk(string dir, List<string> files, int max) {
            try {
                // A folder's files come before its subfolders, depth first; once max paths are
                // collected, every level returns.
                foreach (var f in Directory.GetFiles(dir)) { if (files.Count >= max) return; files.Add(f); }
                foreach (var d in Directory.GetDirectories(dir)) { if (files.Count >= max) return; Walk(d, files, max); }
            } catch { }
        }

        /// <summary>使っている人がいる間、ファイルを半分に分けて、どのファイルかを突き止める。</summary>
        static void Find(List<string> files, List<User> found) {
            var ps = Processes(files);
            // A group nobody uses is dropped without splitting further.
            if (ps.Count == 0) return;
            if (files.Count > 1) {
                int half = files.Count / 2;
                // With 8 files and one held, the queries cover 8, then 4 and 4, then 2 and 2 on
                // the used side, then 1 and 1. An unused half costs one query.
                Find(files.GetRange(0, half), found);
                Find(files.GetRange(half, files.Count - half), found);
                return;
            }
            foreach (var p in ps) {
                // For the single file left, one row is made per process; Restart Manager's app
                // name remains if the process cannot be opened below.
                var u = new User { Pid = p.Pid, App = p.AppName, File = files[0] };
                try {
                    using (var pr = Process.GetProcessById(p.Pid)) {
                        u.App = pr.ProcessName; u.Title = pr.MainWindowTitle;
                        // IsExe marks the file as the process's own main module. Any failure here
                        // keeps the partial row.
                        u.IsExe = string.Equals(Path.GetFullPath(files[0]), pr.MainModule.FileName, StringComparison.OrdinalIgnoreCase);
                    }
                } catch { }
                found.Add(u);
            }
        }

        /// <summary>Restart Manager に、files を使っているプロセスを聞く。</summary>
        static List<RM_PROCESS_INFO> Processes(List<string> files) {
            var none = new List<RM_PROCESS_INFO>();
            uint h;
            // An empty list or a failed session start yields no processes; 33 characters hold the
            // session key.
            if (files.Count == 0 || RmStartSession(out h, 0, new StringBuilder(33)) != 0) return none;
            try {
                if (RmRegisterResources(h, (uint)files.Count, files.ToArray(), 0, IntPtr.Zero, 0, null) != 0) return none;
                uint needed, count = 0, reasons;
                RM_PROCESS_INFO[] info = null;
                int r;
                // While RmGetList answers 234, the array is regrown to needed and the call is
                // repeated until the list fits.
                while ((r = RmGetList(h, out needed, ref count, info, out reasons)) == 234) {
                    info = new RM_PROCESS_INFO[needed]; count = needed;
                }
                // When no process holds the files, info stays null and the empty list is returned.
                return r == 0 && info != null ? info.Take((int)count).ToList() : none;
            } finally { RmEndSession(h); }
        }

        /// <summary>そのドライブを開いているエクスプローラーの窓。</summary>
        public static List<User> ExplorerWindows(char letter) {
            return ShellWindows(letter).Select(w => new User { App = "エクスプローラー",
                File = new Uri((string)w.LocationURL).LocalPath, IsExplorerWindow = true }).ToList();
        }

        public static void CloseExplorerWindows(char letter) {
            foreach (var w in ShellWindows(letter)) try { w.Quit(); } catch { }
        }

        static List<dynamic> ShellWindows(char letter) {
            var list = new List<dynamic>();
            try {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                foreach (var w in shell.Windows())
                    try { if (Logic.OnDrive((string)w.LocationURL, letter)) list.Add(w); } catch { }
            } catch { }
            return list;
        }

        /// <summary>ふつうに閉じてもらう。ms の間に終われば true。もう無いのも閉じたうち。</summary>
        public static bool CloseApp(int pid, int ms) {
            try {
                // True only if the process exits within ms after its main window is asked to
                // close.
                using (var p = Process.GetProcessById(pid)) { p.CloseMainWindow(); return p.WaitForExit(ms); }
            } catch (Exception e) { return e is ArgumentException || e is InvalidOperationException; }
        }

        public static bool KillApp(int pid) {
            try {
                // The wait after Kill is capped at five seconds; a vanished process counts as
                // killed, as in CloseApp.
                using (var p = Process.GetProcessById(pid)) { p.Kill(); return p.WaitForExit(5000); }
            } catch (Exception e) { return e is ArgumentException || e is InvalidOperationException; }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct DEVPROPKEY { public Guid fmtid; public uint pid; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct RM_PROCESS_INFO {
            /// <summary>
            /// Field order and string sizes follow the native record that RmGetList fills; Pid with
            /// the start time identifies a process.
            /// </summary>
            public int Pid, StartLow, StartHigh;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceName;
            public int AppType, AppStatus, SessionId, Restartable;
        }

        [DllImport("kernel32")] static extern uint GetLogicalDrives();
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern bool GetVolumeInformationW(string root, StringBuilder label, int size, out uint serial,
                                                 out uint maxLen, out uint flags, StringBuilder fs, int fsSize);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern bool GetDiskFreeSpaceExW(string root, out ulong avail, out ulong total, out ulong free);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32")]
        static extern bool DeviceIoControl(IntPtr h, uint code, byte[] inBuf, int inSize, [Out] byte[] outBuf, int outSize,
                                           out int returned, IntPtr overlapped);
        [DllImport("kernel32")] static extern bool CloseHandle(IntPtr h);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Get_Device_Interface_List_SizeW(out int len, ref Guid guid, string device, int flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Get_Device_Interface_ListW(ref Guid guid, string device, [Out] char[] buf, int len, int flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Get_Device_Interface_PropertyW(string iface, ref DEVPROPKEY key, out int type, [Out] byte[] buf, ref int size, int flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Locate_DevNodeW(out int node, string id, int flags);
        [DllImport("cfgmgr32.dll")] static extern int CM_Get_Parent(out int parent, int node, int flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Request_Device_EjectW(int node, out int veto, StringBuilder name, int len, int flags);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmStartSession(out uint h, int flags, StringBuilder key);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmRegisterResources(uint h, uint nFiles, string[] files, uint nApps, IntPtr apps, uint nServices, string[] services);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmGetList(uint h, out uint needed, ref uint count, [In, Out] RM_PROCESS_INFO[] info, out uint reasons);
        [DllImport("rstrtmgr.dll")] static extern int RmEndSession(uint h);
    }
}
