namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>What a start from Explorer's context menu asks for.</summary>
public enum ContextMenuFunction
{
    /// <summary>No context-menu start: the full window.</summary>
    None,

    /// <summary>Erase the files and folders given with /FILE.</summary>
    Files,

    /// <summary>Empty the recycle bin securely (/EMPTYREC).</summary>
    RecycleBin,
}

/// <summary>
/// Reads a context-menu start (Explorer command, Shredder) from the raw command line, index 0
/// being the executable: /SILENT /FILE, or /EMPTYREC.
/// </summary>
public static class ContextMenuStart
{
    /// <summary>
    /// The function asked for; None for a normal start, and always None in the locked modes
    /// (Fortress mode, BlueCon), which show only the full window.
    /// </summary>
    public static ContextMenuFunction Determine(IReadOnlyList<string> commandLineArgs, bool lockedMode)
    {
        if (lockedMode)
            return ContextMenuFunction.None;

        CommandLineParseResult result = CommandLineInitializer.ParseArguments([.. commandLineArgs]);
        if (!result.Success)
            return ContextMenuFunction.None;
        if (result.WipeRecycler)
            return ContextMenuFunction.RecycleBin;
        return result.IsSilentMode && result.FileShredder ? ContextMenuFunction.Files : ContextMenuFunction.None;
    }

    /// <summary>
    /// The paths given with /FILE (or in the list file it names) that may be erased, as the command
    /// line's own task takes them (no drive roots, device paths or protected locations); empty when none.
    /// </summary>
    public static IReadOnlyList<string> FilePaths(IReadOnlyList<string> commandLineArgs)
    {
        CommandLineParseResult result = CommandLineInitializer.ParseArguments([.. commandLineArgs]);
        return result.Success ? result.FilePaths.Where(CommandLinePaths.IsUsable).ToArray() : [];
    }
}
