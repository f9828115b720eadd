using System.Text;

namespace MelsaRa.UnErase.Engine
{
    /// <summary>
    /// A file or folder found by a partition scan. The times are FILETIME values.
    /// </summary>
    public class FileInfo
    {
        public uint Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Level { get; set; }
        public FileInfo? Parent { get; set; }
        public List<FileInfo> Children { get; } = [];
        public ulong RecordNumber { get; set; }
        public ushort Sequence { get; set; }
        public ulong CreationTime { get; set; }
        public ulong LastAccessTime { get; set; }
        public ulong WriteTime { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsDeleted { get; set; }
        public ulong Size { get; set; }
        public ulong Clusters { get; set; }
        public List<Run> Runs { get; } = [];
        public bool RunsComplete { get; set; }
        public bool IsCompressed { get; set; }
        public bool IsEncrypted { get; set; }
        public bool Sparse { get; set; }
        public bool ReadOnly { get; set; }
        public bool Hidden { get; set; }
        public bool System { get; set; }
        public bool Archive { get; set; }
        public bool Temporary { get; set; }

        /// <summary>
        /// The path from the root, for example "\docs\a.txt"; without the name, the folder that
        /// holds the entry ("\docs"). The root itself ("\" on FAT, "." on NTFS) adds nothing.
        /// </summary>
        public string GetFullPath(bool includeName)
        {
            var path = new StringBuilder();
            for (FileInfo? entry = includeName ? this : Parent; entry != null; entry = entry.Parent)
            {
                if (entry.Parent == null && (entry.Name == "\\" || entry.Name == "."))
                    break;
                path.Insert(0, "\\" + entry.Name);
            }
            return path.Length == 0 ? "\\" : path.ToString();
        }
    }
}
