using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.UnErase.Engine
{
    /// <summary>
    /// What the file-system parsers share: the open device, sector and run reads, the file list,
    /// the blacklist, the deleted counts and reading, restoring and searching a found file.
    /// PartitionData.DeviceName is opened read-only: on Windows a volume path, otherwise any file
    /// holding the partition (a disk image). Sector n is read at Offset + n * BytesPerSector.
    /// </summary>
    public abstract class PartitionBase : IPartition
    {
        protected PartitionData _partitionData;
        protected List<FileInfo> _fileList = [];
        protected FileBlacklist _blacklist = new();
        protected ulong _deletedFileCount;
        protected ulong _deletedFolderCount;

        private SafeFileHandle? _device;

        protected PartitionBase(PartitionData partitionData)
        {
            _partitionData = partitionData;
            try
            {
                _device = OperatingSystem.IsWindows()
                    ? NativeMethods.CreateFile(partitionData.DeviceName, NativeMethods.GENERIC_READ,
                        NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE, IntPtr.Zero,
                        NativeMethods.OPEN_EXISTING, NativeMethods.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero)
                    : File.OpenHandle(partitionData.DeviceName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                // A device that cannot be opened fails every read; TestReadBootSector shows it.
                Console.Error.WriteLine($"Cannot open {partitionData.DeviceName}: {ex.Message}");
            }
        }

        public PartitionData PartitionInfo => _partitionData;

        public abstract FileSystemType FileSystemType { get; }

        public FileBlacklist Blacklist => _blacklist;

        public ulong DeletedFileCount => _deletedFileCount;

        public ulong DeletedFolderCount => _deletedFolderCount;

        public abstract bool Scan(ProgressCallback? progressCallback = null, bool deletedRecordsOnly = false, ConsiderFoundFileCallback? considerFoundFileCallback = null);

        public virtual List<FileInfo> GetFileList(bool fullInfo = false)
        {
            return _fileList;
        }

        /// <summary>
        /// Maps a cluster to its first sector; ulong.MaxValue when there is none. Without a
        /// reserved area (NTFS) cluster n starts at sector n * SectorsPerCluster.
        /// </summary>
        protected virtual ulong ClusterToSector(ulong cluster)
        {
            return cluster * _partitionData.SectorsPerCluster;
        }

        /// <summary>
        /// Reads count whole sectors from sector on into buffer at offset. False unless all of
        /// them were read.
        /// </summary>
        protected bool ReadSectors(ulong sector, ulong count, byte[] buffer, int offset = 0)
        {
            ulong bytes = count * _partitionData.BytesPerSector;
            if (_device == null || _device.IsInvalid || sector == ulong.MaxValue || offset < 0 ||
                bytes > (ulong)(buffer.Length - offset))
                return false;

            try
            {
                long position = (long)(_partitionData.Offset + sector * _partitionData.BytesPerSector);
                int done = 0;
                while (done < (int)bytes)
                {
                    int read = RandomAccess.Read(_device, buffer.AsSpan(offset + done, (int)bytes - done), position + done);
                    if (read <= 0)
                        return false;
                    done += read;
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Read of {count} sector(s) at {sector} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads clusterCount clusters of a run, after skipping clusterSkip of them, into buffer at
        /// bufferOffset. A sparse run reads as zeros.
        /// </summary>
        protected bool ReadRunData(Run run, byte[] buffer, ulong clusterSkip, ulong clusterCount, int bufferOffset = 0)
        {
            ulong clusterSize = (ulong)_partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
            if (run.IsResident || clusterSkip + clusterCount > run.Count ||
                clusterCount * clusterSize > (ulong)(buffer.Length - bufferOffset))
                return false;

            if (run.IsSparse)
            {
                Array.Clear(buffer, bufferOffset, (int)(clusterCount * clusterSize));
                return true;
            }

            return ReadSectors(ClusterToSector(run.Start + clusterSkip), clusterCount * _partitionData.SectorsPerCluster, buffer, bufferOffset);
        }

        /// <summary>
        /// Reads the file's bytes from fileByteIndex on into buffer, byteLength of them (0 = up to
        /// the end of the file), at most buffer.Length. Returns the count read; it stops at a part
        /// of the file that has no run.
        /// </summary>
        public virtual long ReadFile(FileInfo file, byte[] buffer, ulong fileByteIndex = 0, ulong byteLength = 0)
        {
            if (file == null || buffer == null || !file.RunsComplete || fileByteIndex >= file.Size)
                return 0;

            ulong end = file.Size;
            if (byteLength != 0 && byteLength < end - fileByteIndex)
                end = fileByteIndex + byteLength;
            if (end - fileByteIndex > (ulong)buffer.Length)
                end = fileByteIndex + (ulong)buffer.Length;

            ulong clusterSize = (ulong)_partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
            if (clusterSize == 0)
                return 0;

            long done = 0;
            ulong position = fileByteIndex;
            byte[] clusters = [];
            while (position < end)
            {
                ulong vcn = position / clusterSize;
                Run? run = file.Runs.Find(r => !r.IsResident && vcn >= r.Vcn && vcn < r.Vcn + r.Count);
                if (run == null)
                    break;

                ulong inCluster = position % clusterSize;
                ulong count = Math.Min(run.Vcn + run.Count - vcn, (end - position + inCluster + clusterSize - 1) / clusterSize);
                count = Math.Min(count, 256);
                if ((ulong)clusters.Length < count * clusterSize)
                    clusters = new byte[count * clusterSize];
                if (!ReadRunData(run, clusters, vcn - run.Vcn, count))
                    break;

                ulong length = Math.Min(count * clusterSize - inCluster, end - position);
                Array.Copy(clusters, (long)inCluster, buffer, done, (long)length);
                done += (long)length;
                position += length;
            }
            return done;
        }

        public virtual bool RestoreFile(FileInfo file, string targetDirectory, ProgressCallback? progressCallback = null)
        {
            return RestoreFile(file, targetDirectory, false, progressCallback);
        }

        /// <summary>
        /// Writes the file's bytes to targetDirectory under its name; with preserveStructure, below
        /// the folders that hold it on the partition. A folder is only created.
        /// </summary>
        public virtual bool RestoreFile(FileInfo file, string targetDirectory, bool preserveStructure, ProgressCallback? progressCallback = null)
        {
            try
            {
                string directory = targetDirectory;
                if (preserveStructure)
                {
                    foreach (string part in file.GetFullPath(false).Split('\\', StringSplitOptions.RemoveEmptyEntries))
                        directory = Path.Combine(directory, part);
                }
                string path = Path.Combine(directory, file.Name);

                if (file.IsDirectory)
                {
                    Directory.CreateDirectory(path);
                    return true;
                }

                Directory.CreateDirectory(directory);
                using var output = new FileStream(path, FileMode.Create, FileAccess.Write);
                byte[] buffer = new byte[1024 * 1024];
                ulong position = 0;
                while (position < file.Size)
                {
                    long read = ReadFile(file, buffer, position, (ulong)buffer.Length);
                    if (read <= 0)
                        return false;
                    output.Write(buffer, 0, (int)read);
                    position += (ulong)read;
                    if (progressCallback?.Invoke((byte)(position * 100 / file.Size)) == false)
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Restoring {file.Name} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Whether the file's bytes hold searchString, as ANSI/UTF-8 or as UTF-16 text.
        /// </summary>
        public virtual bool FindString(FileInfo file, string searchString, ProgressCallback? progressCallback = null)
        {
            if (string.IsNullOrEmpty(searchString) || file.Size == 0)
                return false;

            byte[][] patterns = [Encoding.UTF8.GetBytes(searchString), Encoding.Unicode.GetBytes(searchString)];
            int overlap = patterns[1].Length - 1;
            byte[] chunk = new byte[1024 * 1024];
            byte[] window = new byte[chunk.Length + overlap];
            ulong position = 0;
            int kept = 0;
            while (position < file.Size)
            {
                long read = ReadFile(file, chunk, position, (ulong)chunk.Length);
                if (read <= 0)
                    return false;
                // The tail of the previous chunk is kept in front, so a match across chunks is found.
                Array.Copy(chunk, 0, window, kept, read);
                int length = kept + (int)read;
                foreach (byte[] pattern in patterns)
                {
                    if (window.AsSpan(0, length).IndexOf(pattern) >= 0)
                        return true;
                }
                position += (ulong)read;
                kept = Math.Min(overlap, length);
                Array.Copy(window, length - kept, window, 0, kept);
                if (progressCallback?.Invoke((byte)(position * 100 / file.Size)) == false)
                    return false;
            }
            return false;
        }

        /// <summary>
        /// The partition's first sector, or null when it cannot be read.
        /// </summary>
        public virtual byte[] TestReadBootSector()
        {
            byte[] sector = new byte[_partitionData.BytesPerSector];
            return sector.Length > 0 && ReadSectors(0, 1, sector) ? sector : null!;
        }

        public void Dispose()
        {
            _device?.Dispose();
            _device = null;
            GC.SuppressFinalize(this);
        }
    }
}
