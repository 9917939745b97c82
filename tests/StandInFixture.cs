/*
 * Runs tds_server.py under python3 as a local SQL Server endpoint and hands the tests connection
 * strings, destination tables and source descriptions that point at it. It also reads destination
 * tables back as text. The constructor must finish first: it picks a port, makes the data folder,
 * starts the process, waits for the port and seeds Src.dbo.Source. Dispose clears pools, stops the
 * process and deletes the folder.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NSSMOInterface.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in of stubs/ on a free loopback port with a fresh data folder
    /// holding Src and Dst, seeds Src.dbo.Source with three rows and stops the stand-in at the end.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public const string m_strLogin = "tester";

        public const string m_strPassword = "Secret#1";

        /// <summary>
        /// The Rows form of the seeded rows: the NULL Name of row 2 and the NULL Score of row 3
        /// appear as empty fields, and 1.5 keeps a dot because Rows formats invariantly.
        /// </summary>
        public const string m_strRows = "1|one|1.5;2||2.5;3|three|";

        /// <summary>
        /// Host and port joined by a comma, the form SqlClient takes in Data Source; the copy tests
        /// rebuild this form from a TCP port to compare with it.
        /// </summary>
        public string m_strServerName;

        private Process m_objProcess;

        private string m_strDataFolder;

        public StandInFixture()
        {
            DirectoryInfo objRoot = new DirectoryInfo(AppContext.BaseDirectory);
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            ProcessStartInfo objStartInfo = new ProcessStartInfo("python3");
            DataTable objRows = new DataTable();

            // Walks up from the build output folder until an ancestor holds stubs/tds_server.py.
            while (!File.Exists(Path.Combine(objRoot.FullName, "stubs", "tds_server.py")))
            {
                objRoot = objRoot.Parent;
            }
            // Listening on port 0 lets the system choose a free port; the listener stops at once
            // so the server process can bind that port.
            objListener.Start();
            int iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();
            this.m_strServerName = "127.0.0.1," + iPort;
            this.m_strDataFolder = Directory.CreateTempSubdirectory().FullName;
            File.Create(Path.Combine(this.m_strDataFolder, "Src.db")).Dispose();
            File.Create(Path.Combine(this.m_strDataFolder, "Dst.db")).Dispose();
            // The script gets, in this order, its path, the port, the data folder, the login and
            // the password; ArgumentList passes each as one argument without manual quoting.
            objStartInfo.ArgumentList.Add(Path.Combine(objRoot.FullName, "stubs", "tds_server.py"));
            objStartInfo.ArgumentList.Add(iPort.ToString());
            objStartInfo.ArgumentList.Add(this.m_strDataFolder);
            objStartInfo.ArgumentList.Add(m_strLogin);
            objStartInfo.ArgumentList.Add(m_strPassword);
            this.m_objProcess = Process.Start(objStartInfo);
            // Tries 0 to 99 that fail are caught and followed by a 100 ms sleep, so after about
            // ten seconds try 100 lets its SocketException escape and the fixture fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (TcpClient objClient = new TcpClient("127.0.0.1", iPort))
                    {
                        break;
                    }
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }

            this.Execute("Src", "CREATE TABLE Source (Id INT, Name NVARCHAR(50), Score FLOAT)");
            objRows.Columns.Add("Id", typeof(int));
            objRows.Columns.Add("Name", typeof(string));
            objRows.Columns.Add("Score", typeof(double));
            objRows.Rows.Add(1, "one", 1.5);
            objRows.Rows.Add(2, DBNull.Value, 2.5);
            objRows.Rows.Add(3, "three", DBNull.Value);
            // With no column mappings SqlBulkCopy matches columns by position, so the DataTable's
            // column order must follow the CREATE TABLE above.
            using (SqlBulkCopy objSqlBulkCopy = new SqlBulkCopy(this.ConnectionString("Src")))
            {
                objSqlBulkCopy.DestinationTableName = "Source";
                objSqlBulkCopy.WriteToServer(objRows);
            }
        }

        public string ConnectionString(string strDBName)
        {
            return "Data Source=" + this.m_strServerName + ";User ID=" + m_strLogin + ";Password=" + m_strPassword + ";Initial Catalog=" + strDBName;
        }

        public void Execute(string strDBName, string strSql)
        {
            using (SqlConnection objConnection = new SqlConnection(this.ConnectionString(strDBName)))
            {
                objConnection.Open();
                SqlCommand objCommand = objConnection.CreateCommand();
                objCommand.CommandText = strSql;
                objCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates an empty destination table in Dst and returns its name.
        /// </summary>
        public string NewTable()
        {
            // The "N" format gives 32 hex digits with no hyphens, so the name is a valid unquoted
            // identifier and each test gets its own table in the shared Dst.
            string strTable = "T" + Guid.NewGuid().ToString("N");
            this.Execute("Dst", "CREATE TABLE " + strTable + " (Id INT, Name NVARCHAR(50), Score FLOAT)");
            return strTable;
        }

        /// <summary>
        /// The rows of a Dst table by Id, as "Id|Name|Score" joined with ';', NULL read as empty.
        /// </summary>
        public string Rows(string strTable)
        {
            string strRows = "";
            using (SqlConnection objConnection = new SqlConnection(this.ConnectionString("Dst")))
            {
                objConnection.Open();
                SqlCommand objCommand = objConnection.CreateCommand();
                objCommand.CommandText = "SELECT Id, Name, Score FROM " + strTable + " ORDER BY Id";
                using (SqlDataReader objReader = objCommand.ExecuteReader())
                {
                    while (objReader.Read())
                    {
                        // Convert.ToString turns DBNull into an empty string, which is how NULL
                        // becomes an empty field; the separator goes before every row but the
                        // first.
                        strRows += ("" == strRows ? "" : ";") + Convert.ToString(objReader[0], CultureInfo.InvariantCulture) + "|" + Convert.ToString(objReader[1], CultureInfo.InvariantCulture) + "|" + Convert.ToString(objReader[2], CultureInfo.InvariantCulture);
                    }
                }
            }
            return strRows;
        }

        internal CSBCInterfaceRef Interface(string strTable, string strPassword)
        {
            DestinationInfo objDestinationInfo = new DestinationInfo();
            objDestinationInfo.m_strServerName = this.m_strServerName;
            objDestinationInfo.m_strLoginName = m_strLogin;
            // The password is a parameter so a test can pass a wrong one.
            objDestinationInfo.m_strLoginPwd = strPassword;
            objDestinationInfo.m_strDBName = "Dst";
            objDestinationInfo.m_strTableName = strTable;
            return new CSBCInterfaceRef(objDestinationInfo, 5);
        }

        internal SourceInfo Source(string strQuery, string strPassword)
        {
            SourceInfo objSourceInfo = new SourceInfo();
            objSourceInfo.m_strServerName = this.m_strServerName;
            objSourceInfo.m_strLoginName = m_strLogin;
            objSourceInfo.m_strLoginPwd = strPassword;
            objSourceInfo.m_strDBName = "Src";
            objSourceInfo.m_strQuery = strQuery;
            return objSourceInfo;
        }

        public void Dispose()
        {
            // Clearing the pools first closes pooled connections before the process is killed;
            // waiting for exit lets the data folder be deleted with everything in it.
            SqlConnection.ClearAllPools();
            this.m_objProcess.Kill();
            this.m_objProcess.WaitForExit();
            Directory.Delete(this.m_strDataFolder, true);
        }
    }
}
