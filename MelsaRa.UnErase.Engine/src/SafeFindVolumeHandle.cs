using Microsoft.Win32.SafeHandles;

namespace MelsaRa.UnErase.Engine
{
    /// <summary>
    /// Search handle from FindFirstVolume, closed with FindVolumeClose.
    /// </summary>
    internal sealed class SafeFindVolumeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeFindVolumeHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle() => NativeMethods.FindVolumeClose(handle);
    }
}
