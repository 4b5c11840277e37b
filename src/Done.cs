/*
 * Shows the brief "safe to remove" notice and renders a form into a PNG. Show builds a borderless
 * topmost form in the primary screen's bottom-right corner. Its timer or a click closes it, and
 * memory is trimmed once it has closed. Snap paints the form and each nested child itself through
 * Draw, saves the bitmap, and only then closes the form.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace NekoUsbEject {
    /// <summary>「抜いてだいじょうぶ」の知らせと、窓の撮影。</summary>
    internal static class Done {
        /// <summary>右下に小さく出て、数秒かクリックで消える。</summary>
        public static void Show(string name) {
            var f = new Form { FormBorderStyle = FormBorderStyle.None, TopMost = true, ShowInTaskbar = false,
                               StartPosition = FormStartPosition.Manual, BackColor = Program.Cream,
                               ClientSize = new Size(340, 72) };
            var text = new Label { Text = "✔ " + name + "\nを抜いてもだいじょうぶです", Dock = DockStyle.Fill,
                                   TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Yu Gothic UI", 11.0f) };
            f.Controls.Add(text);
            var area = Screen.PrimaryScreen.WorkingArea;
            // The form sits 12 px in from the corner of the working area; with a 1920×1040 area,
            // the 340×72 form lands at (1568, 956).
            f.Location = new Point(area.Right - f.Width - 12, area.Bottom - f.Height - 12);
            var timer = new Timer { Interval = 4000 };
            timer.Tick += (s, e) => f.Close();
            text.Click += (s, e) => f.Close();
            // FormClosed fires on both the timer path and the click path, so the timer is disposed
            // and Program.Trim runs once the notice is gone.
            f.FormClosed += (s, e) => { timer.Dispose(); Program.Trim(); };
            f.Show();
            timer.Start();
        }

        /// <summary>f を PNG に描いてから閉じる。</summary>
        public static void Snap(Form f, string path) {
            using (var b = new Bitmap(f.Width, f.Height))
            using (var g = Graphics.FromImage(b)) {
                Draw(f, g, Point.Empty);
                b.Save(path, ImageFormat.Png);
            }
            f.Close();
        }

        /// <summary>子も一つずつ描く（子を描かない DrawToBitmap もあるため）。</summary>
        static void Draw(Control c, Graphics g, Point at) {
            if (!c.Visible || c.Width <= 0 || c.Height <= 0) return;
            using (var b = new Bitmap(c.Width, c.Height)) {
                c.DrawToBitmap(b, new Rectangle(Point.Empty, c.Size));
                g.DrawImage(b, at);
            }
            // 子の位置は、枠の内側から測る。
            var origin = c.Parent == null ? c.Location : c.Parent.PointToScreen(c.Location);
            // Moves from the control's outer corner to its client origin, for example past a
            // border and title bar, so that children land inside the frame.
            at += (Size)c.PointToScreen(Point.Empty) - (Size)origin;
            foreach (Control k in c.Controls) Draw(k, g, at + (Size)k.Location);
        }
    }
}
