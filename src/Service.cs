/*
 * Windows service that keeps a local install folder and database in step with the update server.
 * At start it stops any process with the U1 client's name, removes that name's Run entry for the
 * current user, and reads its settings from an XML file beside the executable. It then queues
 * three pool threads: one checks hourly and works during the 3 o'clock hour, one runs every ten
 * minutes, and one loops continuously. Each thread fetches a file list for its module, downloads
 * changed DLL or SQL files, and runs the scripts on a single shared SqlConnection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Melralia.China.Client.U2
{
    public partial class Service : ServiceBase
	{
        /// <summary>
        /// All diagnostics go through WriteEventLog, which puts version and a colon before every
        /// entry.
        /// </summary>
        private System.Diagnostics.EventLog eventLog;
        string version = "v1.00";

        /// <summary>
        /// One connection shared by all three worker threads; ConnectDatabase, ExecSQL and
        /// UpgradeComponents each hold sqlConnectionLock while they replace or use it.
        /// </summary>
        SqlConnection sqlConnection;
        object sqlConnectionLock = new object();
        /// <summary>
        /// Matches a line holding only GO, with optional spaces or tabs and a trailing carriage
        /// return; Multiline lets ^ and $ match at each line. The match is case-sensitive, so a
        /// line reading "go" does not split.
        /// </summary>
        static readonly Regex GoLine = new Regex(@"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline);

        /// <summary>
        /// Set once by ReadFileInfo before any worker starts; after that the workers only read
        /// them.
        /// </summary>
        string ERPU_Setup_Path;
        string Database_IPAddress;
        string Database_Port;
        string Database_Password;
        string Customer_Name;

        public Service()
        {
            // Registers the event source and its custom log if the source does not exist yet, then
            // binds eventLog to both, so WriteEventLog works from InitStart onward.
            InitializeComponent();
            
            eventLog = new System.Diagnostics.EventLog();
            if (!System.Diagnostics.EventLog.SourceExists("U2.EventLog.Source"))
                System.Diagnostics.EventLog.CreateEventSource("U2.EventLog.Source", "U2.EventLog.Log");
            eventLog.Source = "U2.EventLog.Source";
            eventLog.Log = "U2.EventLog.Log";
        }

		internal void InitStart()
		{
            // Settings must be read before the threads are queued, because the threads build paths
            // and the connection string from them.
            WriteEventLog("U2 start.");

            KillAndDelete();

            ReadFileInfo();
            InitTimerStart();
		}

        private void KillAndDelete()
        {
            // Stops every running process with the U1 client's name.
            Process[] procTemp = Process.GetProcessesByName("Melralia.China.Client.U1");

            if (procTemp.Length > 0)
            {
                foreach (Process p in procTemp)
                    p.Kill();
            }

            RegistryKey reg;
            // The key is opened writable so that DeleteValue is allowed. The ordinal comparison
            // below means the value name must match exactly, including case.
            reg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            string[] RegArray = reg.GetValueNames();
            foreach (string RegName in RegArray)
            {
                if (string.Compare("Melralia.China.Client.U1", RegName) == 0)
                {
                    reg.DeleteValue("Melralia.China.Client.U1");
                }
            }
            reg.Close();
        }

        private void ReadFileInfo()
        {
            string strFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melralia.China.Client.U2.xml");
            DataSet dsReadFile = new DataSet();
            // Takes the first row of a dataTable table in the settings file. A missing file,
            // table, row or column throws out of InitStart before any thread is queued.
            dsReadFile.ReadXml(strFilePath, XmlReadMode.InferTypedSchema);

            ERPU_Setup_Path = dsReadFile.Tables["dataTable"].Rows[0]["ERPU_Setup_Path"].ToString();
            Database_IPAddress = dsReadFile.Tables["dataTable"].Rows[0]["Database_IPAddress"].ToString();
            Database_Port = dsReadFile.Tables["dataTable"].Rows[0]["Database_Port"].ToString();
            Database_Password = dsReadFile.Tables["dataTable"].Rows[0]["Database_Password"].ToString();
            Customer_Name = dsReadFile.Tables["dataTable"].Rows[0]["Customer_Name"].ToString();
        }

        private void InitTimerStart()
        {
            try
            {
                // QueueUserWorkItem returns right away, so the three loops run at the same time
                // and share sqlConnection. Errors inside the loops are logged by each thread, not
                // here.
                ThreadPool.QueueUserWorkItem(new WaitCallback(PackageUpgradeThread));
                ThreadPool.QueueUserWorkItem(new WaitCallback(PushUpgradeThread));
                ThreadPool.QueueUserWorkItem(new WaitCallback(EmergencyUpgradeThread));
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.Message);
                return;
            }
        }

        private void PackageUpgradeThread(object sender)
        {
            try
            {
                while (true)
                {
                    DateTime today = System.DateTime.Now;

                    // Each pass sleeps a full hour after its work, so a pass that starts within
                    // the 3 o'clock hour runs once, and the next check falls in a later hour.
                    if (today.Hour == 3)
                    {
                        ConnectDatabase();

                        // Gives ConnectDatabase's result ten seconds before the connection state
                        // is checked.
                        System.Threading.Thread.Sleep(10000);

                        // A failed check ends this thread for good: return leaves the loop, and
                        // nothing queues the thread again. The same holds in the other two loops.
                        if (!CheckConnected()) return;

                        PackageDailyPushEmergency("Package");

                        System.Threading.Thread.Sleep(10000);

                        if (!CheckConnected()) return;

                        PackageDailyPushEmergency("Daily");

                        string path = ERPU_Setup_Path + "\\MelraliaChinaUpgrade";
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(path);
                    }

                    Thread.Sleep(TimeSpan.FromHours(1));
                }
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.ToString());
            }
        }

        private void PushUpgradeThread(object sender)
        {
            try
            {
                while (true)
                {
                    // The wait comes first, so the first Push pass runs ten minutes after start.
                    Thread.Sleep(TimeSpan.FromMinutes(10));

                    ConnectDatabase();

                    System.Threading.Thread.Sleep(10000);

                    if (!CheckConnected()) return;

                    PackageDailyPushEmergency("Push");
                }
            }
            catch(Exception ex)
            {
                WriteEventLog(ex.ToString());
            }
        }

        private void EmergencyUpgradeThread(object sender)
        {
            try
            {
                while (true)
                {
                    // The only pause is the ten-second wait after connecting, so the Emergency
                    // list is requested about every ten seconds plus the time each pass takes.
                    ConnectDatabase();

                    System.Threading.Thread.Sleep(10000);

                    if (!CheckConnected()) return;

                    PackageDailyPushEmergency("Emergency");
                }
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.ToString());
            }
        }

        private void PackageDailyPushEmergency(string upgradeModule)
        {
            // Asks UpgradeList for this module's files for the configured customer, sorts them,
            // and sends each row to FileDownload with a target folder chosen by its extension.
            try
            {
                string[] Models = new string[] {
                        "systemName", 
                        "upgradeModule", 
                        "customerName"
                    };

                string[] Values = new string[] {
                        "U1", 
                        upgradeModule, 
                        Customer_Name
                    };

                string uri = ServerApi.GetUriCertify("UpgradeList", Models, Values);
                Stream data = ServerApi.GetStream(uri);
                // A failed request ends this pass quietly; the calling loop tries again on its
                // next turn.
                if (data == null)
                    return;
                DataTable dt = ServerApi.MakeDataTable(data);
                data.Close();
                if (dt == null)
                    return;
                // The sort puts DLL rows before MSSQL rows and keeps scripts in SORT_SEQ order.
                // ToTable materializes the sort so the foreach sees the rows in that order.
                dt.DefaultView.Sort = "EXTENSION_NAME ASC, SORT_SEQ ASC";
                dt = dt.DefaultView.ToTable();
                if (dt == null)
                    return;
                foreach (DataRow row in dt.Rows)
                {
                    string CUSTOMER_NAME = row["CUSTOMER_NAME"].ToString();
                    string EXTENSION_NAME = row["EXTENSION_NAME"].ToString().ToUpper();
                    string MODULE_NAME = row["MODULE_NAME"].ToString();
                    string FILE_NAME = row["FILE_NAME"].ToString();
                    string FILE_LAST_WRITE_TIME = row["FILE_LAST_WRITE_TIME"].ToString();

                    string path = string.Empty;
                    // The extension was upper-cased above, so "dll" also matches. Rows with any
                    // extension other than DLL or MSSQL are skipped.
                    if (EXTENSION_NAME == "DLL")
                    {
                        path = ERPU_Setup_Path + "\\" + MODULE_NAME;
                        // Example with install folder C:\X: module browser gives
                        // C:\X\shared\browser, gw gives C:\X\shared\browser\download\gw, and any
                        // other module m gives C:\X\m.
                        if (MODULE_NAME == "browser") path = ERPU_Setup_Path + "\\shared\\" + MODULE_NAME;
                        else if (MODULE_NAME == "gw") path = ERPU_Setup_Path + "\\shared\\browser\\download\\" + MODULE_NAME;
                        // Rejects names such as ..\..\a.dll that resolve outside the install
                        // folder, and does so before any folder is created.
                        if (!IsInsideFolder(ERPU_Setup_Path, path + "\\" + FILE_NAME))
                        {
                            WriteEventLog("invalid file path.[" + FILE_NAME + "]");
                            continue;
                        }
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(path);
                        FileDownload(path, CUSTOMER_NAME, EXTENSION_NAME, MODULE_NAME, FILE_NAME, FILE_LAST_WRITE_TIME, upgradeModule);
                    }
                    else if (EXTENSION_NAME == "MSSQL")
                    {
                        string dbFolder = ERPU_Setup_Path + "\\MelraliaChinaUpgrade\\db\\" + upgradeModule;
                        // Checked against this module's db folder, so MODULE_NAME and FILE_NAME
                        // together must stay inside it.
                        if (!IsInsideFolder(dbFolder, dbFolder + "\\" + MODULE_NAME + "\\" + FILE_NAME))
                        {
                            WriteEventLog("invalid file path.[" + FILE_NAME + "]");
                            continue;
                        }
                        path = ERPU_Setup_Path + "\\MelraliaChinaUpgrade";
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(path);
                        path += "\\db";
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(path);
                        path += "\\" + upgradeModule;
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(path);
                        path += "\\" + MODULE_NAME;
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(path);
                        FileDownload(path, CUSTOMER_NAME, EXTENSION_NAME, MODULE_NAME, FILE_NAME, FILE_LAST_WRITE_TIME, upgradeModule);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.ToString());
            }
        }

        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            try
            {
                // Both paths are normalized, resolving .. and relative parts. The file must start
                // with the base plus a backslash and be longer than it, compared without regard to
                // case. Example: base C:\A accepts C:\A\b.dll, rejects C:\AB\b.dll because the
                // prefix is C:\A\, and rejects C:\A itself on length.
                string basePath = Path.GetFullPath(baseFolder + "\\");
                string fullPath = Path.GetFullPath(filePath);
                return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath cannot handle counts as outside the folder.
                return false;
            }
        }

        private void FileDownload(string path, string CUSTOMER_NAME, string EXTENSION_NAME, string MODULE_NAME, string FILE_NAME, string FILE_LAST_WRITE_TIME, string upgradeModule)
        {
            try
            {
                // A missing local file reports the earliest file time, so for every module it
                // compares as older or different and is fetched.
                path = path + "\\" + FILE_NAME;

                FileInfo fileInfo = new FileInfo(path);
                DateTime fileLastWriteTime = fileInfo.LastWriteTime;
                // Removing the Z keeps DateTime.Parse from converting a UTC value to local time,
                // so the server's clock reading is compared exactly as written with the local
                // LastWriteTime.
                var serverFileLastWriteTime = DateTime.Parse(FILE_LAST_WRITE_TIME.Replace("Z", ""));

                // Daily fetches on any difference, even when the local copy is newer; the other
                // modules fetch only when the local copy is strictly older.
                if (upgradeModule == "Push" && fileLastWriteTime < serverFileLastWriteTime ||
                    upgradeModule == "Package" && fileLastWriteTime < serverFileLastWriteTime ||
                    upgradeModule == "Daily" && fileLastWriteTime != serverFileLastWriteTime ||
                    upgradeModule == "Upgrade" && fileLastWriteTime < serverFileLastWriteTime ||
                    upgradeModule == "Emergency" && fileLastWriteTime < serverFileLastWriteTime)
                {
                    using (var _httpClient = new HttpClient())
                    {
                        _httpClient.BaseAddress = new System.Uri("http://" + ServerApi.CertifyServerInfo);
                        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
                        string[] Models = new string[] 
                        {
                            "systemName", 
                            "folderName", 
                            "fileName",
                            "customerName",
                            "extensionName",
                            "moduleName"
                        };

                        string[] Values = new string[] 
                        {
                            "U1", 
                            upgradeModule, 
                            FILE_NAME,
                            CUSTOMER_NAME,
                            EXTENSION_NAME,
                            MODULE_NAME
                        };

                        string uri = ServerApi.GetUriCertify("UpgradeFileDownload", Models, Values);
                        // .Result blocks this worker thread until the download completes; the file
                        // is replaced only on a success status.
                        var response = _httpClient.GetAsync(uri).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var data = response.Content.ReadAsByteArrayAsync().Result;

                            FileStream fs = null;
                            try
                            {
                                FileInfo srcWriteFile = new FileInfo(path);
                                // The old file is deleted first so that FileMode.OpenOrCreate
                                // cannot leave stale bytes past the end of a shorter new file.
                                if (srcWriteFile.Exists) srcWriteFile.Delete();

                                fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
                                fs.Write(data, 0, data.Length);
                                fs.Close();

                                srcWriteFile = new FileInfo(path);
                                srcWriteFile.IsReadOnly = false;
                                // Setting the server's write time makes the next comparison equal,
                                // so the file is not fetched again. For Daily, equal times instead
                                // lead to the script being run again in the else branch.
                                srcWriteFile.LastWriteTime = serverFileLastWriteTime;

                                // Each script runs right after its own download, in the sorted
                                // order set by the caller.
                                if (EXTENSION_NAME == "MSSQL") ExecSQL(path, FILE_NAME);
                                if (upgradeModule == "Push")
                                {
                                    // A Push download is reported back by posting the same fields
                                    // as a form body to UpgradeFileComplete; a false reply is only
                                    // logged.
                                    string PostData = ServerApi.GetPostUri("UpgradeFileDownload", Models, Values);
                                    bool bResult = ServerApi.PostUri("UpgradeFileComplete", PostData);
                                    if (!bResult) WriteEventLog("server file download failed.");
                                }
                                // Runs once for each browser file downloaded, so a list with
                                // several browser files calls it several times.
                                if (MODULE_NAME == "browser") UpgradeComponents();
                            }
                            catch
                            {
                                WriteEventLog("file download failed.[" + FILE_NAME + "]");
                            }
                            finally
                            {
                                if (fs != null) fs.Dispose();
                            }
                        }
                        else
                        {
                            WriteEventLog("server error.");
                        }
                    }
                }
                else
                {
                    // When times are equal, Daily runs an MSSQL script already on disk again on
                    // every Daily pass, without downloading it.
                    if (upgradeModule == "Daily" && fileLastWriteTime == serverFileLastWriteTime)
                    {
                        if (EXTENSION_NAME == "MSSQL") ExecSQL(path, FILE_NAME);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.ToString());
            }
        }

        private void ExecSQL(string path, string FILE_NAME)
        {
            // Runs a script on the shared connection under sqlConnectionLock. Each resulting
            // statement runs on its own, without a transaction. Afterwards one log row, marking
            // success or the last failure, is inserted into MA_CN_DB_UPGRADE_LOG in a transaction
            // of its own.
            lock (sqlConnectionLock) try
            {
                string strSQL = System.IO.File.ReadAllText(path, Encoding.Default);
                // Every semicolon becomes a space, including any inside literals or comments,
                // which frees ";" to act as the split marker below.
                strSQL = strSQL.Replace(";", " ");

                // A file name shorter than six characters makes Substring throw; the outer catch
                // logs it and the script is not run.
                if (
                    FILE_NAME.Substring(0, 6) == "SQL_UP" ||
                    FILE_NAME.Substring(0, 6) == "SQL_TU" ||
                    FILE_NAME.Substring(0, 6) == "SQL_TD" ||
                    FILE_NAME.Substring(0, 6) == "SQL_TI" ||
                    FILE_NAME.Substring(0, 6) == "SQL_FN"
                )
                {
                    // Batches between GO lines are joined again: the batch marked TRANSACTION
                    // START gets a trailing ";", the one marked TRANSACTION END a leading ";",
                    // CREATE or ALTER batches for procedures, triggers or functions are appended
                    // as they are, and any other batch gets a GO prefix. Example: batches A (start
                    // marker), B (CREATE PROCEDURE), C (end marker) join as A;B;C.
                    string[] Temp = GoLine.Split(strSQL);
                    strSQL = string.Empty;
                    foreach (string st in Temp)
                    {
                        if (st.Contains("--##TRANSACTION START##"))
                            strSQL += st + ";";
                        else if (st.Contains("--##TRANSACTION END##"))
                            strSQL += ";" + st;
                        else if (st.Contains("CREATE") && st.Contains("PROCEDURE"))
                            strSQL += st;
                        else if (st.Contains("CREATE") && st.Contains("TRIGGER"))
                            strSQL += st;
                        else if (st.Contains("CREATE") && st.Contains("FUNCTION"))
                            strSQL += st;
                        else if (st.Contains("ALTER") && st.Contains("PROCEDURE"))
                            strSQL += st;
                        else if (st.Contains("ALTER") && st.Contains("TRIGGER"))
                            strSQL += st;
                        else if (st.Contains("ALTER") && st.Contains("FUNCTION"))
                            strSQL += st;
                        else
                            strSQL += "GO" + st;
                    }
                }
                else
                {
                    // For any other name, each GO line simply becomes a separator.
                    strSQL = GoLine.Replace(strSQL, ";");
                }

                string[] sqlSplitGO = strSQL.Split(new string[] { ";" }, StringSplitOptions.None);

                SqlCommand sqlInsCmd = new SqlCommand();
                sqlInsCmd.Connection = sqlConnection;

                SqlCommand sqlMstCmd = new SqlCommand();
                sqlMstCmd.Connection = sqlConnection;

                foreach (string sql in sqlSplitGO)
                {
                    // Empty pieces, such as those between two adjacent separators, are skipped.
                    if (sql.Length == 0) continue;
                    sqlInsCmd.CommandText = sql;

                    try
                    {
                        sqlInsCmd.ExecuteNonQuery();
                        // Once an error parameter is set, later successes leave the failure entry
                        // in place, while a later failure replaces it, so the log records the last
                        // error.
                        if (sqlMstCmd.Parameters.Contains("@ERR_MSG")) continue;
                        sqlMstCmd.CommandText = "INSERT INTO MA_CN_DB_UPGRADE_LOG (NM_FILE, YN_ERR) VALUES (@NM_FILE, 'N')";
                        sqlMstCmd.Parameters.Clear();
                        sqlMstCmd.Parameters.AddWithValue("@NM_FILE", FILE_NAME);
                    }
                    catch (Exception ex)
                    {
                        string strError = ex.ToString();
                        WriteEventLog(strError);

                        sqlMstCmd.CommandText
                            = "INSERT INTO MA_CN_DB_UPGRADE_LOG (NM_FILE, YN_ERR, ERR_MSG) VALUES (@NM_FILE, 'Y', @ERR_MSG)";
                        sqlMstCmd.Parameters.Clear();
                        sqlMstCmd.Parameters.AddWithValue("@NM_FILE", FILE_NAME);
                        sqlMstCmd.Parameters.AddWithValue("@ERR_MSG", strError.Replace("'", ""));
                    }
                }

                // If no statement ever ran, CommandText is still empty, this insert fails, and the
                // transaction is rolled back and logged.
                sqlMstCmd.Transaction = sqlMstCmd.Connection.BeginTransaction();
                SqlTransaction trans = sqlMstCmd.Transaction;

                try
                {
                    sqlMstCmd.ExecuteNonQuery();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    WriteEventLog(ex.ToString());
                }
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.ToString());
            }
        }

        private void UpgradeComponents()
        {
            lock (sqlConnectionLock) try
            {
                // Aggregates the highest ASSEMBLY_HOST_SERVER among rows with YN_UPGRADE = 'Y',
                // swaps a fixed path segment for a registration page with a query string, and
                // sends a GET whose body is discarded.
                SqlCommand sqlCmdSelect = new SqlCommand();
                sqlCmdSelect.Connection = sqlConnection;
                sqlCmdSelect.CommandText = "SELECT MAX(ASSEMBLY_HOST_SERVER) AS ASSEMBLY_HOST_SERVER FROM CM_SERVER_CONFIG WHERE YN_UPGRADE = 'Y'";
                SqlDataAdapter sqlAdapter = new SqlDataAdapter();
                sqlAdapter.SelectCommand = sqlCmdSelect;
                DataTable dt = new DataTable();
                sqlAdapter.Fill(dt);

                // MAX without GROUP BY always yields exactly one row, holding NULL (an empty
                // string here) when no row matches.
                if (dt.Rows.Count == 1)
                {
                    string strUrl = dt.Rows[0]["ASSEMBLY_HOST_SERVER"].ToString();
                    strUrl = strUrl.Replace("ERP-U", "UADMIN2/UAsmRegProcess.aspx?Type=UpgradeBrowser2");
                    // GetStream returns null on failure, and a using block accepts a null
                    // resource.
                    using (Stream data = ServerApi.GetStream(strUrl)) { }
                }
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.ToString());
            }
        }

        private void ConnectDatabase()
        {
            string strConnectionSql;
            lock (sqlConnectionLock) try
            {
                // A new connection is opened only when none exists or the current one is not Open,
                // and the old one is disposed first.
                if (sqlConnection == null || sqlConnection.State != ConnectionState.Open)
                {
                    // The port follows the address after a comma, as the SQL Server server syntax
                    // requires.
                    strConnectionSql = "server = " + Database_IPAddress + "," + Database_Port + "; uid = NEOE; pwd = " + Database_Password + "; database = NEOE;";

                    if (sqlConnection != null) sqlConnection.Dispose();
                    sqlConnection = new SqlConnection(strConnectionSql);
                    try
                    {
                        sqlConnection.Open();
                    }
                    catch (Exception ex)
                    {
                        WriteEventLog("failed connect database.\r\n" + ex.Message);

                        return;
                    }
                }

                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandText
                    = "SELECT * FROM MA_COMPANY";
                SqlDataAdapter sqlAdapter = new SqlDataAdapter();
                sqlAdapter.SelectCommand = sqlCommand;
                DataTable tableTemp = new DataTable();
                // Probes the connection by reading MA_COMPANY and checking for a CD_COMPANY
                // column. Failures are logged, never thrown, so callers learn the outcome only
                // from the connection's State.
                sqlAdapter.Fill(tableTemp);

                if (tableTemp.Columns.Contains("CD_COMPANY")) return;
                else WriteEventLog("not exists MA_COMPANY table.");
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.Message);
                return;
            }
        }

        private bool CheckConnected()
        {
            // Retries ConnectDatabase once when the shared connection is not Open. A connection
            // that is still closed, or still null, leads into the catch, and both cases return
            // false.
            if (sqlConnection == null || sqlConnection.State != ConnectionState.Open)
            {
                try
                {
                    ConnectDatabase();
                    if (sqlConnection.State != ConnectionState.Open) throw new InvalidOperationException();
                }
                catch
                {
                    WriteEventLog("not connected to the DB.");
                    return false;
                }
            }

            return true;
        }

        private void WriteEventLog(string logMessage)
        {
            eventLog.WriteEntry(version + ":" + logMessage);
        }

		protected override void OnStart(string[] args)
		{
			// InitStart returns once the settings are read and the workers are queued, so the
			// service reports as started without waiting for any upgrade pass.
			InitStart();
		}

		protected override void OnStop()
		{
		}
	}
}
