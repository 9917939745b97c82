/*
 * Parses eight command-line arguments into a source and a destination description that share
 * server and login. It then runs one of three copy methods of CSBCInterfaceRef on them and returns
 * 0. When the arguments don't fit, it prints a usage line and returns 1. BulkCopyFrom takes an
 * object argument, so it runs on its own thread, and that thread is joined before the interface is
 * disposed.
 */
using System;
using System.Threading;

namespace NSSMOInterface
{
    /// <summary>
    /// Copies the rows of a source query into a destination table with the method that the first
    /// argument names. Source and destination are on the same server with the same SQL login.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            SourceInfo objSourceInfo;
            DestinationInfo objDestinationInfo;
            Thread objThread;
            string strMethods = "|BulkCopyFrom_Old|BulkCopyFrom|DirectCopyFrom|";

            // Wrapping the name in bars makes the check exact: "BulkCopyFrom" becomes
            // "|BulkCopyFrom|" and matches, while "Bulk" or an empty first argument becomes
            // "|Bulk|" or "||" and does not.
            if (8 != args.Length || !strMethods.Contains("|" + args[0] + "|"))
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <BulkCopyFrom_Old|BulkCopyFrom|DirectCopyFrom> <server> <login> <password> <sourceDB> <query> <destinationDB> <table>");
                return 1;
            }
            objSourceInfo = new SourceInfo();
            objSourceInfo.m_strServerName = args[1];
            objSourceInfo.m_bWinAuth = false;
            objSourceInfo.m_strLoginName = args[2];
            objSourceInfo.m_strLoginPwd = args[3];
            objSourceInfo.m_strDBName = args[4];
            objSourceInfo.m_strQuery = args[5];
            objDestinationInfo = new DestinationInfo();
            objDestinationInfo.m_strServerName = args[1];
            objDestinationInfo.m_bWinAuth = false;
            objDestinationInfo.m_strLoginName = args[2];
            objDestinationInfo.m_strLoginPwd = args[3];
            objDestinationInfo.m_strDBName = args[6];
            objDestinationInfo.m_strTableName = args[7];
            using (CSBCInterfaceRef objInterface = new CSBCInterfaceRef(objDestinationInfo, 15))
            {
                if ("BulkCopyFrom_Old" == args[0])
                {
                    objInterface.BulkCopyFrom_Old(objSourceInfo);
                }
                else if ("BulkCopyFrom" == args[0])
                {
                    // Join keeps the using block open until the thread ends; without it the
                    // interface could be disposed while the copy still runs.
                    objThread = new Thread(objInterface.BulkCopyFrom);
                    objThread.Start(objSourceInfo);
                    objThread.Join();
                }
                else
                {
                    objInterface.DirectCopyFrom(objSourceInfo);
                }
            }
            return 0;
        }
    }
}
