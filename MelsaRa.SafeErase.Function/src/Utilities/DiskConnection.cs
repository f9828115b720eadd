namespace MelsaRa.SafeErase.Function.Utilities
{
    ///<summary>How a physical disk is connected (see DiskClassification).</summary>
    public enum DiskConnection
    {
        Internal,
        External,
        Usb,
        MemoryCard,
        Network,
        Virtual
    }
}
