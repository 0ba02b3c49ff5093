using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Melralia.China.Client.U2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melralia.China.Client.U2.Tests
{
    // Starts both stand-ins from stubs/ once for all tests: the upgrade server where this project's App.config
    // points CertifyServerInfo, SQL Server on a free port. Joins the service to them as InitStart does:
    // settings file beside the assembly, event log as files.
    public static class StandIns
    {
        public const string Password = "test-password";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "u2-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        public static readonly string Files = Path.Combine(Root, "server");
        public static readonly string Database = Path.Combine(Root, "neoe.db");
        public static readonly string EventLogFolder = Path.Combine(Root, "eventlog");
        public static readonly int HttpPort = int.Parse(ServerApi.CertifyServerInfo.Split(':')[1]), SqlPort = FreePort();

        static StandIns()
        {
            Directory.CreateDirectory(Files);
            Start("upgrade_server.py", HttpPort, Files);
            Start("sql_server.py", SqlPort, Database + " " + Password);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(Root, true);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void Start(string script, int port, string args)
        {
            // standard output to a file: the stand-in writes each request line there before it answers
            var process = Process.Start(new ProcessStartInfo("sh", "-c \"exec python3 " + Path.Combine(Stubs, script) + " " + port + " " + args + " > " + Path.Combine(Root, script + ".out") + "\"")
            {
                UseShellExecute = false
            });
            AppDomain.CurrentDomain.DomainUnload += (s, e) => process.Kill();
            for (int i = 0; i < 100; i++)
            {
                if (process.HasExited) break;
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception(script + " did not start");
        }

        // The requests that the upgrade server stand-in printed, one line each.
        public static string[] Requests
        {
            get { return File.ReadAllLines(Path.Combine(Root, "upgrade_server.py.out")); }
        }

        // The event log's messages, oldest first.
        public static string[] Log()
        {
            string folder = Path.Combine(EventLogFolder, "U2.EventLog.Log");
            if (!Directory.Exists(folder)) return new string[0];
            return Directory.GetFiles(folder, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => string.Join("\n", File.ReadAllLines(f).Skip(6)).TrimEnd('\0'))
                .ToArray();
        }

        public static readonly DateTime Stamp = new DateTime(2026, 11, 2, 9, 30, 0);

        // Lays a file, folders and all, stamped with the given time.
        public static void Lay(string path, string text, DateTime time)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTime(path, time);
        }

        // Lays a file in the upgrade server's folder.
        public static void ServerFile(string upgradeModule, string extension, string module, string name, string text, DateTime time)
        {
            Lay(Path.Combine(Files, upgradeModule, extension, module, name), text, time);
        }

        // A service joined to the stand-ins as InitStart joins it, with a setup folder of its own.
        public static Service NewService(out string setupPath, string password = Password)
        {
            setupPath = Path.Combine(Root, "setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(setupPath);
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melralia.China.Client.U2.xml"),
                "<dataSet><dataTable><ERPU_Setup_Path>" + setupPath + "</ERPU_Setup_Path><Database_IPAddress>127.0.0.1</Database_IPAddress>" +
                "<Database_Port>" + SqlPort + "</Database_Port><Database_Password>" + password + "</Database_Password>" +
                "<Customer_Name>DEMO</Customer_Name></dataTable></dataSet>");
            var service = new Service();
            Call(service, "ReadFileInfo");
            return service;
        }

        public static object Call(Service service, string method, params object[] args)
        {
            return typeof(Service).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        // One round of an upgrade loop: PackageDailyPushEmergency, which must finish within a minute.
        public static void Round(Service service, string upgradeModule)
        {
            Assert.True(Task.Run(() => Call(service, "PackageDailyPushEmergency", upgradeModule)).Wait(TimeSpan.FromMinutes(1)), upgradeModule + " round hangs");
        }

        public static readonly string ConnectionString = "server = 127.0.0.1," + SqlPort + "; uid = NEOE; pwd = " + Password + "; database = NEOE;";

        // Runs SQL on the SQL Server stand-in, values bound as @P0, @P1, ...
        public static DataTable Query(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                var adapter = new SqlDataAdapter(sql, connection);
                for (int i = 0; i < values.Length; i++) adapter.SelectCommand.Parameters.AddWithValue("@P" + i, values[i]);
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        public static void ClearServerFiles()
        {
            foreach (string folder in Directory.GetDirectories(Files)) Directory.Delete(folder, true);
        }
    }
}
