/*
 * Checks each copy method of CSBCInterfaceRef against a local server from the shared fixture.
 * Every test makes its own empty table in Dst, runs one copy from Src.dbo.Source or from a missing
 * table, and compares the table with the fixture's Rows string. A successful copy must give the
 * three seeded rows, and a failing query or login must leave the table empty. The log file must
 * appear only once its folder exists.
 */
using System.Data.SqlClient;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

namespace NSSMOInterface.Tests
{
    /// <summary>
    /// Each copy job through CSBCInterfaceRef as the example calls it, then the failure paths that
    /// end quietly. One class, so the tests that touch the log folder run one at a time.
    /// </summary>
    public class CopyJobTests : IClassFixture<StandInFixture>
    {
        private const string m_strLogFolder = "C:\\lass_query_logO365";

        private const string m_strLogFile = "C:\\lass_query_logO365\\BulkCopyFrom.txt";

        /// <summary>
        /// One fixture instance, and so one server process and one seeded Src, is shared by all
        /// tests of this class.
        /// </summary>
        private StandInFixture m_objStandIn;

        public CopyJobTests(StandInFixture objStandIn)
        {
            this.m_objStandIn = objStandIn;
        }

        [Fact]
        public void BulkCopyFromOldCopiesEveryRow()
        {
            string strTable = this.m_objStandIn.NewTable();
            using (CSBCInterfaceRef objInterface = this.m_objStandIn.Interface(strTable, StandInFixture.m_strPassword))
            {
                objInterface.BulkCopyFrom_Old(this.m_objStandIn.Source("SELECT Id, Name, Score FROM Source", StandInFixture.m_strPassword));
            }
            Assert.Equal(StandInFixture.m_strRows, this.m_objStandIn.Rows(strTable));
        }

        [Fact]
        public void BulkCopyFromOnAThreadCopiesEveryRow()
        {
            string strTable = this.m_objStandIn.NewTable();
            using (CSBCInterfaceRef objInterface = this.m_objStandIn.Interface(strTable, StandInFixture.m_strPassword))
            {
                Thread objThread = new Thread(objInterface.BulkCopyFrom);
                // Thread.Start hands the source description to BulkCopyFrom as its object
                // argument, the same way the example runs it.
                objThread.Start(this.m_objStandIn.Source("SELECT Id, Name, Score FROM Source", StandInFixture.m_strPassword));
                objThread.Join();
            }
            Assert.Equal(StandInFixture.m_strRows, this.m_objStandIn.Rows(strTable));

            // With the pools cleared, a connection still open to the stand-in is one that the
            // copy left held.
            SqlConnection.ClearAllPools();
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), objConnection => this.m_objStandIn.m_strServerName == "127.0.0.1," + objConnection.RemoteEndPoint.Port && TcpState.Established == objConnection.State);
        }

        [Fact]
        public void DirectCopyFromCopiesEveryRow()
        {
            string strTable = this.m_objStandIn.NewTable();
            using (CSBCInterfaceRef objInterface = this.m_objStandIn.Interface(strTable, StandInFixture.m_strPassword))
            {
                // Unlike the bulk tests, the query names the table with database and schema.
                objInterface.DirectCopyFrom(this.m_objStandIn.Source("SELECT Id, Name, Score FROM [Src].dbo.Source", StandInFixture.m_strPassword));
            }
            Assert.Equal(StandInFixture.m_strRows, this.m_objStandIn.Rows(strTable));
        }

        [Fact]
        public void BulkCopyFromLogsAFailingQueryOnlyWhenTheLogFolderExists()
        {
            string strQuery = "SELECT Id, Name, Score FROM Missing";
            string strTable = this.m_objStandIn.NewTable();
            try
            {
                using (CSBCInterfaceRef objInterface = this.m_objStandIn.Interface(strTable, StandInFixture.m_strPassword))
                {
                    objInterface.BulkCopyFrom(this.m_objStandIn.Source(strQuery, StandInFixture.m_strPassword));
                    // The first failing call runs while the folder is absent and must leave no
                    // file; the second runs after the folder is made and must write one.
                    Assert.False(File.Exists(m_strLogFile));

                    Directory.CreateDirectory(m_strLogFolder);
                    objInterface.BulkCopyFrom(this.m_objStandIn.Source(strQuery, StandInFixture.m_strPassword));
                }
                string strLog = File.ReadAllText(m_strLogFile);
                Assert.Contains("failed in WriteToServer", strLog);
                Assert.Contains(strQuery, strLog);
                // Neither failing call may put rows into the table; Rows gives an empty string for
                // a table with no rows.
                Assert.Equal("", this.m_objStandIn.Rows(strTable));
            }
            finally
            {
                // File.Delete does not throw on a missing file, and the folder goes only after its
                // file, since Directory.Delete without recursion needs it empty.
                File.Delete(m_strLogFile);
                if (Directory.Exists(m_strLogFolder))
                {
                    Directory.Delete(m_strLogFolder);
                }
            }
        }

        /// <summary>
        /// The cases are a missing source table through each non-threaded method, and a wrong
        /// password that goes to both destination and source, so every login of the copy uses it.
        /// </summary>
        [Theory]
        [InlineData("BulkCopyFrom_Old", "SELECT Id, Name, Score FROM Missing", StandInFixture.m_strPassword)]
        [InlineData("DirectCopyFrom", "SELECT Id, Name, Score FROM [Src].dbo.Missing", StandInFixture.m_strPassword)]
        [InlineData("DirectCopyFrom", "SELECT Id, Name, Score FROM [Src].dbo.Source", "wrong")]
        public void FailingQueryOrLoginLeavesTheDestinationEmpty(string strMethod, string strQuery, string strPassword)
        {
            string strTable = this.m_objStandIn.NewTable();
            using (CSBCInterfaceRef objInterface = this.m_objStandIn.Interface(strTable, strPassword))
            {
                if ("BulkCopyFrom_Old" == strMethod)
                {
                    objInterface.BulkCopyFrom_Old(this.m_objStandIn.Source(strQuery, strPassword));
                }
                else
                {
                    objInterface.DirectCopyFrom(this.m_objStandIn.Source(strQuery, strPassword));
                }
            }
            // Rows reads with the fixture's own login, so this check works in the wrong-password
            // case too.
            Assert.Equal("", this.m_objStandIn.Rows(strTable));
        }
    }
}
