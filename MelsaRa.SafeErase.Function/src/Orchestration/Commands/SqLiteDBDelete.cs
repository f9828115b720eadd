using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands
{
    // This class removes entries from sqlite files
    internal static class SqLiteDBDelete
    {
        private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;

        /// <summary>
        /// ChangedState Eventhandler to inform subscribed subscribers about event.
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> ChangedState;

        /// <summary>
        /// Eventhandler to inform subscribed subscribers about event.
        /// </summary>
        internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

        // Execute script in all known SQL files
        public static void DoProcessing(bool analyzeOnly, BaseTask taskToDo)
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            // Cleared after the first places.sqlite or History file is wiped, so the report holds
            // that one entry and no more.
            bool insertIntoReport = true;

            if (taskToDo.SqLiteModifikationObjects != null)
            {
                foreach (XmlSqLiteToModifyObject xmlSqLiteToModifyObject in taskToDo.SqLiteModifikationObjects)
                {
                    if (File.Exists(xmlSqLiteToModifyObject.Path))
                    {
                        // The backup copy is written beside the source; after a modify run it
                        // replaces the wiped original.
                        string tempFileName = xmlSqLiteToModifyObject.Path + "_QUALERIO";
                        // In analyze mode the database opens read-only and the script is not run,
                        // but a backup copy is still made and wiped.
                        // Mode ReadWrite (like ReadOnly) fails if the file is missing, as FailIfMissing did.
                        // Without pooling, closing releases the file, which is then wiped and replaced.
                        using (SqliteConnection cnn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = xmlSqLiteToModifyObject.Path, Mode = analyzeOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, Pooling = false }.ToString()))
                        {
                            try
                            {
                                cnn.Open();
                                // The cookie scripts spare the cookies the user keeps through keep_cookie().
                                CookieKeepList.Register(cnn);

                                if (!analyzeOnly)
                                {
                                    // Deleted rows are overwritten in the pages, so the copy below keeps none of them.
                                    using (SqliteCommand secureDelete = new SqliteCommand("PRAGMA secure_delete = ON;", cnn))
                                        secureDelete.ExecuteNonQuery();
                                    SqliteCommand pcommand0 = new SqliteCommand(xmlSqLiteToModifyObject.Script, cnn);

                                    using (SqliteCommand command = pcommand0)
                                    {
                                        command.ExecuteNonQuery();
                                    }
                                }

                                using (SqliteConnection destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = tempFileName, Pooling = false }.ToString()))
                                {
                                    try
                                    {
                                        destination.Open();
                                        // The whole database is copied in one step, so the temp file
                                        // is a full copy of the possibly modified database.
                                        cnn.BackupDatabase(destination, destination.Database, cnn.Database);
                                    }
                                    finally
                                    {
                                        destination.Close();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (ChangedState != null)
                                {
                                    // A missing moz_favicons table is not shown as a database
                                    // error; both known wordings of that message are matched.
                                    if (!(ex.Message == "SQL logic error or missing database\r\nno such table: moz_favicons")
                                       &&
                                       !(ex.Message == "SQL logic error\r\nno such table: moz_favicons"))
                                    {
                                        ChangedState(null, new ExecutionEventArgs(taskToDo)
                                            {
                                                Status = Strings.DatabaseError,
                                                Result = false,
                                                ExecutionFinished = false
                                            });
                                    }
                                }

                                // Only the first wording is reported as deleted; the second
                                // wording matches neither branch, so nothing is reported for it.
                                if (ex.Message == "SQL logic error or missing database\r\nno such table: moz_favicons")
                                {
                                    // Only one of the two logstrings should apear. Sometimes the two "no such tables" appear even though there are no tables.
                                    // For example, firefox, with an emty History.sqlite file. Or with an emty places.sqlite file. Seams to appear randomly. So this works.
                                    if (insertIntoReport && (xmlSqLiteToModifyObject.Path.Contains("places.sqlite") || xmlSqLiteToModifyObject.Path.Contains("History")))
                                    {
                                        long dwItemSize = new FileInfo(xmlSqLiteToModifyObject.Path).Length;
                                        InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(xmlSqLiteToModifyObject.Path, dwItemSize, Strings.SecurelyDeleted);
                                        InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
                                    }
                                }
                                else if (ex.Message != "SQL logic error or missing database\r\nno such table: moz_favicons")
                                {
                                    // Only one of the two logstrings should apear. Sometimes the two "no such tables" appear even though there are no tables.
                                    // For example, firefox, with an emty History.sqlite file. Or with an emty places.sqlite file. Seams to appear randomly. So this works.
                                    if (insertIntoReport && xmlSqLiteToModifyObject.Path.Contains("places.sqlite"))
                                    {
                                        long dwItemSize = new FileInfo(xmlSqLiteToModifyObject.Path).Length;
                                        InsertItemsIntoReportEventArgs insertItemsIntoReportEventArgs = new InsertItemsIntoReportEventArgs(xmlSqLiteToModifyObject.Path, dwItemSize, Strings.DatabaseError);
                                        InsertItemsIntoReport?.Invoke(null, insertItemsIntoReportEventArgs);
                                    }
                                }

                                // After any failure this entry is skipped and the remaining database
                                // entries in the task are still processed.
                                continue;
                            }
                            finally
                            {
                                cnn.Close();
                            }

                            // We continue outside of the using statement, because we need to close and backup the db first.
                        }

                        // Runs only after the connections are closed by their using blocks, so the
                        // files are no longer held open when wiped or moved.
                        try
                        {
                            // Securedelete has its own exception handling. We need to register an event to get the results. Because we call SecureDeleteFile from the same place.
                            FileFoldersWiping.FileFoldersWipingChangedState += ChangedState;
                            // The following ensures that only non empty results are logged. Because we delete the browser history file more than once.
                            if (insertIntoReport && (xmlSqLiteToModifyObject.Path.Contains("places.sqlite") || xmlSqLiteToModifyObject.Path.Contains("History")))
                            {
                                FileFoldersWiping.InsertItemsIntoReport += InsertItemsIntoReport;
                            }

                            // Secure delete old sqlitefile
                            FileFoldersWiping.SecureDeleteFile(analyzeOnly ? tempFileName : xmlSqLiteToModifyObject.Path);
                            FileFoldersWiping.FileFoldersWipingChangedState -= ChangedState;
                            if (insertIntoReport && (xmlSqLiteToModifyObject.Path.Contains("places.sqlite") || xmlSqLiteToModifyObject.Path.Contains("History")))
                            {
                                FileFoldersWiping.InsertItemsIntoReport -= InsertItemsIntoReport;

                                // Only one file is needed for the report. Afterwards skip inserting into report
                                insertIntoReport = false;
                            }

                            // The move fails if the original still exists, so it relies on the
                            // wipe above having removed it.
                            if (!analyzeOnly)
                            {
                                // Rename our file to hold the changes for the sql file
                                System.IO.File.Move(tempFileName, xmlSqLiteToModifyObject.Path);
                            }
                        }
                        finally
                        {
                            // cleanup
                            if (System.IO.File.Exists(tempFileName) && System.IO.File.Exists(xmlSqLiteToModifyObject.Path))
                            {
                                FileFoldersWiping.FileFoldersWipingChangedState += ChangedState;
                                FileFoldersWiping.SecureDeleteFile(tempFileName);
                                FileFoldersWiping.FileFoldersWipingChangedState -= ChangedState;
                            }
                        }
                    }
                }
            }
        }
    }
}
