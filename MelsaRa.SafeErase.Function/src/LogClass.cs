/*
 * Writes timestamped audit lines to a per-day log file through a Trace listener, but only while
 * LogGui is true. The public WriteToLog tags every message as Aud and hands it to the private
 * overload. That overload adds the name of the method that called the public one and writes
 * through the nested TraceLog listener, which is created on first use. LogDirectory must be set
 * before the first write that passes the LogGui check, because the listener reads it only once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MelsaRa.SafeErase.Function
{
    public static class LogClass
    {
        public static bool LogGui;

        public static string LogDirectory;

        public static void WriteToLog(string message)
        {
            WriteToLog(LogEventType.Aud, message);
        }

        private static void WriteToLog(LogEventType eventType, string message)
        {
            try
            {
                // Returning here means TraceLog is never touched, so the log directory and file
                // are not created while LogGui is false.
                if (!LogGui)
                {
                    return;
                }
                var stackTrace = new StackTrace();

                var caller = string.Empty;
                // take the caller function of caller function
                if (stackTrace.FrameCount > 2)
                {
                    // Frame 0 is this method and frame 1 is the public WriteToLog, so frame 2 is
                    // the method that asked for the log line.
                    caller = stackTrace.GetFrame(2).GetMethod().Name;
                }
                var logMessage = string.Format("{0} {1} {2}: {3}", DateTime.Now, eventType, caller, message);

                TraceLog.TextWriter.WriteLine(logMessage);
                TraceLog.TextWriter.Flush();

            }
            catch
            {
            }
        }



        private static class TraceLog
        {
            /// <summary>
            /// Runs on first access to TraceLog and reads LogDirectory only then. If LogDirectory
            /// is null at that point, CreateDirectory throws, the type initializer fails, and every
            /// later write ends in the empty catch.
            /// </summary>
            internal static TextWriterTraceListener TextWriter = InitTextWriter("Contoso SafeErase");

            private static TextWriterTraceListener InitTextWriter(string _product)
            {
                var dir = LogDirectory;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // The date is fixed when the listener is created, so a process that runs past
                // midnight keeps writing to the first day's file.
                var gui = _product + $"_GUI_{DateTime.Today:yyyy-MM-dd}.log";
                TextWriter = new TextWriterTraceListener(Path.Combine(dir, gui));

                // Registering the listener with Trace.Listeners also sends any other Trace output
                // in the process to this file.
                Trace.Listeners.Add(TextWriter);
                return TextWriter;
            }
        }

        private enum LogEventType
        {
            Aud,
            Warn,
            Err,
            Crit,
        }
    }
}
