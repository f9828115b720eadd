/*
 * Declares a parameterless callback delegate type that returns nothing.
 */
namespace MelsaRa.SafeErase.WinApp;

public delegate void ReadyEventHandler();
