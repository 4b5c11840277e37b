using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NekoUsbEject.Tests {
    /// <summary>Drive E: of the stand-in for Windows: a new current folder whose "E:\" links to a
    /// folder 仕事のUSB that holds sub/a.txt.</summary>
    sealed class StandInDrive : IDisposable {
        public readonly string Root, File;
        readonly string old = Directory.GetCurrentDirectory();
        Process holder;

        public StandInDrive() {
            Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "仕事のUSB", "sub"));
            File = Path.Combine(Root, "仕事のUSB", "sub", "a.txt");
            System.IO.File.WriteAllText(File, "x\n");
            Assert.Equal(0, symlink(Path.Combine(Root, "仕事のUSB"), Path.Combine(Root, @"E:\")));
            Directory.SetCurrentDirectory(Root);
        }

        public Drive Drive { get { return Win.Drives().Single(d => d.Letter == 'E'); } }
        public bool Gone { get { return !System.IO.File.Exists(@"E:\/sub/a.txt"); } }

        /// <summary>Starts a process that keeps the file open, and waits until it has read it.</summary>
        public Process Hold() {
            holder = Process.Start(new ProcessStartInfo("tail", "-f \"" + File + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("x", holder.StandardOutput.ReadLine());
            return holder;
        }

        public void Dispose() {
            if (holder != null && !holder.HasExited) holder.Kill();
            Directory.SetCurrentDirectory(old);
            Directory.Delete(Root, true);
        }

        /// <summary>Pumps the thread's window messages until done() or ten seconds have passed.</summary>
        public static bool Until(Func<bool> done) {
            var t = Stopwatch.StartNew();
            while (!done()) {
                if (t.ElapsedMilliseconds > 10000) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>Runs body on the one UI thread that Windows Forms posts back to, as the program's own.</summary>
        public static void OnUi(Action body) {
            Exception error = null;
            ui.Invoke((Action)(() => {
                try { body(); } catch (Exception e) { error = e; }
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            }));
            if (error != null) throw error;
        }

        static readonly Control ui = StartUi();

        static Control StartUi() {
            Control c = null;
            var ready = new ManualResetEvent(false);
            var t = new Thread(() => { c = new Control(); c.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            return c;
        }

        [DllImport("libc")] static extern int symlink(string target, string link);
    }
}
