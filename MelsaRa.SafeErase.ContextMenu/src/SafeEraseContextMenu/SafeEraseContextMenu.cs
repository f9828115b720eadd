/*
 * Adds a SafeErase entry with a cascading submenu to Explorer's context menu, as a COM-visible
 * explorer command. Registration writes the class GUID under a verb key for all files, so Explorer
 * loads SafeEraseExplorerCommand. Because that command reports ECF_HASSUBCOMMANDS, Explorer asks
 * it for an enumerator and gets a fresh one holding a SecureDeleteCommand. Each command's GetState
 * classifies the selection through FileObject and hides the entry when no item is a drive, folder
 * or file stream. Invoking the subcommand launches the SafeErase executable beside this assembly,
 * with the selected paths quoted and joined by '|'.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using MelsaRa.SafeErase.ContextMenu;
using MelsaRa.SafeErase.FunctionNative.Vanara;

namespace SafeEraseContextMenu;

/// <summary>
/// RegisterFileVerb writes this GUID into the registry as the handler class.
/// </summary>
[ComVisible(true)]
[Guid("F384A838-ED87-4555-A913-79EC25369409")]
public class SafeEraseExplorerCommand : IExplorerCommand
{
    /// <summary>
    /// Methods return HRESULTs as unsigned values; S_FALSE is a success code meaning nothing was
    /// done.
    /// </summary>
    private const uint S_OK = 0;
    private const uint S_FALSE = 1;
    // The classic verb for all files that names this command (the settings page reads it).
    private const string FileVerbKey = @"SOFTWARE\Classes\*\shell\VelmeLio";

    private FileObject.FileObjectType? FileObjectType = null;

    /// <summary>Run by the COM host under regsvr32: the file verb Explorer loads this command for.</summary>
    [ComRegisterFunction]
    public static void RegisterFileVerb(Type type)
    {
        // CreateSubKey opens the key if it already exists, so registering twice just overwrites
        // the value; creating it under HKLM without administrative rights throws.
        using var verb = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(FileVerbKey);
        // The "B" format writes the GUID wrapped in braces, e.g.
        // {F384A838-ED87-4555-A913-79EC25369409}.
        verb.SetValue("ExplorerCommandHandler", type.GUID.ToString("B"));
    }

    /// <summary>Run by the COM host under regsvr32 /u: removes the file verb.</summary>
    [ComUnregisterFunction]
    public static void UnregisterFileVerb(Type type) => Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(FileVerbKey, throwOnMissingSubKey: false);

    public uint GetTitle(IShellItemArray psiItemArray, out string ppszName)
    {
        ppszName = "Contoso SafeErase";
        return S_OK;
    }

    public uint GetIcon(IShellItemArray psiItemArray, out string ppszIcon)
    {
        // The icon file is looked up next to this assembly; a missing directory name falls back to
        // an empty string, leaving a bare file name.
        string location = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location)?.DirectoryName ?? "";
        string file = Path.Combine(location, "OOSafeErase.EXE");
        // The text after the comma follows the shell's "path,index" icon form, where a negative
        // index picks the icon by resource ID rather than by position.
        ppszIcon = file + ",-32512";
        return S_OK;
    }

    public uint GetToolTip(IShellItemArray psiItemArray, out string ppszInfotip)
    {
        ppszInfotip = "";
        return S_OK;
    }

    public uint GetCanonicalName(out Guid pguidCommandName)
    {
        pguidCommandName = new Guid("F384A838-ED87-4555-A913-79EC25369409");
        return S_OK;
    }

    public uint GetState(IShellItemArray psiItemArray, bool fOkToBeSlow, out EXPCMDSTATE pCmdState)
    {
        // Unknown results when the array is null or unreadable, or when no item has storage,
        // folder or stream attributes; the entry is then hidden.
        FileObjectType = FileObject.GetFileObjectType(psiItemArray);
        pCmdState = FileObjectType != FileObject.FileObjectType.Unknown
            ? EXPCMDSTATE.ECS_ENABLED
            : EXPCMDSTATE.ECS_HIDDEN;
        return S_OK;
    }

    /// <summary>
    /// Returns success without acting; the erase work runs in the subcommand's Invoke.
    /// </summary>
    public uint Invoke(IShellItemArray psiItemArray, IBindCtx pbc)
    {          
        return S_OK;
    }

    public uint GetFlags(out EXPCMDFLAGS pFlags)
    {
        // ECF_HASSUBCOMMANDS makes Explorer show this entry as a submenu and call EnumSubCommands
        // to fill it.
        pFlags = EXPCMDFLAGS.ECF_HASSUBCOMMANDS;
        return S_OK;
    }

    public uint EnumSubCommands(out IEnumExplorerCommand ppEnum)
    {
        // A new list and enumerator are built on each call, so every enumeration starts at the
        // first subcommand.
        var subCommands = new System.Collections.Generic.List<IExplorerCommand>();       
        subCommands.Add(new SecureDeleteCommand());
        ppEnum = new ExplorerCommandEnumerator(subCommands);
        return S_OK;
    }
}

/// <summary>
/// Submenu entry that passes the selected file-system paths to the SafeErase executable in silent
/// mode.
/// </summary>
public class SecureDeleteCommand : IExplorerCommand
{
    private const uint S_OK = 0;
    private const uint S_FALSE = 1;

    public uint GetTitle(IShellItemArray psiItemArray, out string ppszName)
    {
        // The title comes from the resource strings, so it follows the UI culture.
        ppszName = MelsaRa.SafeErase.Resources.Properties.Strings.SafeEraseContextMenuTitle;
        return S_OK;
    }

    public uint GetIcon(IShellItemArray psiItemArray, out string ppszIcon)
    {
        string location = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location)?.DirectoryName ?? "";
        string file = Path.Combine(location, "OOSafeErase.EXE");
        ppszIcon = file + ",-32512";
        return S_OK;
    }

    public uint GetToolTip(IShellItemArray psiItemArray, out string ppszInfotip)
    {
        ppszInfotip = "";
        return S_OK;
    }

    public uint GetCanonicalName(out Guid pguidCommandName)
    {
        pguidCommandName = new Guid("F384A838-ED87-4555-A913-79EC25369409");
        return S_OK;
    }

    public uint GetState(IShellItemArray psiItemArray, bool fOkToBeSlow, out EXPCMDSTATE pCmdState)
    {
        // Uses the same rule as the parent entry: it shows only when the selection classifies as a
        // drive, folder or file.
        pCmdState = FileObject.GetFileObjectType(psiItemArray) != FileObject.FileObjectType.Unknown
            ? EXPCMDSTATE.ECS_ENABLED
            : EXPCMDSTATE.ECS_HIDDEN;
        return S_OK;
    }

    public uint Invoke(IShellItemArray psiItemArray, IBindCtx pbc)
    {
        string location = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location)?.DirectoryName ?? "";
        string file = Path.Combine(location, "OOSafeErase.EXE");       

        string paths = "";

        // GetCount is read again on each pass, and items are taken in selection order.
        for (int i = 0; i < psiItemArray.GetCount(); i++)
        {
            IShellItem item = psiItemArray.GetItemAt((uint)i);
            string filePath;
            try
            {
                // SIGDN_FILESYSPATH asks for a plain file-system path, which throws for virtual
                // items.
                filePath = item.GetDisplayName(SIGDN.SIGDN_FILESYSPATH);
            }
            catch (Exception)
            {
                // An item without a file-system path (This PC, a library) is skipped.
                continue;
            }
            // A trailing '\' (a drive root such as C:\) is doubled, or it would escape the closing
            // quote and join the next paths into one broken argument.
            filePath += new string('\\', filePath.Length - filePath.TrimEnd('\\').Length);
            // Each path is quoted and followed by '|'; for example, C:\ and D:\a b.txt build
            // "C:\\"|"D:\a b.txt"| before trimming.
            paths = paths + "\"" +filePath.ToString() + "\"" + "|";            
        }
        // Drops the final separator. If every item was skipped, paths stays empty and the program
        // still starts with nothing after /FILE.
        paths = paths.TrimEnd('|');

        // If the executable is missing, nothing starts and S_FALSE goes back to Explorer.
        if (file == null || !File.Exists(file))
        {
            return S_FALSE;
        }

        // Process.Start returns without waiting, so Explorer is not held while the erase runs.
        Process.Start(file, "/SILENT /FILE " + paths);
        return S_OK;
    }
    public uint GetFlags(out EXPCMDFLAGS pFlags)
    {
        // ECF_DEFAULT marks a plain command with no submenu.
        pFlags = EXPCMDFLAGS.ECF_DEFAULT;
        return S_OK;
    }

    public uint EnumSubCommands(out IEnumExplorerCommand ppEnum)
    {      
        // GetFlags reports no subcommands, so no enumerator is offered.
        ppEnum = null;
        return S_OK;
    }

   
}

/// <summary>
/// Submenu entry with the same visibility rule as SecureDeleteCommand, its title from the resource
/// strings and its icon taken from a shell32.dll resource.
/// </summary>
public class WipeFreeSpaceCommand : IExplorerCommand
{
    private const uint S_OK = 0;
    private const uint S_FALSE = 1;
    public uint GetTitle(IShellItemArray psiItemArray, out string ppszName)
    {
        ppszName = MelsaRa.SafeErase.Resources.Properties.Strings.FreeSpaceWipingTaskName;
        return S_OK;
    }

    public uint GetIcon(IShellItemArray psiItemArray, out string ppszIcon)
    {
        ppszIcon = "shell32.dll,-249";
        return S_OK;    
    }

    public uint GetToolTip(IShellItemArray psiItemArray, out string ppszInfotip)
    {
        ppszInfotip = "SafeErase Tooltip";
        return S_OK;
    }

    public uint GetCanonicalName(out Guid pguidCommandName)
    {
        pguidCommandName = new Guid("F384A838-ED87-4555-A913-79EC25369409");
        return S_OK;
    }

    public uint GetState(IShellItemArray psiItemArray, bool fOkToBeSlow, out EXPCMDSTATE pCmdState)
    {
        pCmdState = FileObject.GetFileObjectType(psiItemArray) != FileObject.FileObjectType.Unknown
            ? EXPCMDSTATE.ECS_ENABLED
            : EXPCMDSTATE.ECS_HIDDEN;
        return S_OK;
    }

    public uint Invoke(IShellItemArray psiItemArray, IBindCtx pbc)
    {
        return S_OK;
    }

    public uint GetFlags(out EXPCMDFLAGS pFlags)
    {
        pFlags = EXPCMDFLAGS.ECF_DEFAULT;
        return S_OK;
    }

    public uint EnumSubCommands(out IEnumExplorerCommand ppEnum)
    {
        ppEnum = null;
        return S_OK;
    }
}
