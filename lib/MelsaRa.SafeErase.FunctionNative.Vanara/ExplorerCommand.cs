using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MelsaRa.SafeErase.FunctionNative.Vanara;

/// <summary>
/// Shell32 IExplorerCommand: one entry of an Explorer context menu. Methods in vtable order.
/// </summary>
[ComImport]
[Guid("a08ce4d0-fa25-44ab-b57c-c7b1c323e0b9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IExplorerCommand
{
    [PreserveSig]
    uint GetTitle(IShellItemArray psiItemArray, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);

    [PreserveSig]
    uint GetIcon(IShellItemArray psiItemArray, [MarshalAs(UnmanagedType.LPWStr)] out string ppszIcon);

    [PreserveSig]
    uint GetToolTip(IShellItemArray psiItemArray, [MarshalAs(UnmanagedType.LPWStr)] out string ppszInfotip);

    [PreserveSig]
    uint GetCanonicalName(out Guid pguidCommandName);

    [PreserveSig]
    uint GetState(IShellItemArray psiItemArray, [MarshalAs(UnmanagedType.Bool)] bool fOkToBeSlow, out EXPCMDSTATE pCmdState);

    [PreserveSig]
    uint Invoke(IShellItemArray psiItemArray, IBindCtx pbc);

    [PreserveSig]
    uint GetFlags(out EXPCMDFLAGS pFlags);

    [PreserveSig]
    uint EnumSubCommands(out IEnumExplorerCommand ppEnum);
}

/// <summary>
/// Shell32 IEnumExplorerCommand: the sub-commands of an entry that has ECF_HASSUBCOMMANDS.
/// </summary>
[ComImport]
[Guid("a88826f8-186f-4987-aade-ea0cef8fbfe8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IEnumExplorerCommand
{
    [PreserveSig]
    uint Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Interface, SizeParamIndex = 0)] IExplorerCommand[] pUICommand, out uint pceltFetched);

    [PreserveSig]
    uint Skip(uint celt);

    void Reset();

    IEnumExplorerCommand Clone();
}

/// <summary>
/// EXPCMDSTATE: what GetState reports for an entry.
/// </summary>
[Flags]
public enum EXPCMDSTATE : uint
{
    ECS_ENABLED = 0x0,
    ECS_HIDDEN = 0x2,
}

/// <summary>
/// EXPCMDFLAGS: what GetFlags reports for an entry.
/// </summary>
[Flags]
public enum EXPCMDFLAGS : uint
{
    ECF_DEFAULT = 0x0,
    ECF_HASSUBCOMMANDS = 0x1,
}
