/*
 * Defines the four kinds a log entry can have, from Ok through Error.
 */
namespace MelsaRa.SafeErase.WinApp;

public enum LogEntryKind
{
    Ok,
    Info,
    Warning,
    Error
}
