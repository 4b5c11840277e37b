/*
 * Pins the pure helpers in Logic by example. They cover letter parsing and path matching, size and
 * name formatting, veto and hint texts, merging of user rows, line formatting and cutting, and
 * hotkey parsing.
 */
using System;
using System.Linq;
using Xunit;

namespace NekoUsbEject.Tests {
    public class LogicTests {
        [Fact]
        public void LetterAndOnDrive() {
            // Letter trims and upper-cases its input; a path with no drive letter gives (char)0.
            Assert.Equal('E', Logic.Letter(" e:\\"));
            Assert.Equal((char)0, Logic.Letter(@"\\server\share"));
            // OnDrive accepts the \\?\ prefix, file URLs with percent escapes and a bare "E:", but
            // not "E:x" or another drive.
            Assert.True(Logic.OnDrive(@"\\?\E:\a.txt", 'e'));
            Assert.True(Logic.OnDrive("file:///E:/%E5%86%99%E7%9C%9F/a%20b", 'E'));
            Assert.True(Logic.OnDrive("E:", 'E'));
            Assert.False(Logic.OnDrive("E:x", 'E'));
            Assert.False(Logic.OnDrive(@"F:\a.txt", 'E'));
        }

        [Fact]
        public void SizeAndDriveLabel() {
            Assert.Equal("1023 B", Logic.Size(1023));
            // 16008609792 bytes is 14.909… GiB and is shown with one decimal, while 954 GB has
            // none and TB is the largest unit.
            Assert.Equal("14.9 GB", Logic.Size(16008609792));
            Assert.Equal("954 GB", Logic.Size(1024L * 1024 * 1024 * 954));
            Assert.Equal("2048 TB", Logic.Size(1024L * 1024 * 1024 * 1024 * 2048));
            // The nickname is trimmed and the size is added in full-width parentheses. A blank
            // nickname falls back to the label, a non-positive size is left out, and an empty
            // label becomes USB ドライブ.
            Assert.Equal("E: 仕事（14.9 GB）", Logic.DriveLabel('E', " 仕事 ", "KINGSTON", 16008609792));
            Assert.Equal("E: KINGSTON", Logic.DriveLabel('E', " ", "KINGSTON", 0));
            Assert.Equal("E: USB ドライブ", Logic.DriveLabel('E', null, "", -1));
        }

        [Fact]
        public void VetoAndHint() {
            Assert.Equal("", Logic.Veto(0));
            Assert.Contains("ほかのアプリ", Logic.Veto(4));
            // An unknown veto number still shows the number itself.
            Assert.Contains("99", Logic.Veto(99));
            Assert.Contains("もう一度はずす", Logic.Hint(4, 1, false));
            Assert.Contains("管理者として探す", Logic.Hint(4, 0, false));
            Assert.Contains("サインアウト", Logic.Hint(4, 0, true));
        }

        [Fact]
        public void MergeFoldsRowsPerProcessAndPutsExplorerWindowsFirst() {
            var input = new[] {
                new User { Pid = 2, App = "winword", File = @"E:\a.docx" },
                null,
                new User { Pid = 2, App = "winword", File = @"E:\b.docx", IsExe = true },
                new User { Pid = 3, App = "Excel", File = @"E:\c.xlsx" },
                new User { App = "エクスプローラー", File = @"E:\写真", IsExplorerWindow = true },
                new User { App = "エクスプローラー", File = @"E:\写真", IsExplorerWindow = true },
            };
            var m = Logic.Merge(input);
            Assert.Equal(new[] { "エクスプローラー", "Excel", "winword" }, m.Select(u => u.App));
            // Rows for pid 2 fold into one with the first file plus a count, and IsExe is set if
            // any of its rows had it. The null is dropped and the duplicate Explorer rows merge.
            Assert.Equal(@"E:\a.docx ほか1件", m[2].File);
            Assert.True(m[2].IsExe);
            Assert.Equal(@"E:\a.docx", input[0].File);
        }

        [Fact]
        public void LineAndCut() {
            Assert.Equal(@"📁 エクスプローラーの窓 — E:\写真", Logic.Line(new User { File = @"E:\写真", IsExplorerWindow = true }));
            Assert.Equal("▶ setup", Logic.Line(new User { App = "setup", Title = null, IsExe = true }));
            Assert.Equal(@"📄 WORD（報告書） — E:\a", Logic.Line(new User { App = "WORD", Title = "報告書", File = @"E:\a" }));
            // The ellipsis counts toward the limit: 7 characters cut to 5 keep 4 plus …, and text
            // already at the limit is untouched.
            Assert.Equal("abcd…", Logic.Cut("abcdefg", 5));
            Assert.Equal("abcde", Logic.Cut("abcde", 5));
        }

        [Fact]
        public void ClosableAndHotkey() {
            Assert.True(Logic.Closable("WINWORD"));
            Assert.False(Logic.Closable("SvcHost.exe"));
            Assert.False(Logic.Closable(null));
            // Modifiers add up as in RegisterHotKey: Ctrl 2 + Shift 4 = 6 and Alt 1 + Win 8 = 9;
            // F8 becomes 0x77, and a letter its upper-case code.
            Assert.Equal(Tuple.Create(6, 0x77), Logic.Hotkey("Ctrl+Shift+F8"));
            Assert.Equal(Tuple.Create(9, (int)'K'), Logic.Hotkey(" win + alt + k "));
            // A key without a modifier, a modifier alone, or an unsupported key gives null.
            Assert.Null(Logic.Hotkey("F8"));
            Assert.Null(Logic.Hotkey("Ctrl"));
            Assert.Null(Logic.Hotkey("Ctrl+F13"));
        }
    }
}
