using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MelsaRa.SafeErase.FunctionNative.Vanara;

/// <summary>
/// Shell32 IShellItemArray: the items an Explorer command is invoked on. The first four methods
/// are declared only to keep the vtable order; EnumItems, which follows GetItemAt, is left out.
/// </summary>
[ComImport]
[Guid("b63ea76d-1f85-456f-a19c-48159efa858b")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellItemArray
{
    [PreserveSig]
    uint BindToHandler(IBindCtx pbc, in Guid bhid, in Guid riid, out IntPtr ppvOut);

    [PreserveSig]
    uint GetPropertyStore(int flags, in Guid riid, out IntPtr ppv);

    [PreserveSig]
    uint GetPropertyDescriptionList(IntPtr keyType, in Guid riid, out IntPtr ppv);

    [PreserveSig]
    uint GetAttributes(int AttribFlags, SFGAO sfgaoMask, out SFGAO psfgaoAttribs);

    uint GetCount();

    IShellItem GetItemAt(uint dwIndex);
}

/// <summary>
/// Shell32 IShellItem: one selected item. BindToHandler and GetParent are declared only to keep
/// the vtable order; Compare, which follows GetAttributes, is left out.
/// </summary>
[ComImport]
[Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellItem
{
    [PreserveSig]
    uint BindToHandler(IBindCtx pbc, in Guid bhid, in Guid riid, out IntPtr ppv);

    [PreserveSig]
    uint GetParent(out IShellItem ppsi);

    [return: MarshalAs(UnmanagedType.LPWStr)]
    string GetDisplayName(SIGDN sigdnName);

    /// <summary>
    /// S_FALSE (not every attribute of the mask is set) is a success, so it does not throw.
    /// </summary>
    SFGAO GetAttributes(SFGAO sfgaoMask);
}

/// <summary>
/// SFGAO: shell item attributes.
/// </summary>
[Flags]
public enum SFGAO : uint
{
    SFGAO_STORAGE = 0x00000008,
    SFGAO_STREAM = 0x00400000,
    SFGAO_FOLDER = 0x20000000,
}

/// <summary>
/// SIGDN: the form of name IShellItem.GetDisplayName gives.
/// </summary>
public enum SIGDN : uint
{
    SIGDN_FILESYSPATH = 0x80058000,
}
