/*
 * Sends unhandled exceptions from the UI dispatcher, the app domain, unobserved tasks and service
 * failures to ErrorReport, then decides whether to show a message box and whether to shut down.
 * Install needs Application.Current to exist, because it hooks that object's dispatcher event. The
 * static flags on App stop a second dialog once one has been shown and hide all dialogs while a
 * power action is pending. In fortress mode most errors show a dialog only on their first
 * occurrence and the app keeps running; otherwise a UI or service error ends the app.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.Services;

public static class GlobalExceptionHandler
{
    private const int MaxStackLines = 12;
    /// <summary>
    /// This is how many times the same UI-thread error is tolerated in fortress mode before the app
    /// shuts down.
    /// </summary>
    private const int MaxDispatcherRepeats = 10;

    public static void Install()
    {
        ErrorReport.Initialize();
        ErrorReport.ReportWritten += ErrorReport_ReportWritten;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        Application.Current.DispatcherUnhandledException += Application_DispatcherUnhandledException;
    }

    public static void HandleServiceError(string data)
    {
        var fortressMode = SharedConfig.IsFortressMode;
        // The report is written before the checks below, so errors are still logged after a dialog
        // has been shown.
        var report = ErrorReport.Write(ErrorReport.GetLastExceptionOfCurrentThread(), "ServiceError (" + data + ")", !fortressMode, false);
        if (App.UnhandledErrorShown || App.IsPowerActionPending) return;

        if (fortressMode)
        {
            // BeginInvoke moves the dialog onto the UI thread, so this method can be called from
            // any thread.
            if (report.Occurrence == 1)
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => ShowError(report, GetOwner())));
        }
        else
        {
            // The flag is set before the dialog is posted, so a service error that arrives in the
            // meantime returns at the check above.
            App.UnhandledErrorShown = true;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                ShowAgentError(data + Environment.NewLine + Environment.NewLine + Describe(report));
                Application.Current.Shutdown();
            }));
        }
    }

    public static string AppendReportPath(string message, ErrorReportEventArgs report)
    {
        if (report.ReportPath is null) return message;

        return message + Environment.NewLine + Environment.NewLine + DescribeReportPath(report);
    }

    private static void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the error handled keeps WPF from ending the process, so the branches below
        // decide on shutdown themselves.
        e.Handled = true;

        if (App.IsPowerActionPending) return;

        var fortressMode = SharedConfig.IsFortressMode;
        var report = ErrorReport.Write(e.Exception, "UI thread", !fortressMode, false);

        if (App.UnhandledErrorShown) return;

        // If the ping throws, the service is assumed to be running, so only a definite false
        // result leads to "Service not available".
        var serviceRunning = true;
        try
        {
            serviceRunning = ServiceInterface.Ping();
        }
        catch
        {
        }

        if (!serviceRunning)
        {
            App.UnhandledErrorShown = true;
            ShowAgentError(AppendReportPath("Service not available", report));
            Application.Current.Shutdown();
        }
        else
        {
            // Fortress mode: occurrence 1 shows a dialog, occurrences 2–10 are silent, and
            // occurrence 11 shows a dialog and shuts down. Without fortress mode, the first error
            // shows a dialog and shuts down.
            var shutdown = !fortressMode || report.Occurrence > MaxDispatcherRepeats;

            if (report.Occurrence == 1 || shutdown)
                ShowError(report, GetOwner());

            if (shutdown)
            {
                App.UnhandledErrorShown = true;
                Application.Current.Shutdown();
            }
        }
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // The dialog has no owner because this event can be raised on any thread. It also ignores
        // UnhandledErrorShown.
        var report = ErrorReport.Write(e.ExceptionObject as Exception, "Unhandled exception, process terminates", true, false);

        if (App.IsPowerActionPending) return;

        ShowError(report, null);
    }

    private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        ErrorReport.Write(e.Exception, "Unobserved task exception", false, true);
        // The exception is only logged; marking it observed stops the runtime from treating it as
        // unhandled.
        e.SetObserved();
    }

    private static void ErrorReport_ReportWritten(object sender, ErrorReportEventArgs e)
    {
        // In fortress mode, each report on its first occurrence gets a dialog at Background
        // priority, whatever its source.
        if (!SharedConfig.IsFortressMode || e.Occurrence != 1 || App.IsPowerActionPending) return;

        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new Action(() => ShowError(e, GetOwner())));
    }

    private static void ShowError(ErrorReportEventArgs report, Window owner)
    {
        try
        {
            // Argument 0 is the full description and argument 1 is the HResult, which is 0 when
            // the report has no exception. Any exception from building or showing the dialog is
            // swallowed, so the handler cannot raise a new error.
            var message = string.Format(Strings.Main_UnhandledException, Describe(report),
                report.Exception?.HResult ?? 0);
            var caption = "ALRITRA SafeErase " + GetVersion();

            if (owner is not null)
                MessageBox.Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
        }
    }

    private static void ShowAgentError(string details)
    {
        try
        {
            var message = string.Format(Strings.AgentError, "ALRITRA SafeErase", details);
            var owner = GetOwner();

            if (owner is not null)
                MessageBox.Show(owner, message, string.Format(Strings.AgentErrorTitle, "ALRITRA SafeErase"));
            else
                MessageBox.Show(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The result is the exception type and message, the context in parentheses, up to 12 stack
    /// lines and up to three inner exceptions, followed by a blank line and the report path.
    /// Without an exception, it is just the context and the path.
    /// </summary>
    private static string Describe(ErrorReportEventArgs report)
    {
        var text = new StringBuilder();

        if (report.Exception is null)
        {
            text.AppendLine(report.Context);
        }
        else
        {
            text.AppendLine($"{report.Exception.GetType().FullName}: {report.Exception.Message}");
            text.AppendLine($"({report.Context})");

            foreach (var line in (report.Exception.StackTrace ?? string.Empty).Split('\n').Take(MaxStackLines))
                text.AppendLine(line.TrimEnd());

            var inner = report.Exception.InnerException;
            for (int i = 0; inner is not null && i < 3; i++, inner = inner.InnerException)
                text.AppendLine($"---> {inner.GetType().FullName}: {inner.Message}");
        }

        text.AppendLine();
        text.Append(DescribeReportPath(report));
        return text.ToString();
    }

    private static string DescribeReportPath(ErrorReportEventArgs report)
    {
        if (report.ReportPath is null) return "(no error report written)";

        // A path on storage that is cleared on restart gets a warning suffix.
        return ErrorReport.ReportSurvivesRestart
            ? report.ReportPath
            : report.ReportPath + " (RAM disk, lost on restart)";
    }

    private static Window GetOwner()
    {
        try
        {
            var main = Application.Current?.MainWindow;
            // The main window is used as owner only when it is loaded and belongs to the calling
            // thread, because an owner from another thread would throw.
            return main is not null && main.IsLoaded && main.CheckAccess() ? main : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns an empty string if the product version cannot be read, so the caption still builds.
    /// </summary>
    private static string GetVersion()
    {
        try
        {
            return Shared.Lib.Base.Config.Product.VersionStringComplete;
        }
        catch
        {
            return string.Empty;
        }
    }
}
