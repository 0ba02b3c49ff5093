/*
 * Tests the file side of the upgrade rounds: where each module's files land in the setup folder,
 * their timestamps, how many times they are downloaded, reports to UpgradeFileComplete, the
 * Package and Daily comparison rules, names that would leave their folder, and logging of download
 * failures. Each test lays files under the server folder by upgrade module, extension and module,
 * runs Round, then checks the setup folder, Requests and Log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static Melralia.China.Client.U2.Tests.StandIns;

namespace Melralia.China.Client.U2.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// Counts download requests for this exact name across the whole run; the trailing &amp;
        /// keeps fileName=A.dll from also matching A.dll.bak, and each test uses names of its own.
        /// </summary>
        static int Downloads(string name)
        {
            return Requests.Count(r => r.Contains("UpgradeFileDownload") && r.Contains("fileName=" + name + "&"));
        }

        [Fact]
        public void EmergencyPlacesEachModuleStampedWithTheServerTimeAndFetchesItOnce()
        {
            ClearServerFiles();
            ServerFile("Emergency", "DLL", "fi", "Neoe.FI.dll", "fi", Stamp);
            ServerFile("Emergency", "DLL", "browser", "Neoe.Browser.dll", "browser", Stamp);
            ServerFile("Emergency", "DLL", "gw", "Neoe.GW.dll", "gw", Stamp);
            var service = NewService(out string setup);

            // After the first round the file carries the server time, so the next two rounds see
            // no change: one download.
            for (int round = 0; round < 3; round++) Round(service, "Emergency");

            // fi lands directly under setup, the browser module under shared/browser, and gw under
            // shared/browser/download/gw.
            foreach (string file in new[] { "fi/Neoe.FI.dll", "shared/browser/Neoe.Browser.dll", "shared/browser/download/gw/Neoe.GW.dll" })
                Assert.Equal(Stamp, File.GetLastWriteTime(Path.Combine(setup, file)));
            Assert.Equal("gw", File.ReadAllText(Path.Combine(setup, "shared/browser/download/gw/Neoe.GW.dll")));
            Assert.Equal(1, Downloads("Neoe.FI.dll"));
        }

        [Fact]
        public void PushReportsEachDownloadToUpgradeFileComplete()
        {
            ClearServerFiles();
            foreach (string name in new[] { "Push1.dll", "Push2.dll", "Push3.dll" })
                ServerFile("Push", "DLL", "hr", name, name, Stamp);
            var service = NewService(out string setup);

            Round(service, "Push");

            foreach (string name in new[] { "Push1.dll", "Push2.dll", "Push3.dll" })
            {
                Assert.True(File.Exists(Path.Combine(setup, "hr", name)));
                // The body is expected in this order: system, folder, file, customer, extension,
                // module.
                Assert.Contains("POST /api/UpgradeFileComplete systemName=U1&folderName=Push&fileName=" + name + "&customerName=DEMO&extensionName=DLL&moduleName=hr", Requests);
            }
        }

        [Fact]
        public void PackageFetchesOnlyANewerFileAndDailyOneThatDiffersEitherWay()
        {
            ClearServerFiles();
            ServerFile("Package", "DLL", "ma", "Package.dll", "new", Stamp);
            ServerFile("Daily", "DLL", "ma", "Daily.dll", "new", Stamp);
            var service = NewService(out string setup);
            string package = Path.Combine(setup, "ma", "Package.dll"), daily = Path.Combine(setup, "ma", "Daily.dll");
            // Local copies a day newer: Package keeps "old" since the server file is not newer,
            // while Daily replaces it because the times differ.
            Lay(package, "old", Stamp.AddDays(1));
            Lay(daily, "old", Stamp.AddDays(1));

            Round(service, "Package");
            Round(service, "Daily");
            Assert.Equal("old", File.ReadAllText(package));
            Assert.Equal("new", File.ReadAllText(daily));

            // Local copies a day older: both modules now fetch "new".
            Lay(package, "old", Stamp.AddDays(-1));
            Lay(daily, "old", Stamp.AddDays(-1));
            Round(service, "Package");
            Round(service, "Daily");
            Assert.Equal("new", File.ReadAllText(package));
            Assert.Equal("new", File.ReadAllText(daily));
        }

        [Fact]
        public void AFileThatWouldLandOutsideItsFolderIsSkipped()
        {
            ClearServerFiles();
            // names that hold backslashes, laid by touch: MONO_IOMAP would read them as separators
            foreach (string[] file in new[] { new[] { "DLL/fi", @"..\..\outside.dll" }, new[] { "MSSQL/ma", @"..\..\SQL_CR_outside.sql" } })
            {
                string folder = Path.Combine(Files, "Emergency", file[0]);
                Directory.CreateDirectory(folder);
                // Each name begins with ..\..\, so joined to its folder it would point two levels
                // up; both are expected to be logged as invalid and neither written nor requested.
                Process.Start("touch", "\"" + folder + "/" + file[1] + "\"").WaitForExit();
            }
            var service = NewService(out string setup);

            Round(service, "Emergency");

            Assert.Contains(@"v1.00:invalid file path.[..\..\outside.dll]", Log());
            Assert.Contains(@"v1.00:invalid file path.[..\..\SQL_CR_outside.sql]", Log());
            Assert.False(File.Exists(Path.Combine(Root, "outside.dll")));
            Assert.False(File.Exists(Path.Combine(setup, "MelraliaChinaUpgrade", "db", "SQL_CR_outside.sql")));
            Assert.Equal(0, Downloads(@"..\..\outside.dll"));
        }

        [Fact]
        public void DownloadFailuresAreLogged()
        {
            ClearServerFiles();
            // A folder where a file is expected, so the server cannot send Missing.dll; the test
            // expects "server error." and no local file.
            Directory.CreateDirectory(Path.Combine(Files, "Emergency", "DLL", "fi", "Missing.dll"));
            ServerFile("Emergency", "DLL", "fi", "Blocked.dll", "x", Stamp);
            var service = NewService(out string setup);
            string blocked = Path.Combine(setup, "fi", "Blocked.dll");
            // A folder at Blocked.dll's target, dated a day older than the server file so the
            // round tries to fetch it, but the download cannot be written there.
            Directory.CreateDirectory(blocked);
            Directory.SetLastWriteTime(blocked, Stamp.AddDays(-1));
            // Only messages logged after this count are checked.
            int logged = Log().Length;

            Round(service, "Emergency");

            Assert.Contains("v1.00:server error.", Log().Skip(logged));
            Assert.Contains("v1.00:file download failed.[Blocked.dll]", Log().Skip(logged));
            Assert.False(File.Exists(Path.Combine(setup, "fi", "Missing.dll")));
        }
    }
}
