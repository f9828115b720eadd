using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Isam.Esent.Interop;

namespace MelsaRa.SafeErase.Function.Browser.WebCache
{
    public class ESENTHelper
    {
        /// <summary>
        /// Returns 0 on success or when the file is missing. Returns esentutl's exit code if it is
        /// non-zero, and 1 on timeout or exception. Removes every table whose name contains
        /// toDelete, matched ordinally and case-sensitively. An empty toDelete matches all tables.
        /// </summary>
        public static int DeleteTablesFromDB(string filePath, string toDelete, ServiceInterface._LogFunc logFunc)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    logFunc("File does not exist " + filePath);
                    return 0;
                }

                logFunc("Folderpath to DB is " + filePath);

                // repair the database with esentutl
                var myFileInfoArgs = " " +
                    $"/p" + $" " +
                    $"\"{filePath}\"" + $" " +
                    $"/o";

                var psy = new ProcessStartInfo("esentutl.exe", myFileInfoArgs)
                {
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                };

                logFunc("myinfo is" + psy.Arguments);

                var process = Process.Start(psy);
                // 20 seconds is 20,000 ms. On timeout the process is left running.
                if (!process.WaitForExit((int)TimeSpan.FromSeconds(20).TotalMilliseconds))
                {
                    logFunc("waiting for " + process.ProcessName + " timed out. Not able to delete webcachev01");
                    return 1;
                }
                else if (process.ExitCode != 0)
                {
                    logFunc("esenutl.exe ended DB repair with Exitcode " + process.ExitCode);
                    return process.ExitCode;
                }

                logFunc("esenutl.exe ended DB repair with Exitcode " + process.ExitCode);

                // The page size is a global ESENT parameter. It has to match the file and be set
                // before the instance is created, or attaching fails.
                Api.JetGetDatabaseFileInfo(filePath, out int dbPageSize, JET_DbInfo.PageSize);
                Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil, JET_param.DatabasePageSize, dbPageSize, null);

                var instance = JET_INSTANCE.Nil;
                Api.JetCreateInstance(out instance, "instance");
                Api.JetInit(ref instance);

                var session = JET_SESID.Nil;
                Api.JetBeginSession(instance, out session, null, null);

                Api.JetAttachDatabase(session, filePath, AttachDatabaseGrbit.None);
                var dbid = JET_DBID.Nil;
                Api.JetOpenDatabase(session, filePath, null, out dbid, OpenDatabaseGrbit.Exclusive);
                logFunc("successfully opened DB");

                var tableNames = Api.GetTableNames(session, dbid);

                // All deletions share one transaction. LazyFlush returns before the log is
                // flushed, and JetTerm then shuts the instance down.
                Api.JetBeginTransaction(session);

                foreach (var tableName in tableNames)
                {
                    if (tableName.Contains(toDelete))
                    {
                        Api.JetDeleteTable(session, dbid, tableName);
                        logFunc("Delete Table " + tableName);
                    }
                }


                Api.JetCommitTransaction(session, CommitTransactionGrbit.LazyFlush);
                logFunc("successfully committed Transaction");
                Api.JetEndSession(session, EndSessionGrbit.None);
                Api.JetTerm(instance);
                logFunc("Editing DB ended successfully");
                return 0;
            }
            catch (Exception e)
            {
                logFunc(e.Message);
                return 1;
            }

        }
    }
}
