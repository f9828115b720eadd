/*
 * For each SQLite database listed on the task, it copies the database into a sibling file with the
 * SQLite backup API, securely wipes one of the two files, and, when not only analysing, moves the
 * copy back to the original path. In write mode the task's script runs before the copy, so the
 * file that remains holds the changed content and the old file's bytes have been wiped. Progress
 * goes out through ChangedState, and results for some databases go into the report through
 * InsertItemsIntoReport. These handlers are passed on to FileFoldersWiping only for the duration
 * of each wipe.
 */
using FunctionCore;
using Microsoft.Data.Sqlite;

using MelsaRa.SafeErase.FunctionNative;
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace QUALERIO.Function.Engine.Commands
{
    /// <summary>
    /// Class sqlitedbdelete.
    /// </summary>
    internal static class SqLiteDBDelete
    {
        private static readonly CultureInfo CurrentCulture = new CultureInfo(SettingsClass.Language);

        /// <summary>
        /// Occurs when [changed state].
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> ChangedState;

        /// <summary>
        /// Occurs when [insert items into report].
        /// </summary>
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        /// <summary>
        /// Does the processing.
        /// </summary>
        /// <param name="engineMethod">The engine method.</param>
        /// <param name="analyzeOnly">if set to <c>true</c> [analyze only].</param>        
        /// <param name="taskToDo">The task to do.</param>
        public static void DoProcessing(NativeMethods.ESafeEraseMethode engineMethod, bool analyzeOnly, BaseTask taskToDo)
        {
            // Sets the configured UI culture, so the Strings texts sent in the events follow the
            // configured language.
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            // Stays true until the first places.sqlite or History database has been wiped;
            // afterwards only History paths add report entries.
            var isFirstDB = true;
            foreach (var mof in taskToDo.SqLiteModifikationObjects)
            {
                if (!File.Exists(mof.Path))
                    continue;

                // The temporary copy sits next to the database, e.g. "places.sqlite" gives
                // "places.sqlite_QUALERIO".
                var newpath = mof.Path + "_QUALERIO";                

                // ReSharper disable once AssignNullToNotNullAttribute
                using (var cmd = new SqliteConnection($"Data Source={mof.Path};Mode={(analyzeOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite)}"))
                {
                    try
                    {
                        cmd.Open();

                        // The script only runs in write mode; when only analysing, the connection
                        // is read-only and the database is copied unchanged.
                        if (!analyzeOnly)
                        {
                            using (var tcmd = new SqliteCommand(mof.Script, cmd))
                            {
                                tcmd.ExecuteNonQuery();
                            }
                        }
                        using (var target = new SqliteConnection($"Data Source={newpath};"))
                        {
                            try
                            {
                                target.Open();
                                // Copies the whole database, including the script's changes, into
                                // the temporary file.
                                cmd.BackupDatabase(target, cmd.Database, target.Database);
                            }
                            finally
                            {
                                target.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A missing moz_favicons table, in either message form, raises no error
                        // event.
                        if (ChangedState != null && (ex.Message != "SQL logic error or missing database\r\nno such table: moz_favicons" && ex.Message != "SQL logic error\r\nno such table: moz_favicons"))
                            ChangedState(null, new ExecutionEventArgs(taskToDo) { Status = Strings.DatabaseError, Result = false, ExecutionFinished = false });

                        // The report check matches only the longer moz_favicons message; the
                        // shorter form takes this error branch.
                        if (ex.Message != "SQL logic error or missing database\r\nno such table: moz_favicons")
                        {
                            if ((isFirstDB) && (mof.Path.Contains("places.sqlite")))
                            {
                                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(mof.Path, new FileInfo(mof.Path).Length, DateTime.Now, Strings.DatabaseError, false));
                            }
                        }
                        else
                        {
                            // For the missing-favicons case, qualifying databases are reported as
                            // securely deleted even though the database was skipped.
                            if (((isFirstDB) && (mof.Path.Contains("places.sqlite"))) || (mof.Path.Contains("History")))
                            {
                                InsertItemsIntoReport(null, new InsertItemsIntoReportEventArgs(mof.Path, new FileInfo(mof.Path).Length, DateTime.Now, Strings.SecurelyDeleted, false));
                            }
                        }

                        // After any failure this database is skipped and the ones after it are still
                        // processed.
                        continue;
                    }
                    finally
                    {
                        cmd.Close();
                    }
                }
                try
                {
                    // The handler is added just for this wipe and removed afterwards, so handlers
                    // don't pile up across the loop.
                    FileFoldersWiping.FileFoldersWipingChangedState += ChangedState;

                    if (((isFirstDB) && (mof.Path.Contains("places.sqlite"))) || (mof.Path.Contains("History")))
                    {
                        FileFoldersWiping.InsertItemsIntoReport += InsertItemsIntoReport;
                    }
                    // In write mode the original is wiped and the copy later replaces it; when
                    // only analysing, only the temporary copy is wiped.
                    FileFoldersWiping.SecureDeleteFile(!analyzeOnly ? mof.Path : newpath);
                    FileFoldersWiping.FileFoldersWipingChangedState -= ChangedState;

                    if (((isFirstDB) && (mof.Path.Contains("places.sqlite"))) || (mof.Path.Contains("History")))
                    {
                        FileFoldersWiping.InsertItemsIntoReport -= InsertItemsIntoReport;
                        isFirstDB = false;
                    }
                    if (!analyzeOnly)
                    {
                        // Puts the modified copy in place of the wiped original.
                        File.Move(newpath, mof.Path);
                    }
                }
                finally
                {
                    // A copy that still exists beside the original, for instance because the move
                    // did not run, is wiped so it does not remain on disk.
                    if (File.Exists(newpath) && File.Exists(mof.Path))
                    {
                        FileFoldersWiping.FileFoldersWipingChangedState += ChangedState;
                        FileFoldersWiping.SecureDeleteFile(newpath);
                        FileFoldersWiping.FileFoldersWipingChangedState -= ChangedState;
                    }
                }
            }
        }
    }
}
