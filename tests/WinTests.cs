using System.Linq;
using Xunit;

namespace NekoUsbEject.Tests {
    public class WinTests {
        [Fact]
        public void FindsTheDriveItsUserAndEjectsOnceTheUserIsGone() {
            using (var e = new StandInDrive()) {
                var d = e.Drive;
                Assert.Equal("仕事のUSB", d.Label);
                Assert.True(d.Usb);
                Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}$", d.Serial);
                Assert.True(d.Total > 0);

                var p = e.Hold();
                var u = Win.FindUsers('E', 10000).Single();
                Assert.Equal(p.Id, u.Pid);
                Assert.Equal("tail", u.App);
                Assert.EndsWith("a.txt", u.File);
                Assert.False(u.IsExe);
                Assert.Empty(Win.ExplorerWindows('E'));

                string err;
                // A held file makes eject return veto 4, with the holder's name in err.
                Assert.Equal(4, Win.Eject('E', out err));
                Assert.Equal("tail", err);
                Assert.True(Win.KillApp(p.Id));
                // CloseApp on the killed pid still returns true, because a gone process counts as
                // closed.
                Assert.True(Win.CloseApp(p.Id, 100));
                Assert.Empty(Win.FindUsers('E', 10000));
                Assert.Equal(0, Win.Eject('E', out err));
                Assert.True(e.Gone);
                // Ejecting again reports the drive as already gone, which is a negative result.
                Assert.True(Win.Eject('E', out err) < 0);
            }
        }

    }
}
