/*
 * Runs the built service as real processes under Mono. The first test installs a copy of the exe
 * with its settings and config in its own folder, starts it with mono-service, and checks the
 * start message, the removal of the U1 Run entry and process, and the first Emergency round's file
 * and script. The second runs installutil on the exe and checks its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Melralia.China.Client.U2.Tests.StandIns;

namespace Melralia.China.Client.U2.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void MonoServiceStartsItRetiresU1AndRunsTheFirstEmergencyRound()
        {
            ClearServerFiles();
            ServerFile("Emergency", "DLL", "fi", "Neoe.Start.dll", "fi", Stamp);
            ServerFile("Emergency", "MSSQL", "ma", "SQL_CR_START.sql", "SELECT 1", Stamp);
            // HOME is pointed at home so Mono keeps the service's registry inside the test folder;
            // the event log also gets a folder of its own.
            string folder = Path.Combine(Root, "service"), home = Path.Combine(Root, "home"), eventLog = Path.Combine(Root, "service-eventlog");
            string run = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(run);
            // The Run key holds a U1 entry and an unrelated one; only the U1 entry is expected to
            // go.
            File.WriteAllText(Path.Combine(run, "values.xml"), "<values><value name=\"Melralia.China.Client.U1\" type=\"string\">U1.exe</value><value name=\"Other\" type=\"string\">keep</value></values>");
            // Called only for the settings file it writes beside the test assembly and for a fresh
            // setup folder; the service object is dropped and the settings file is copied below.
            NewService(out string setup);
            foreach (string file in new[] { "Melralia.China.Client.U2.exe", "Melralia.China.Client.U2.xml", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            // The config's server address is replaced with CertifyServerInfo so the service talks
            // to the test upgrade server.
            File.WriteAllText(Path.Combine(folder, "Melralia.China.Client.U2.exe.config"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melralia.China.Client.U2.exe.config")).Replace("127.0.0.1:8800", ServerApi.CertifyServerInfo));
            // sleep is copied under U1's name and run for 600 seconds, giving a live process of
            // that name for the service to end.
            File.Copy("/bin/sleep", Path.Combine(Root, "Melralia.China.Client.U1"));
            Process u1 = Process.Start(Path.Combine(Root, "Melralia.China.Client.U1"), "600");

            // mono-service writes the service's process id to the lock file, which the finally
            // block reads to kill it; waiting for exit waits only for the launcher, while the
            // service keeps running.
            var start = new ProcessStartInfo("mono-service", "-l:" + Path.Combine(Root, "u2.lock") + " Melralia.China.Client.U2.exe") { UseShellExecute = false, WorkingDirectory = folder };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            Process.Start(start).WaitForExit();
            try
            {
                string script = Path.Combine(setup, "MelraliaChinaUpgrade/db/Emergency/ma/SQL_CR_START.sql");
                // The round runs after start, so the test polls up to 60 times at 500 ms, about 30
                // seconds, for the script's log row.
                for (int i = 0; i < 60 && Query("SELECT * FROM MA_CN_DB_UPGRADE_LOG WHERE NM_FILE = @P0", "SQL_CR_START.sql").Rows.Count == 0; i++)
                    Thread.Sleep(500);

                Assert.Contains("v1.00:U2 start.", File.ReadAllText(Path.Combine(eventLog, "U2.EventLog.Log", "1.log")));
                Assert.True(u1.HasExited);
                string values = File.ReadAllText(Path.Combine(run, "values.xml"));
                Assert.DoesNotContain("Melralia.China.Client.U1", values);
                Assert.Contains("Other", values);
                Assert.True(File.Exists(Path.Combine(setup, "fi", "Neoe.Start.dll")));
                Assert.True(File.Exists(script));
                Assert.Equal("N", Query("SELECT YN_ERR FROM MA_CN_DB_UPGRADE_LOG WHERE NM_FILE = @P0", "SQL_CR_START.sql").Rows[0][0]);
            }
            finally
            {
                Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Root, "u2.lock")).Trim())).Kill();
                if (!u1.HasExited) u1.Kill();
            }
        }

        [Fact]
        public void InstallutilRunsProjectInstaller()
        {
            // Mono's installutil reads an argument that starts with / as an option: the exe is named relative to its folder
            var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe Melralia.China.Client.U2.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true
            };
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // installutil.
            Process installutil = Process.Start(start);
            string output = installutil.StandardOutput.ReadToEnd();
            installutil.WaitForExit();

            Assert.Equal(0, installutil.ExitCode);
            // The test takes OnCommitted in the output as the installer's commit step having run.
            Assert.Contains("OnCommitted", output);
        }
    }
}
