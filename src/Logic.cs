/*
 * Turns drive letters, paths, byte counts, refusal codes, hotkey text and lists of users into
 * decisions or display strings, without asking the OS. User rows collected from several sources go
 * through Merge, which collapses them by Key and sorts them, and then through Line to make one
 * display line each. Closable and Hint decide which close buttons and what advice the list window
 * shows. The only shared state is the fixed SYSTEM name table, which is only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NekoUsbEject {
    /// <summary>使っているアプリの表示用の情報。</summary>
    public class User {
        public int Pid;
        public string App = "";
        public string Title = "";
        public string File = "";
        public bool IsExplorerWindow;
        public bool IsExe;
        /// <summary>
        /// Explorer window rows are keyed by their folder, so two windows on the same folder share
        /// a key. Every other row is keyed by process id, so all the files one process holds
        /// collapse into one row in Merge.
        /// </summary>
        public string Key {
            get { return IsExplorerWindow ? "w:" + File : "p:" + Pid; }
        }
    }

    /// <summary>OS に聞かずに済む、ふるまいが決まった所。</summary>
    public static class Logic {
        /// <summary>ドライブ文字は A〜Z の1文字に限る。空・ネットワークパス等は 0。</summary>
        public static char Letter(string s) {
            if (string.IsNullOrEmpty(s)) return (char)0;
            // Only the first character after trimming is checked, and it is upper-cased, so "e:\\"
            // gives 'E' while "\\\\server\\share" gives 0.
            char c = char.ToUpperInvariant(s.Trim()[0]);
            return (c >= 'A' && c <= 'Z') ? c : (char)0;
        }

        /// <summary>パスが、そのドライブの中にあるかどうか（\\?\ と file:/// と大文字小文字を無視）。</summary>
        public static bool OnDrive(string path, char letter) {
            if (string.IsNullOrEmpty(path) || letter == (char)0) return false;
            string p = path;
            // The long-path prefix is removed case-sensitively before the URL check, so
            // "\\\\?\\E:\\a" is tested as "E:\\a".
            if (p.StartsWith(@"\\?\")) p = p.Substring(4);
            if (p.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                p = Uri.UnescapeDataString(p.Substring(8)).Replace('/', '\\');
            // Needs the letter, a colon and then either the end or a backslash, so "E:" and
            // "E:\\x" match but "E:x" and "EE:\\" do not.
            return p.Length >= 2 && p[1] == ':'
                && char.ToUpperInvariant(p[0]) == char.ToUpperInvariant(letter)
                && (p.Length == 2 || p[2] == '\\');
        }

        /// <summary>表示用のパスのきれいにし方（\\?\ を外す）。</summary>
        public static string Clean(string path) {
            if (string.IsNullOrEmpty(path)) return "";
            return path.StartsWith(@"\\?\") ? path.Substring(4) : path;
        }

        /// <summary>KB/MB/GB（1024ベース。ドライブの容量の表記とそろえる）。</summary>
        public static string Size(long b) {
            // Byte counts under 1024 are shown whole, e.g. 500 gives "500 B".
            if (b < 1024) return b + " B";
            string[] u = { "KB", "MB", "GB", "TB" };
            double v = b; int i = -1;
            // Divides at least once and stops at TB. Example: 16008609792 / 1024³ ≈ 14.9, giving
            // "14.9 GB". Values under 100 keep one decimal place.
            do { v /= 1024; i++; } while (v >= 1024 && i < u.Length - 1);
            // Values of 100 or more lose the decimal: 204800 bytes is 200 KB and shows "200 KB".
            // Past 1024 TB the loop stops, so the number simply grows in TB.
            return (v < 100 ? v.ToString("0.0") : v.ToString("0")) + " " + u[i];
        }

        /// <summary>「E: 仕事のUSB（14.9 GB）」。名前は決めた名前、なければボリュームラベル。</summary>
        public static string DriveLabel(char letter, string nick, string volLabel, long total) {
            // A nickname wins over the volume label, and either one is trimmed. If both are blank,
            // the fixed generic name is used.
            string name = !string.IsNullOrWhiteSpace(nick) ? nick.Trim()
                        : !string.IsNullOrWhiteSpace(volLabel) ? volLabel.Trim()
                        : "USB ドライブ";
            // The size suffix is dropped when total is 0 or negative, e.g. ('E', "", "DATA", 0)
            // gives "E: DATA".
            return letter + ": " + name + (total > 0 ? "（" + Size(total) + "）" : "");
        }

        /// <summary>取り外しを止めた理由の番号を、やさしい日本語に。</summary>
        public static string Veto(int type) {
            // Code 0 gives an empty string. Codes outside 0–12 still get a message that carries
            // the number.
            switch (type) {
                case 0:  return "";
                case 1:  return "理由はわかりませんが、Windows が取り外しを止めました";
                case 2:
                case 3:  return "Windows の部品が使っています";
                case 4:  return "ほかのアプリやエクスプローラーが、このドライブの中のファイルを開いています";
                case 5:
                case 6:  return "Windows のサービスが使っています";
                case 7:  return "取り外せない種類の機器です";
                case 8:  return "Windows の部品（ドライバー）が取り外しを止めました";
                case 9:
                case 10: return "このパソコンには取り外しの準備ができない機器です";
                case 11: return "電源の管理（スリープ・休止）の都合で、今は外せません";
                case 12: return "このドライブを使って動いている物があります";
                default: return "取り外せませんでした（理由の番号 " + type + "）";
            }
        }

        /// <summary>同じ(プロセス・ファイル)の行をまとめ、エクスプローラーの窓を上に、あとはアプリ名の順に並べる。</summary>
        public static List<User> Merge(IEnumerable<User> users) {
            // merged keeps first-seen order before sorting, idx maps each Key to its copied row,
            // and n counts how many input rows shared that Key.
            var merged = new List<User>();
            var idx = new Dictionary<string, User>();
            var n = new Dictionary<string, int>();
            foreach (var u in users) {
                if (u == null) continue;
                User p;
                if (idx.TryGetValue(u.Key, out p)) {
                    n[u.Key]++;
                    // A later duplicate can only turn IsExe on; its Title and File are dropped, so
                    // the first row seen for a key supplies the text.
                    if (u.IsExe) p.IsExe = true;
                    continue;
                }
                // Rows are copied so that the count suffix added below does not change the
                // caller's objects.
                var c = new User { Pid = u.Pid, App = u.App, Title = u.Title, File = u.File,
                                   IsExplorerWindow = u.IsExplorerWindow, IsExe = u.IsExe };
                idx[u.Key] = c; n[u.Key] = 1; merged.Add(c);
            }
            foreach (var u in merged)
                if (!u.IsExplorerWindow && n[u.Key] > 1) u.File += " ほか" + (n[u.Key] - 1) + "件";
            // OrderBy and ThenBy are stable, so apps with equal names keep their first-seen order.
            return merged.OrderBy(u => u.IsExplorerWindow ? 0 : 1)
                       .ThenBy(u => u.App, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>一行分の表示。窓は窓として、exe は▶で、ファイルは📄で。</summary>
        public static string Line(User u) {
            if (u.IsExplorerWindow) return "📁 エクスプローラーの窓 — " + u.File;
            // An empty Title or File drops its part together with its brackets or dash.
            string head = u.App + (string.IsNullOrEmpty(u.Title) ? "" : "（" + Cut(u.Title, 30) + "）");
            return (u.IsExe ? "▶ " : "📄 ") + head + (string.IsNullOrEmpty(u.File) ? "" : " — " + Cut(u.File, 60));
        }

        public static string Cut(string s, int n) {
            if (s == null) return "";
            // Keeps n-1 characters and adds an ellipsis, so the result is exactly n long, e.g.
            // Cut("abcdef", 4) gives "abc…". n must be at least 1 whenever s is longer than n.
            return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        }

        /// <summary>「閉じる」を出してよいプロセスか。常駐プログラムと Windows の本体は出さない。</summary>
        public static bool Closable(string processName) {
            // Case and an .exe suffix are ignored, so "SvcHost.EXE" is refused just like
            // "svchost". A null or empty name is refused too.
            string s = (processName ?? "").ToLowerInvariant();
            if (s.EndsWith(".exe")) s = s.Substring(0, s.Length - 4);
            return s.Length > 0 && Array.IndexOf(SYSTEM, s) < 0;
        }

        /// <summary>
        /// Stored in lower case and without .exe, the form Closable normalizes to before searching.
        /// </summary>
        static readonly string[] SYSTEM = {
            "system", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost",
            "searchindexer", "msmpeng", "mssense", "nissrv", "audiodg", "dwm", "fontdrvhost",
            "memory compression", "registry"
        };

        /// <summary>はずせないときの説明（見つからないのが意外にある）。</summary>
        public static string Hint(int vetoType, int found, bool elevated) {
            // Any found row always leads to the close-and-retry advice. Elevation only chooses
            // between the two messages for an empty list.
            if (found > 0)
                return "上のアプリを閉じてから「もう一度はずす」を押してください。保存していない物は先に保存を";
            if (!elevated)
                return "見えるところには使っているアプリがありません。管理者として動くアプリ（ウイルス対策・バックアップなど）かもしれません。「管理者として探す」か、少し待ってもう一度はずしてください";
            return "使っているアプリは見つかりませんでした。ウイルス対策の検査やバックアップ・検索の索引が終わるのを少し待つか、サインアウトしてからはずしてください";
        }

        /// <summary>Ctrl+Shift+F8 のような表記を、RegisterHotKey の (修飾, キー) に。
        /// Ctrl=2, Alt=1, Shift=4, Win=8。空・壊れている時は null（それを「使わない」にする）。</summary>
        public static Tuple<int, int> Hotkey(string s) {
            if (string.IsNullOrWhiteSpace(s)) return null;
            int mod = 0, key = 0;
            // Parts may come in any order and may repeat. Modifiers are OR-ed together, and a
            // later key part replaces an earlier one. Example: "Ctrl+Shift+F8" gives mod 2|4 = 6
            // and key 0x70+7 = 0x77.
            foreach (var part in s.Split('+')) {
                string t = part.Trim().ToUpperInvariant();
                if (t == "CTRL" || t == "CONTROL") mod |= 2;
                else if (t == "ALT") mod |= 1;
                else if (t == "SHIFT") mod |= 4;
                else if (t == "WIN") mod |= 8;
                else if (t.Length == 1 && char.IsLetterOrDigit(t[0])) key = t[0];
                else if (t.Length >= 2 && t[0] == 'F' && int.TryParse(t.Substring(1), out var f) && f >= 1 && f <= 12)
                    key = 0x70 + f - 1; // VK_F1 は 0x70
                else return null;
            }
            // Both a modifier and a key are required, so "F8" alone or "Ctrl+Alt" gives null.
            return (mod == 0 || key == 0) ? null : Tuple.Create(mod, key);
        }
    }

    public class Drive {
        public char Letter;
        public string Label = "";
        public long Total;
        public string Serial = "";
        public bool Usb;
    }
}
