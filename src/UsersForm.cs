/*
 * Shows which windows and processes still hold a drive after Windows refused to remove it, and
 * lets the user close them and try again. Scanning and ejecting each run on a background thread
 * and post their result back through the UI SynchronizationContext. Fill rebuilds the rows and
 * decides, per row, whether its button closes Explorer windows, restarts Explorer, closes a
 * process or stays disabled. A failed eject stores the new refusal code, updates the reason and
 * rescans, so the form keeps looping until the drive comes out or the user gives up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace NekoUsbEject {
    /// <summary>使っている窓・プロセスの一覧。</summary>
    internal class UsersForm : Form {
        readonly Drive d;
        /// <summary>
        /// The refusal code now shown. It is replaced after each failed eject and is passed to
        /// Hint.
        /// </summary>
        int veto;
        /// <summary>
        /// The list from the last Fill, which CloseAll acts on.
        /// </summary>
        List<User> users = new List<User>();
        /// <summary>
        /// Set only by Sample, before Shown fires, so the constructor's Shown handler skips the
        /// real scan.
        /// </summary>
        bool sample;
        readonly Label reason = new Label(), hint = new Label();
        readonly FlowLayoutPanel list = new FlowLayoutPanel();
        readonly Button all = new Button(), again = new Button(), admin = new Button(), cancel = new Button();
        readonly ToolTip tip = new ToolTip();

        public UsersForm(Drive drive, int vetoType) {
            d = drive; veto = vetoType;
            Text = "ネコUSBはずし — " + Program.Name(d) + " は使用中です";
            Icon = Program.icon;
            BackColor = Program.Cream;
            Font = new Font("Yu Gothic UI", 10.0f);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(600, 380);
            MinimumSize = new Size(460, 300);
            TopMost = true;
            // Lets the Escape handler below fire even while a button has focus.
            KeyPreview = true;

            var head = new Label { Text = "⚠ " + Program.Name(d) + " は、まだ使われています",
                                   Font = new Font("Yu Gothic UI", 13.0f, FontStyle.Bold),
                                   AutoSize = false, Dock = DockStyle.Top, Height = 34,
                                   Padding = new Padding(10, 8, 10, 0) };
            reason.Dock = DockStyle.Top; reason.Height = 26;
            reason.Padding = new Padding(12, 2, 10, 0);
            reason.ForeColor = Color.FromArgb(0x92, 0x40, 0x0e);
            list.Dock = DockStyle.Fill; list.FlowDirection = FlowDirection.TopDown;
            list.WrapContents = false; list.AutoScroll = true;
            list.Padding = new Padding(10, 4, 10, 4); list.BackColor = Color.White;
            hint.Dock = DockStyle.Bottom; hint.Height = 44;
            hint.Padding = new Padding(12, 4, 10, 0);
            hint.ForeColor = Color.FromArgb(0x57, 0x53, 0x4e);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48,
                                            FlowDirection = FlowDirection.RightToLeft,
                                            Padding = new Padding(8, 6, 8, 6) };
            Btn(cancel, "やめる", 80);
            Btn(again, "もう一度はずす", 130);
            Btn(all, "全部閉じてはずす", 150);
            Btn(admin, "管理者として探す", 140);
            all.BackColor = Program.Orange; all.ForeColor = Color.White;
            all.FlatStyle = FlatStyle.Flat; all.FlatAppearance.BorderSize = 0;
            all.Font = new Font(Font, FontStyle.Bold);
            // With right-to-left flow the first control added sits at the right edge, so cancel is
            // rightmost and admin leftmost.
            bar.Controls.AddRange(new Control[] { cancel, again, all, admin });
            // Dock は後から足した物ほど外側になる。中身を先に足す。
            Controls.Add(list); Controls.Add(reason); Controls.Add(head); Controls.Add(hint); Controls.Add(bar);

            cancel.Click += (s, e) => Close();
            again.Click += (s, e) => TryEject();
            all.Click += (s, e) => CloseAll();
            admin.Click += (s, e) => {
                try {
                    // Starts this program again with "--scan" and the drive letter under the runas
                    // verb, which asks for elevation. The form closes only if the start succeeds;
                    // a declined prompt throws and is ignored.
                    var psi = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--scan " + d.Letter);
                    psi.Verb = "runas"; psi.UseShellExecute = true;
                    System.Diagnostics.Process.Start(psi); Close();
                } catch { }
            };
            admin.Visible = !Program.Elevated;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            FormClosed += (s, e) => Program.Trim();
            Disposed += (s, e) => tip.Dispose();
            // The first scan waits until the form is visible, so the waiting message is actually
            // seen.
            Shown += (s, e) => { if (!sample) Rescan(); };
            reason.Text = Logic.Veto(veto);
        }

        void Btn(Button b, string t, int w) {
            b.Text = t; b.Width = w; b.Height = 34; b.Margin = new Padding(4, 0, 0, 0);
        }

        /// <summary>探すのは別スレッド（STA）。終わったら UI スレッドで一覧を作り直す。</summary>
        void Rescan() {
            Busy(true, "使っているアプリを探しています…");
            // Captured on the UI thread. The worker posts back through it because controls may
            // only be touched from the thread that created them.
            var ui = SynchronizationContext.Current;
            char letter = d.Letter;
            new Thread(() => {
                // Explorer window rows go first in the raw list, then process rows; Merge dedupes
                // and sorts them afterwards.
                var found = Win.ExplorerWindows(letter).Concat(Win.FindUsers(letter, 10000)).ToList();
                // The IsDisposed check drops a result that arrives after the form has closed.
                ui.Post(_ => { if (!IsDisposed) Fill(Logic.Merge(found)); }, null);
            }) { IsBackground = true, ApartmentState = ApartmentState.STA }.Start();
        }

        void Busy(bool b, string msg) {
            all.Enabled = again.Enabled = !b;
            // A non-null msg replaces every row with that message. Null leaves the rows alone,
            // which Fill relies on.
            if (msg != null) { Clear(); list.Controls.Add(new Label { Text = msg, AutoSize = true, Margin = new Padding(4, 8, 4, 4) }); }
            UseWaitCursor = b;
        }

        /// <summary>Empties the list, disposing its old rows and forgetting their tooltips.</summary>
        void Clear() {
            tip.RemoveAll();
            // The controls are copied to a list first, because disposing a control removes it from
            // list.Controls while it is being enumerated.
            foreach (var c in list.Controls.Cast<Control>().ToList()) c.Dispose();
            list.Controls.Clear();
        }

        void Fill(List<User> us) {
            // Re-enables the buttons without clearing the list; all.Enabled is worked out again at
            // the end.
            users = us; Busy(false, null);
            list.SuspendLayout();
            Clear();
            foreach (var u in us) {
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
                // The width follows the list's current width minus room for the button, but never
                // drops below 240. AutoEllipsis cuts long text, and the tooltip shows the full
                // Line text.
                var label = new Label { Text = Logic.Line(u), AutoSize = false, Width = Math.Max(240, list.ClientSize.Width - 160),
                                        Height = 30, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
                var b = new Button { Height = 30, Width = 110 };
                string app = (u.App ?? "").ToLowerInvariant();
                // Checked in order: an Explorer window row, then a process named explorer in any
                // case, then a protected system process, then any other app.
                if (u.IsExplorerWindow) {
                    b.Text = "窓を閉じる";
                    b.Click += (s, e) => { Win.CloseExplorerWindows(d.Letter); Rescan(); };
                } else if (app == "explorer") {
                    label.Text = "📁 エクスプローラー（プレビュー・サムネイル） — " + u.File;
                    b.Text = "開き直す";
                    b.Click += (s, e) => RestartExplorer();
                } else if (!Logic.Closable(u.App)) {
                    b.Text = "閉じられません"; b.Enabled = false;
                } else {
                    b.Text = "閉じる";
                    // The lambda captures this row's u, so each button closes its own process.
                    // CloseOne's result is ignored because the rescan shows what is left.
                    b.Click += (s, e) => { CloseOne(u); Rescan(); };
                }
                tip.SetToolTip(label, Logic.Line(u));
                row.Controls.Add(label); row.Controls.Add(b);
                list.Controls.Add(row);
            }
            if (us.Count == 0)
                list.Controls.Add(new Label { Text = "使っているアプリは見つかりませんでした", AutoSize = true, Margin = new Padding(4, 8, 4, 4) });
            list.ResumeLayout();
            // Enabled only if at least one row is an Explorer window or a closable process, and
            // explorer itself counts as closable here.
            all.Enabled = us.Any(u => u.IsExplorerWindow || Logic.Closable(u.App));
            hint.Text = Logic.Hint(veto, us.Count, Program.Elevated);
        }

        /// <summary>1つ閉じる。応じなければ確認して終わらせる（保存していない分だけ失う）。</summary>
        bool CloseOne(User u) {
            // Tries CloseApp first, and asks the user only if that reports failure.
            if (Win.CloseApp(u.Pid, 5000)) return true;
            var r = MessageBox.Show(this,
                "「" + u.App + "」が閉じませんでした。保存の確認が出ていないか見てください。\n\n" +
                "強制的に終わらせますか？（保存していない内容は消えます）",
                "ネコUSBはずし", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            // No is the default button, so pressing Enter never kills. True comes back only when
            // the user says yes and KillApp succeeds.
            return r == DialogResult.Yes && Win.KillApp(u.Pid);
        }

        void CloseAll() {
            // Runs on the UI thread, so any confirmation boxes from CloseOne appear one after
            // another.
            Busy(true, "閉じています…");
            Win.CloseExplorerWindows(d.Letter);
            // explorer は最後に開き直す
            foreach (var u in users.Where(u => !u.IsExplorerWindow && Logic.Closable(u.App)
                                               && (u.App ?? "").ToLowerInvariant() != "explorer")
                                   .GroupBy(u => u.Pid).Select(g => g.First()))
                CloseOne(u);
            // Explorer is restarted only if it showed up as a process row. No rescan is asked for,
            // because TryEject follows and rescans itself if the drive is still refused.
            if (users.Any(u => (u.App ?? "").ToLowerInvariant() == "explorer" && !u.IsExplorerWindow))
                RestartExplorer(rescan: false);
            TryEject();
        }

        /// <summary>explorer を開き直す（プレビュー・サムネイルのため）。タスクバーは数秒消える。</summary>
        void RestartExplorer(bool rescan = true) {
            var q = MessageBox.Show(this, "エクスプローラーを開き直します。" +
                                    "タスクバーが数秒消えて、開いているフォルダーの窓は閉じます。よいですか？",
                                    "ネコUSBはずし", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            // Cancel returns before anything is killed. When called from CloseAll, the eject is
            // still tried afterwards.
            if (q != DialogResult.OK) return;
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("explorer")) {
                // Each explorer process is killed and given up to 3000 ms to exit. Any exception
                // is ignored, and the Process object is always disposed.
                try { p.Kill(); p.WaitForExit(3000); } catch { } finally { p.Dispose(); }
            }
            // Only one new explorer.exe is started, however many were killed.
            try { System.Diagnostics.Process.Start("explorer.exe"); } catch { }
            // This sleep runs on the UI thread, so the form does not repaint during the wait.
            Thread.Sleep(1500);   // シェルが立ち上がるまで
            if (rescan) Rescan();
        }

        void TryEject() {
            Busy(true, "はずしています…");
            var ui = SynchronizationContext.Current;
            new Thread(() => {
                string err;
                int v = Win.Eject(d.Letter, out err);
                ui.Post(_ => {
                    if (IsDisposed) return;
                    // A result of 0 closes the form and passes the drive's display name to
                    // Done.Show.
                    if (v == 0) { Close(); Done.Show(Program.Name(d)); return; }
                    // 負の値は、もう外れている。
                    if (v < 0) { Close(); Program.tray.ShowBalloonTip(3000, "ネコUSBはずし", d.Letter + ": はもう外れています", ToolTipIcon.None); return; }
                    // Any positive result is taken as a new refusal code, shown as the reason, and
                    // the list is scanned again.
                    veto = v; reason.Text = Logic.Veto(v);
                    Rescan();
                }, null);
            }) { IsBackground = true }.Start();
        }

        /// <summary>撮影用。</summary>
        public static void Sample(string path) {
            // Refusal code 4 selects the "files are open" reason for the picture.
            var f = new UsersForm(new Drive { Letter = 'E', Label = "仕事のUSB", Total = 16008609792, Serial = "" }, 4);
            f.sample = true;
            // Placed far off-screen and kept out of the taskbar, so it can be captured without
            // being seen.
            f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-5000, -5000); f.ShowInTaskbar = false;
            f.Shown += (s, e) => {
                // MsMpEng is in the system list, so its row gets the disabled button.
                f.Fill(Logic.Merge(new[] {
                    new User { App = "エクスプローラー", File = "E:\\写真\\2026-10", IsExplorerWindow = true },
                    new User { Pid = 1, App = "WINWORD", Title = "報告書.docx - Word", File = "E:\\資料\\報告書.docx" },
                    new User { Pid = 2, App = "EXCEL", Title = "家計簿.xlsx - Excel", File = "E:\\家計簿.xlsx" },
                    new User { Pid = 3, App = "MsMpEng", File = "E:\\資料\\setup.exe" } }));
                // Lets the new rows lay out and paint before Done.Snap gets the form and the path.
                Application.DoEvents();
                Done.Snap(f, path);
            };
            // Blocks until the form closes.
            Application.Run(f);
        }
    }
}
