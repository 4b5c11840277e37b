using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NekoUsbEject.Tests {
    /// <summary>The program's jobs, each through its own start as the program joins it.</summary>
    public class JobTests {
        static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().FirstOrDefault(); }

        static Control[] All(Control c) {
            // Each control is followed by all of its descendants, so buttons inside panels are
            // found too.
            return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k))).ToArray();
        }

        static Button Button(Form f, string text) { return All(f).OfType<Button>().First(b => b.Text == text); }

        /// <summary>The users window for E: while a process holds a file, once its row is listed.</summary>
        static UsersForm UsersWindow(StandInDrive e) {
            e.Hold();
            // Veto 4 is what Win.Eject returns for this drive while a file is held; the wait pumps
            // messages until the row's 閉じる button appears.
            var f = new UsersForm(e.Drive, 4);
            f.Show();
            Assert.True(StandInDrive.Until(() => All(f).Any(c => c.Text == "閉じる")));
            return f;
        }

        [Fact]
        public void TrayMenuListsUsbDrivesByNameThenExit() {
            using (var e = new StandInDrive()) StandInDrive.OnUi(() => {
                Program.Fill();
                // Only E: is USB, so the items are its name, the separator (empty text) and 終了,
                // with no placeholder.
                Assert.Equal(new[] { Program.Name(e.Drive), "", "終了" }, Program.menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            });
        }

        [Fact]
        public void EjectFromTheMenuOpensTheUsersWindowForABusyDrive() {
            using (var e = new StandInDrive()) StandInDrive.OnUi(() => {
                e.Hold();
                Program.Eject(e.Drive);
                // The held file makes Eject return a positive veto, so the users window opens,
                // titled with the drive name, and nothing is ejected.
                Assert.Contains("E: 仕事のUSB", Open<UsersForm>().Text);
                Assert.False(e.Gone);
            });
        }

        [Fact]
        public void UsersWindowListsTheAppThatHoldsAFile() {
            using (var e = new StandInDrive()) StandInDrive.OnUi(() => {
                var f = UsersWindow(e);
                // The row reads like Logic.Line output, app tail followed by the file, and the
                // veto text has its own label.
                Assert.Contains(All(f).OfType<Label>(), l => l.Text.StartsWith("📄 tail") && l.Text.EndsWith("a.txt"));
                Assert.Contains(All(f).OfType<Label>(), l => l.Text == Logic.Veto(4));
            });
        }

        [Fact]
        public void ClosingAnAppRescansTheDrive() {
            using (var e = new StandInDrive()) StandInDrive.OnUi(() => {
                var f = UsersWindow(e);
                var close = Button(f, "閉じる");
                close.PerformClick();
                // After the app is closed the drive is rescanned, its row's button is disposed,
                // and 全部閉じてはずす is disabled with no users left.
                Assert.True(StandInDrive.Until(() => All(f).Any(c => c.Text == "使っているアプリは見つかりませんでした")));
                Assert.True(close.IsDisposed);
                Assert.False(Button(f, "全部閉じてはずす").Enabled);
            });
        }

        [Fact]
        public void CloseAllClosesTheAppsThenEjects() {
            using (var e = new StandInDrive()) StandInDrive.OnUi(() => {
                var f = UsersWindow(e);
                Button(f, "全部閉じてはずす").PerformClick();
                Assert.True(StandInDrive.Until(() => f.IsDisposed));
                Assert.True(e.Gone);
                // Once everything is closed the drive is ejected, the users window disposes
                // itself, and a form is still open.
                Assert.NotNull(Open<Form>());
            });
        }

        [Fact]
        public void ScanStartOpensTheUsersWindowForThatDrive() {
            using (var e = new StandInDrive()) StandInDrive.OnUi(() => {
                Program.Start(new[] { "--scan", "e" });
                Assert.Contains(Program.Name(e.Drive), Open<UsersForm>().Text);
                // Start created a new tray icon, so it is disposed here.
                Program.tray.Dispose();
            });
        }

        [Fact]
        public void HotkeyEjectsTheOnlyUsbDrive() {
            using (var e = new StandInDrive()) StandInDrive.OnUi(() => {
                // With exactly one USB drive and no held file, the hotkey ejects it directly and a
                // form appears.
                Program.OnHotkey();
                Assert.True(e.Gone);
                Assert.NotNull(Open<Form>());
            });
        }

        [Fact]
        public void SampleStartWritesAPictureOfTheUsersWindow() {
            string png = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            var exe = typeof(Program).Assembly.Location;
            // The built program runs under mono as its own process, because --sample is handled in
            // Main.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --sample \"" + png + "\"") { UseShellExecute = false })) {
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
            using (var b = new Bitmap(png)) Assert.True(b.Width >= 600 && b.Height >= 380);
            File.Delete(png);
        }

        [Fact]
        public void SettingsNameADriveByItsSerial() {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "hotkey=Ctrl+Shift+F8\n1A2B-3C4D = 仕事のUSB\n");
            StandInDrive.OnUi(() => {
                Program.Load(path);
                // The serial lookup ignores case, so 1a2b-3c4d finds the trimmed key, and 1024
                // bytes is shown as 1.0 KB.
                Assert.Equal("E: 仕事のUSB（1.0 KB）", Program.Name(new Drive { Letter = 'E', Serial = "1a2b-3c4d", Label = "KINGSTON", Total = 1024 }));
                // An unknown serial falls back to the volume label, and Total 0 adds no size.
                Assert.Equal("F: KINGSTON", Program.Name(new Drive { Letter = 'F', Serial = "0000-0001", Label = "KINGSTON" }));
            });
            File.Delete(path);
        }
    }
}
