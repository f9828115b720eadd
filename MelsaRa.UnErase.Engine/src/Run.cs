namespace MelsaRa.UnErase.Engine
{
    /// <summary>
    /// A stretch of Count clusters starting at cluster Start, holding the file's clusters from
    /// Vcn on. A resident run holds no clusters; its Start is the MFT record number.
    /// </summary>
    public class Run
    {
        public ulong Vcn { get; set; }
        public ulong Start { get; set; }
        public ulong Count { get; set; }
        public bool IsResident { get; set; }
        public bool IsSparse { get; set; }
        public bool IsCompressed { get; set; }
    }
}
