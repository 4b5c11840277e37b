/*
 * Runs the tray app. It reads the command line, loads settings, and shows a tray icon whose menu
 * is rebuilt every time it opens. Menu clicks and the optional global hotkey are routed into
 * Eject. Eject hands the drive letter to Win.Eject and, by the sign of the result, shows the done
 * notice, a balloon tip, or a users window that carries the veto number. The settings dictionary,
 * filled by Load, supplies the hotkey and drive nicknames keyed by volume serial.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("NekoUsbEject.Tests")]

namespace NekoUsbEject {
    /// <summary>トレイのアイコンとメニュー、起動のしかた（--scan E / --sample shot.png）。</summary>
    internal static class Program {
        public static readonly Color Cream = Color.FromArgb(0xff, 0xf8, 0xe7), Orange = Color.FromArgb(0xf9, 0x73, 0x16);
        public static readonly Icon icon = SystemIcons.Application;
        public static NotifyIcon tray;
        internal static readonly ContextMenuStrip menu = new ContextMenuStrip();
        static NativeWindow hotkey;
        /// <summary>settings.txt の key=value。hotkey のほかは、ボリュームのシリアル番号とそのドライブの名前。</summary>
        static readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static bool Elevated {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            // --sample renders the users window to a picture and returns before the tray or the
            // message loop exists.
            if (args.Length > 1 && args[0] == "--sample") { UsersForm.Sample(args[1]); return; }
            Start(args);
            Application.Run();
            // Hiding the icon after the loop ends keeps it from lingering in the tray after 終了.
            tray.Visible = false;
        }

        internal static void Start(string[] args) {
            Load(Path.Combine(Application.StartupPath, "settings.txt"));
            // Cancel is reset because WinForms presets it to true when the strip has no items,
            // which is the case on the first open before Fill runs.
            menu.Opening += (s, e) => { Fill(); e.Cancel = false; };
            tray = new NotifyIcon { Icon = icon, Text = "ネコUSBはずし", ContextMenuStrip = menu, Visible = true };
            string hk;
            // With no hotkey line, or one that Logic.Hotkey rejects, key is null and no hotkey is
            // registered.
            var key = Logic.Hotkey(settings.TryGetValue("hotkey", out hk) ? hk : null);
            if (key != null) hotkey = new HotkeyWindow(key);
            if (args.Length > 1 && args[0] == "--scan") {
                var d = Win.Drives().FirstOrDefault(x => x.Letter == Logic.Letter(args[1]));
                // The letter argument is normalized, so "e" matches drive E; the users window
                // opens with veto number 0.
                if (d != null) new UsersForm(d, 0).Show();
            }
        }

        internal static void Load(string path) {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path)) {
                int i = line.IndexOf('=');
                // Lines with no '=' or a leading '=' are skipped, and keys and values are trimmed.
                // Keys compare case-insensitively, and a repeated key keeps its last value, so
                // "1A2B-3C4D = 仕事のUSB" also answers a lookup of "1a2b-3c4d".
                if (i > 0) settings[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }

        public static string Name(Drive d) {
            string nick;
            return Logic.DriveLabel(d.Letter, settings.TryGetValue(d.Serial, out nick) ? nick : null, d.Label, d.Total);
        }

        /// <summary>開くたびに作り直す：USB ドライブ、「終了」。</summary>
        internal static void Fill() {
            menu.Items.Clear();
            var usb = UsbDrives();
            // Each item's handler captures its own d, so a click ejects the drive shown on that
            // item.
            foreach (var d in usb) menu.Items.Add(Name(d), null, (s, e) => Eject(d));
            if (usb.Count == 0) menu.Items.Add("USB ドライブはありません").Enabled = false;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("終了", null, (s, e) => Application.Exit());
        }

        static List<Drive> UsbDrives() { return Win.Drives().Where(d => d.Usb).ToList(); }

        internal static void Eject(Drive d) {
            string err;
            int v = Win.Eject(d.Letter, out err);
            if (v == 0) Done.Show(Name(d));
            else if (v < 0) tray.ShowBalloonTip(3000, "ネコUSBはずし", d.Letter + ": はもう外れています", ToolTipIcon.None);
            else new UsersForm(d, v).Show();
        }

        /// <summary>ホットキー：USB ドライブが1つならそれをはずす。ほかはカーソルの所にメニュー。</summary>
        internal static void OnHotkey() {
            var usb = UsbDrives();
            if (usb.Count == 1) Eject(usb[0]);
            else menu.Show(Cursor.Position);
        }

        /// <summary>窓を閉じた後、メモリーを返す。</summary>
        public static void Trim() {
            GC.Collect();
            // Passing -1 for both sizes asks Windows to trim the process working set after the
            // collection.
            SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1));
        }

        class HotkeyWindow : NativeWindow {
            public HotkeyWindow(Tuple<int, int> key) {
                CreateHandle(new CreateParams { Caption = "" });
                // Registers hotkey id 1 on this hidden window; WM_HOTKEY then arrives in WndProc
                // below.
                RegisterHotKey(Handle, 1, key.Item1, key.Item2);
            }

            protected override void WndProc(ref Message m) {
                if (m.Msg == 0x0312) OnHotkey();   // WM_HOTKEY
                base.WndProc(ref m);
            }
        }

        [DllImport("kernel32")] static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr min, IntPtr max);
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr window, int id, int modifiers, int key);
    }
}
