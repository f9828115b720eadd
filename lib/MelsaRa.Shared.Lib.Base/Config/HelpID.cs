namespace MelsaRa.Shared.Lib.Base.Config;

/// <summary>Context help topics (1xx help and about, 2xx pages and dialogs).</summary>
public enum HelpID
{
    SafeErase_Help = 100,
}
