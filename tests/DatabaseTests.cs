/*
 * Tests the service's database work: running downloaded SQL scripts, logging each run in
 * MA_CN_DB_UPGRADE_LOG, a second ConnectDatabase while a script runs, Daily re-runs, browser
 * registration at the assembly host, and logging of connection failures. Each test lays files in
 * the server folder with ServerFile and builds a service with NewService. It calls private Service
 * methods by reflection through Call, then checks the outcome with Query against the database, and
 * with Log and Requests. Tests that look for new messages count Log() or Requests first and skip
 * that many, because one event log, request file and database serve every test in the run.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Melralia.China.Client.U2.Tests.StandIns;

namespace Melralia.China.Client.U2.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Returns the YN_ERR flag of every log row for the file: an array of length one means the
        /// script was logged once, and the tests read "N" as success and "Y" as failure.
        /// </summary>
        static string[] Logged(string file)
        {
            return Query("SELECT YN_ERR FROM MA_CN_DB_UPGRADE_LOG WHERE NM_FILE = @P0", file).Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
        }

        /// <summary>
        /// Script tests need ConnectDatabase called after NewService has read the settings; setup
        /// is the fresh folder that NewService created.
        /// </summary>
        static Service ConnectedService(out string setup)
        {
            var service = NewService(out setup);
            Call(service, "ConnectDatabase");
            return service;
        }

        [Fact]
        public void EmergencyScriptsRunOnTheDatabaseAndAreLogged()
        {
            ClearServerFiles();
            // Three batches split by GO lines; the two inserts give the count of 2 checked below.
            ServerFile("Emergency", "MSSQL", "ma", "SQL_CR_T_U2_A.sql", "CREATE TABLE T_U2_A (CATEGORY INT)\nGO\nINSERT INTO T_U2_A (CATEGORY) VALUES (1)\nGO\nINSERT INTO T_U2_A (CATEGORY) VALUES (2)", Stamp);
            // Wrapped in the transaction marker lines; the update is expected to apply and be
            // logged as a success.
            ServerFile("Emergency", "MSSQL", "ma", "SQL_UP_T_U2_B.sql", "--##TRANSACTION START##\nUPDATE MA_COMPANY SET NM_COMPANY = 'GOOD'\nGO\n--##TRANSACTION END##\n", Stamp);
            // T_U2_MISSING is never created, so the first batch fails: expected YN_ERR "Y", with
            // the table name in both the event log and ERR_MSG.
            ServerFile("Emergency", "MSSQL", "ma", "SQL_CR_T_U2_C.sql", "INSERT INTO T_U2_MISSING (A) VALUES (1)\nGO\nSELECT 1", Stamp);
            var service = ConnectedService(out string setup);

            Round(service, "Emergency");

            // The downloaded script is expected under setup/MelraliaChinaUpgrade/db/<upgrade
            // module>/<module>.
            Assert.True(File.Exists(Path.Combine(setup, "MelraliaChinaUpgrade", "db", "Emergency", "ma", "SQL_CR_T_U2_A.sql")));
            Assert.Equal("2", Query("SELECT COUNT(*) FROM T_U2_A").Rows[0][0].ToString());
            Assert.Equal(new[] { "N" }, Logged("SQL_CR_T_U2_A.sql"));
            Assert.Equal("GOOD", Query("SELECT NM_COMPANY FROM MA_COMPANY").Rows[0][0].ToString());
            Assert.Equal(new[] { "N" }, Logged("SQL_UP_T_U2_B.sql"));
            Assert.Equal(new[] { "Y" }, Logged("SQL_CR_T_U2_C.sql"));
            Assert.Contains(Log(), m => m.StartsWith("v1.00:System.Data.SqlClient.SqlException") && m.Contains("T_U2_MISSING"));
            Assert.Contains("T_U2_MISSING", Query("SELECT ERR_MSG FROM MA_CN_DB_UPGRADE_LOG WHERE NM_FILE = @P0", "SQL_CR_T_U2_C.sql").Rows[0][0].ToString());
        }

        [Fact]
        public void AnotherLoopConnectingWaitsForARunningScript()
        {
            string path = Path.Combine(Root, "SQL_CR_T_U2_SLOW.sql");
            // A recursive count to two million keeps ExecSQL busy long enough for the second
            // connect to land while it runs; the file is run directly, not fetched from the
            // server.
            File.WriteAllText(path, "WITH RECURSIVE C(X) AS (SELECT 1 UNION ALL SELECT X + 1 FROM C WHERE X < 2000000) SELECT COUNT(*) FROM C");
            var service = ConnectedService(out string setup);
            int logged = Log().Length;

            var script = new Thread(() => Call(service, "ExecSQL", path, "SQL_CR_T_U2_SLOW.sql"));
            script.Start();
            // The pause lets the script thread start before ConnectDatabase is called on the same
            // service; the test expects that call to wait, leaving one "N" row and no new event
            // log message.
            Thread.Sleep(300);
            Call(service, "ConnectDatabase");
            script.Join();

            Assert.Equal(new[] { "N" }, Logged("SQL_CR_T_U2_SLOW.sql"));
            Assert.Empty(Log().Skip(logged));
        }

        [Fact]
        public void DailyRunsAScriptOfTheServerTimeAgain()
        {
            ClearServerFiles();
            ServerFile("Daily", "MSSQL", "ma", "SQL_CR_T_U2_D.sql", "SELECT 1", Stamp);
            var service = ConnectedService(out string setup);

            // Run twice with the same server time: both rounds are expected to run the script,
            // giving two "N" rows.
            Round(service, "Daily");
            Round(service, "Daily");

            Assert.Equal(new[] { "N", "N" }, Logged("SQL_CR_T_U2_D.sql"));
        }

        [Fact]
        public void ABrowserFileRegistersAtTheAssemblyHost()
        {
            ClearServerFiles();
            ServerFile("Emergency", "DLL", "browser", "Neoe.Browser.Register.dll", "browser", Stamp);
            // Points the assembly host at the test upgrade server so the registration request
            // appears in Requests.
            Query("UPDATE CM_SERVER_CONFIG SET ASSEMBLY_HOST_SERVER = @P0", "http://" + ServerApi.CertifyServerInfo + "/ERP-U");
            var service = ConnectedService(out string setup);
            int asked = Requests.Length;

            Round(service, "Emergency");

            Assert.Contains("GET /UADMIN2/UAsmRegProcess.aspx?Type=UpgradeBrowser2", Requests.Skip(asked));
        }

        [Fact]
        public void DatabaseFailuresAreLogged()
        {
            ConnectedService(out string setup);
            // A good connection must log neither failure message, otherwise the checks below would
            // prove nothing.
            Assert.DoesNotContain(Log(), m => m.StartsWith("v1.00:failed connect database.") || m == "v1.00:not exists MA_COMPANY table.");

            // With a wrong password CheckConnected is expected to return false and log both the
            // connect failure and the not-connected message.
            Assert.False((bool)Call(NewService(out setup, "wrong-password"), "CheckConnected"));
            Assert.Contains(Log(), m => m.StartsWith("v1.00:failed connect database."));
            Assert.Contains("v1.00:not connected to the DB.", Log());

            // both renames on one connection: SQLite checks an ALTER against the schema its connection last read
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                // With CD_COMPANY renamed, the service is expected to report MA_COMPANY as missing
                // even though the table exists; the finally block restores the name so later tests
                // see the usual column.
                new SqlCommand("ALTER TABLE MA_COMPANY RENAME COLUMN CD_COMPANY TO CD_OTHER", connection).ExecuteNonQuery();
                try
                {
                    ConnectedService(out setup);
                    Assert.Contains("v1.00:not exists MA_COMPANY table.", Log());
                }
                finally
                {
                    new SqlCommand("ALTER TABLE MA_COMPANY RENAME COLUMN CD_OTHER TO CD_COMPANY", connection).ExecuteNonQuery();
                }
            }
        }
    }
}
