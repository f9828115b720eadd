using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>What the recycle bins of all drives hold, as Explorer counts it (SHQueryRecycleBin).</summary>
public static class RecycleBinInfo
{
    /// <summary>The number of items and their size in bytes; null when Windows cannot tell.</summary>
    public static (long Count, long Size)? Query()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        return SHQueryRecycleBin(null, ref info) == 0 ? (info.i64NumItems, info.i64Size) : null;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);
}
