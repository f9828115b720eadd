namespace MelsaRa.Shared.Lib.Base.Logging;

/// <summary>
/// Settings of an optional diagnostic log, as a settings page shows them.
/// </summary>
public interface ILogSettings
{
    bool HasDiagnosticLog { get; }
    bool DiagnosticLogEnabled { get; set; }
    string? DiagnosticLogLocation { get; }
}
