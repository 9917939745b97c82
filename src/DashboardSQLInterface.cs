/*
 * Copies the rows that a SQL query returns from a source SQL Server database into a table on a
 * destination database. SourceInfo carries the source connection settings and the query, and
 * DestinationInfo carries the destination settings and target table. CSBCInterfaceRef is built
 * once with a destination and a connect timeout, then one of its copy methods is called per
 * source. Each copy method fills one SqlConnectionStringBuilder for the destination and then
 * reuses it for the source. Failures are caught: BulkCopyFrom appends them to a text file through
 * WriteLog, which is serialized by a static lock, and the other methods drop them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;

namespace NSSMOInterface
{
    /// <summary>
    /// Connection settings and query for the side that is read; m_strQuery runs as-is on the
    /// connection built from these fields.
    /// </summary>
    internal class SourceInfo
    {
        public string m_strServerName;

        /// <summary>
        /// When true the connection uses integrated security and the login name and password are
        /// not written to the connection string.
        /// </summary>
        public bool m_bWinAuth;

        public string m_strLoginName;

        public string m_strLoginPwd;

        public string m_strDBName;

        public string m_strQuery;
    }
    /// <summary>
    /// Connection settings for the side that is written; m_strTableName names the table that
    /// receives the rows.
    /// </summary>
    internal class DestinationInfo
    {
        public string m_strServerName;

        public bool m_bWinAuth;

        public string m_strLoginName;

        public string m_strLoginPwd;

        public string m_strDBName;

        public string m_strTableName;
    }
    internal class CSBCInterfaceRef : IDisposable
    {
        private static object m_objLockLogFile = new object();

        /// <summary>
        /// Shared by every copy call on this instance; only the source changes between calls.
        /// </summary>
        private DestinationInfo m_destinationInfo;

        /// <summary>
        /// Seconds allowed to open a connection, copied into each connection string; it does not
        /// limit how long the query or the copy may run.
        /// </summary>
        private int m_iConnectTimeout;

        public CSBCInterfaceRef(DestinationInfo destinationInfo, int iConnectTimeout)
        {
            this.m_destinationInfo = destinationInfo;
            this.m_iConnectTimeout = iConnectTimeout;
        }

        private void ReleaseResources()
        {
        }

        /// <summary>
        /// Opens the destination connection itself and hands it to SqlBulkCopy, then streams the
        /// source query's reader into it; any failure ends the copy with no record of why.
        /// </summary>
        public void BulkCopyFrom_Old(object ObjSourceInfo)
        {
            SqlConnectionStringBuilder objSqlConnectionStringBuilder;
            SourceInfo objSourceInfo;
            SqlConnection objSourceConnection;
            SqlBulkCopy objSqlBulkCopy;
            SqlConnection objDestinationConnection;

            objSourceInfo = (SourceInfo)ObjSourceInfo;
            objSqlConnectionStringBuilder = new SqlConnectionStringBuilder();
            // The builder is reused for the source below, so this timeout and any key not
            // reassigned there keep the destination's values.
            objSqlConnectionStringBuilder.ConnectTimeout = this.m_iConnectTimeout;
            objSqlConnectionStringBuilder.DataSource = this.m_destinationInfo.m_strServerName;
            objSqlConnectionStringBuilder.IntegratedSecurity = this.m_destinationInfo.m_bWinAuth;
            if (!this.m_destinationInfo.m_bWinAuth)
            {
                objSqlConnectionStringBuilder.UserID = this.m_destinationInfo.m_strLoginName;
                objSqlConnectionStringBuilder.Password = this.m_destinationInfo.m_strLoginPwd;
            }
            objSqlConnectionStringBuilder.InitialCatalog = this.m_destinationInfo.m_strDBName;
            objDestinationConnection = null;
            try
            {
                objDestinationConnection = new SqlConnection(objSqlConnectionStringBuilder.ConnectionString);
            }
            catch (Exception)
            {
            }
            // A malformed connection string leaves the connection null here, and every later step
            // is skipped.
            if (null != objDestinationConnection)
            {
                objSqlBulkCopy = null;
                try
                {
                    objDestinationConnection.Open();
                    objSqlBulkCopy = new SqlBulkCopy(objDestinationConnection);
                }
                catch (Exception)
                {
                }
                if (null != objSqlBulkCopy)
                {
                    objSqlBulkCopy.DestinationTableName = this.m_destinationInfo.m_strTableName;
                    objSqlBulkCopy.BatchSize = 10000;
                    // Zero means the copy has no time limit.
                    objSqlBulkCopy.BulkCopyTimeout = 0;

                    // Only these keys are overwritten for the source; the timeout set for the
                    // destination still applies.
                    objSqlConnectionStringBuilder.DataSource = objSourceInfo.m_strServerName;
                    objSqlConnectionStringBuilder.IntegratedSecurity = objSourceInfo.m_bWinAuth;
                    if (!objSourceInfo.m_bWinAuth)
                    {
                        objSqlConnectionStringBuilder.UserID = objSourceInfo.m_strLoginName;
                        objSqlConnectionStringBuilder.Password = objSourceInfo.m_strLoginPwd;
                    }
                    objSqlConnectionStringBuilder.InitialCatalog = objSourceInfo.m_strDBName;

                    objSourceConnection = null;
                    try
                    {
                        objSourceConnection = new SqlConnection(objSqlConnectionStringBuilder.ConnectionString);
                    }
                    catch (Exception)
                    {
                    }
                    if (null != objSourceConnection)
                    {
                        try
                        {
                            objSourceConnection.Open();
                            SqlCommand objCommand = objSourceConnection.CreateCommand();
                            objCommand.CommandText = objSourceInfo.m_strQuery;
                            // Zero removes the command time limit, so large queries are not cut
                            // off while the copy is still reading.
                            objCommand.CommandTimeout = 0;
                            SqlDataReader objSqlDataReader = objCommand.ExecuteReader();
                            if (null != objSqlDataReader)
                            objSqlBulkCopy.WriteToServer((IDataReader)objSqlDataReader);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // Checked because Open may have thrown before the connection was
                            // opened.
                            if(objSourceConnection.State == ConnectionState.Open)
                            objSourceConnection.Close();
                        }
                    }
                }

                if (objDestinationConnection.State == ConnectionState.Open)
                    objDestinationConnection.Close();
            }
        }

        /// <summary>
        /// Lets SqlBulkCopy open and own the destination connection from a connection string,
        /// streams the source query into it, and logs each failure together with the query that
        /// caused it.
        /// </summary>
        public void BulkCopyFrom(object ObjSourceInfo)
        {
            SqlConnectionStringBuilder objSqlConnectionStringBuilder;
            SourceInfo objSourceInfo;
            SqlConnection objSourceConnection;
            SqlBulkCopy objSqlBulkCopy;

            objSourceInfo = (SourceInfo)ObjSourceInfo;
            objSqlConnectionStringBuilder = new SqlConnectionStringBuilder();
            objSqlConnectionStringBuilder.ConnectTimeout = this.m_iConnectTimeout;
            objSqlConnectionStringBuilder.DataSource = this.m_destinationInfo.m_strServerName;
            objSqlConnectionStringBuilder.IntegratedSecurity = this.m_destinationInfo.m_bWinAuth;
            if (!this.m_destinationInfo.m_bWinAuth)
            {
                objSqlConnectionStringBuilder.UserID = this.m_destinationInfo.m_strLoginName;
                objSqlConnectionStringBuilder.Password = this.m_destinationInfo.m_strLoginPwd;
            }
            objSqlConnectionStringBuilder.InitialCatalog = this.m_destinationInfo.m_strDBName;
            objSqlBulkCopy = null;
            try
            {
                // UseInternalTransaction commits each batch on its own; for example 25,000 rows go
                // as batches of 10,000, 10,000 and 5,000, and a failure in the third leaves the
                // first 20,000 rows committed.
                objSqlBulkCopy = new SqlBulkCopy(objSqlConnectionStringBuilder.ConnectionString, SqlBulkCopyOptions.UseInternalTransaction);
            }
            catch (Exception e)
            {
                // The query text is logged with the exception so a failed copy can be traced to
                // its source statement.
                WriteLog("C:\\lass_query_logO365", "BulkCopyFrom.txt", "failed in creating the SqlBulkCopy object Exception : \r\n" + e.ToString() + "\r\n for query : \r\n" + objSourceInfo.m_strQuery + "\r\n\r\n");
            }

            // If creating the bulk copy failed, the source is never opened and the method returns
            // after logging.
            if (null != objSqlBulkCopy)
            {
                objSqlBulkCopy.DestinationTableName = this.m_destinationInfo.m_strTableName;
                objSqlBulkCopy.BatchSize = 10000;
                objSqlBulkCopy.BulkCopyTimeout = 0;

                objSqlConnectionStringBuilder.DataSource = objSourceInfo.m_strServerName;
                objSqlConnectionStringBuilder.IntegratedSecurity = objSourceInfo.m_bWinAuth;
                if (!objSourceInfo.m_bWinAuth)
                {
                    objSqlConnectionStringBuilder.UserID = objSourceInfo.m_strLoginName;
                    objSqlConnectionStringBuilder.Password = objSourceInfo.m_strLoginPwd;
                }
                objSqlConnectionStringBuilder.InitialCatalog = objSourceInfo.m_strDBName;

                objSourceConnection = null;
                try
                {
                    objSourceConnection = new SqlConnection(objSqlConnectionStringBuilder.ConnectionString);
                }
                catch (Exception e)
                {
                    WriteLog("C:\\lass_query_logO365", "BulkCopyFrom.txt", "failed in creating the SqlConnection object for source database Exception : \r\n" + e.ToString() + "\r\n for query : \r\n" + objSourceInfo.m_strQuery + "\r\n\r\n");
                }

                if (null != objSourceConnection)
                {
                    SqlCommand objCommand = null;
                    try
                    {
                        objSourceConnection.Open();
                        objCommand = objSourceConnection.CreateCommand();
                        objCommand.CommandText = objSourceInfo.m_strQuery;
                        objCommand.CommandTimeout = 0;
                        // The reader is consumed by WriteToServer as it streams, so the rows are
                        // never all held in memory at once.
                        SqlDataReader objSqlDataReader = objCommand.ExecuteReader();
                        if (null != objSqlDataReader)
                            objSqlBulkCopy.WriteToServer((IDataReader)objSqlDataReader);
                    }
                    catch (Exception e)
                    {
                        WriteLog("C:\\lass_query_logO365", "BulkCopyFrom.txt", "failed in WriteToServer Exception : \r\n" + e.ToString() + "\r\n for query : \r\n" + objSourceInfo.m_strQuery + "\r\n\r\n");
                    }
                    finally
                    {
                        // Cancelling first lets the server stop sending rows the reader has not
                        // consumed, for example after WriteToServer failed partway, before the
                        // connection is closed.
                        if(objCommand != null)
                        objCommand.Cancel();
                        if(objSourceConnection.State == ConnectionState.Open)
                            objSourceConnection.Close();
                    }
                }
                // Close releases the destination connection that SqlBulkCopy opened from the
                // connection string.
                objSqlBulkCopy.Close();
            }
        }
        /// <summary>
        /// Copies by running one INSERT ... SELECT on the destination server, so the source query
        /// must be valid there; the source's server and login fields are not used.
        /// </summary>
        public void DirectCopyFrom(SourceInfo sourceInfo)
        {
            SqlConnectionStringBuilder objSqlConnectionStringBuilder;
            SqlConnection objConnection;
            SqlCommand objCommand;
            // Brackets the database name and doubles any ] inside it; the table name and query are
            // appended unchanged, so for database Sales, table dbo.T and query SELECT * FROM X the
            // text is INSERT INTO [Sales].dbo.T followed by a line break and the query.
            string insertQuery = "INSERT INTO [" + this.m_destinationInfo.m_strDBName.Replace("]", "]]") + "]." + this.m_destinationInfo.m_strTableName + "\r\n" + sourceInfo.m_strQuery;

            objSqlConnectionStringBuilder = new SqlConnectionStringBuilder();
            objSqlConnectionStringBuilder.ConnectTimeout = this.m_iConnectTimeout;
            objSqlConnectionStringBuilder.DataSource = this.m_destinationInfo.m_strServerName;
            objSqlConnectionStringBuilder.IntegratedSecurity = this.m_destinationInfo.m_bWinAuth;
            if (!this.m_destinationInfo.m_bWinAuth)
            {
                objSqlConnectionStringBuilder.UserID = this.m_destinationInfo.m_strLoginName;
                objSqlConnectionStringBuilder.Password = this.m_destinationInfo.m_strLoginPwd;
            }
            objSqlConnectionStringBuilder.InitialCatalog = this.m_destinationInfo.m_strDBName;
            objConnection = null;
            try
            {
                objConnection = new SqlConnection(objSqlConnectionStringBuilder.ConnectionString);
            }
            catch (Exception)
            {
            }
            if (null != objConnection)
            {
                try
                {
                    // Open, command creation and execution share one try, so a failure at any step
                    // skips the rest and is not reported.
                    objConnection.Open();
                    objCommand = objConnection.CreateCommand();
                    objCommand.CommandText = insertQuery;
                    objCommand.CommandTimeout = 0;
                    objCommand.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Closing only an opened connection avoids acting on one whose Open failed.
                    if(objConnection.State == ConnectionState.Open)
                        objConnection.Close();
                }
            }
        }

        /// <summary>
        /// Appends content to the file only when the directory already exists; it never creates the
        /// directory, so with no directory nothing is written.
        /// </summary>
        private void WriteLog(string path, string fileName, string content)
        {
            
            if (Directory.Exists(path))
            {
                    // The lock object is static, so appends from every instance on any thread in
                    // the process are serialized and entries do not interleave.
                    Monitor.Enter(m_objLockLogFile);

                    try
                    {
                        // Checked again under the lock because the directory may have been removed
                        // between the first check and taking the lock.
                        if (Directory.Exists(path))
                        {
                            // The file name is joined with a backslash, so the path is expected
                            // without a trailing separator.
                            File.AppendAllText(path + @"\" + fileName, content);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(m_objLockLogFile);
                    }
                    
            }
        }
        /// <summary>
        /// Releasing resources happens only when called from Dispose(), never from a finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }
        /// <summary>
        /// Runs the disposing path and then tells the garbage collector not to call a finalizer for
        /// this instance.
        /// </summary>
        public void Dispose()
        {

            Dispose(true);

            GC.SuppressFinalize(this);
        }
    }
}
