namespace MelsaRa.UnErase.Engine
{
    /// <summary>
    /// Names a scan leaves out of the file list. It starts empty; names are compared without
    /// regard to case.
    /// </summary>
    public class FileBlacklist
    {
        public HashSet<string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);

        public bool IsBlacklisted(string name) => Names.Contains(name);
    }
}
