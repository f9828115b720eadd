/*
 * Lists the live and deleted entries of a FAT12, FAT16 or FAT32 volume. Initialize checks the boot
 * sector, falling back to a backup copy, and sets the layout fields that every FAT lookup and
 * cluster-to-sector conversion needs, so it must run before anything else. Scan walks live
 * directories breadth-first, splitting each live FAT chain into runs of consecutive clusters that
 * also go into _runList, while deleted entries keep only their start cluster. BuildClusterChain
 * then guesses one contiguous run per deleted entry, with CheckCluster judging each candidate
 * cluster. ReadDirData fills a shared buffer that GetNextDirEntry consumes one entry at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelsaRa.UnErase.Engine.FileSystems
{
    /// <summary>
    /// Implementation for FAT12, FAT16, and FAT32 partitions.
    /// </summary>
    internal class FatPartition : PartitionBase
    {
        /// <summary>
        /// Ties a range of clusters to the entry that occupies it; CheckCluster scans every
        /// instance to decide whether a candidate cluster already belongs to something else.
        /// </summary>
        private class RunInfo
        {
            /// <summary>
            /// First cluster of the range, which covers Start to Start + Count - 1.
            /// </summary>
            public ulong Start { get; set; }
            public ulong Count { get; set; }
            public FileInfo File { get; set; } = null!;
        }

        /// <summary>
        /// Sectors in front of the first FAT copy; GetFATEntry adds it to reach the FAT.
        /// </summary>
        private uint _reservedSectors;
        private uint _fatCount;
        /// <summary>
        /// Sectors in one FAT copy, taken from the 16-bit boot sector field or, when that is zero,
        /// from the 32-bit one.
        /// </summary>
        private uint _fatSectors;
        /// <summary>
        /// Sectors of the fixed root directory region used by FAT12/16; it comes out zero when the
        /// boot sector declares no root entries.
        /// </summary>
        private uint _rootSectors;
        /// <summary>
        /// Sector of cluster 2, the first data cluster; the fixed root region ends right before it.
        /// </summary>
        private uint _firstDataSector;
        /// <summary>
        /// Data clusters on the volume, so valid cluster numbers run from 2 to _clusterCount + 1;
        /// it is also the progress denominator and the cap on chain walks.
        /// </summary>
        private uint _clusterCount;
        /// <summary>
        /// Index of the FAT copy GetFATEntry reads; it can be nonzero only on FAT32 with the
        /// mirroring flag set in ExtFlags.
        /// </summary>
        private uint _usingFAT;
        /// <summary>
        /// Start cluster of the FAT32 root directory; zero on FAT12/16, where the root lives in its
        /// fixed region.
        /// </summary>
        private uint _rootDirCluster;
        /// <summary>
        /// 12, 16 or 32 once Initialize succeeds; zero before, which makes ClusterToSector reject
        /// every cluster and FileSystemType fall back to the name string.
        /// </summary>
        private int _bitsPerFATEntry;
        private bool _initialized;
        /// <summary>
        /// Every run assigned so far, from live chains and from reconstruction, so later
        /// CheckCluster calls see the clusters already claimed.
        /// </summary>
        private List<RunInfo> _runList = new List<RunInfo>();
        /// <summary>
        /// Clusters CheckCluster has already found not to hold directory entries, remembered for
        /// the rest of the scan so later deleted directories skip reading them again.
        /// </summary>
        private HashSet<uint> _noDirClusters = new HashSet<uint>();
        
        // For reading directory entries
        private byte[] _dirData = null!;
        /// <summary>
        /// Byte offset of the next 32-byte slot in _dirData; GetNextDirEntry advances it and
        /// ReadDirData resets it to zero.
        /// </summary>
        private uint _dirPos;
        /// <summary>
        /// Number of valid bytes in _dirData.
        /// </summary>
        private uint _dirLen;
        /// <summary>
        /// Progress numerator in clusters: live files add theirs during the walk, each
        /// cluster-based directory read adds its own and reconstruction adds matched clusters, so
        /// it can pass _clusterCount and the progress value is capped.
        /// </summary>
        private ulong _clustersFinished;
        /// <summary>
        /// Next value for FileInfo.Id; reset to zero by each Scan, so the root always gets 0.
        /// </summary>
        private uint _nextFileId = 0;

        /// <summary>
        /// Initializes a new instance of the FatPartition class.
        /// </summary>
        /// <param name="partitionData">The partition data.</param>
        public FatPartition(PartitionData partitionData) : base(partitionData)
        {
            // Nothing is read here; the boot sector is first parsed by the first Scan call.
            _initialized = false;
        }

        /// <summary>
        /// Gets the file system type.
        /// </summary>
        public override FileSystemType FileSystemType
        {
            // FAT12 and FAT16 both report FAT. Before a successful Initialize the width is 0, so
            // the answer comes from the file system string, e.g. a string containing "32" gives
            // FAT32.
            get
            {
                // Use the properly determined FAT type
                if (_bitsPerFATEntry == 32)
                    return FileSystemType.FAT32;
                else if (_bitsPerFATEntry == 16)
                    return FileSystemType.FAT;
                else if (_bitsPerFATEntry == 12)
                    return FileSystemType.FAT;
                
                // Fall back to string-based detection as last resort
                return _partitionData.FileSystemString.Contains("32", StringComparison.OrdinalIgnoreCase) 
                    ? FileSystemType.FAT32 
                    : FileSystemType.FAT;
            }
        }

        /// <summary>
        /// Gets the bits per FAT entry (12, 16, or 32).
        /// </summary>
        public int BitsPerFATEntry => _bitsPerFATEntry;

        /// <summary>
        /// Scans the partition for files.
        /// </summary>
        /// <param name="progressCallback">Optional callback for progress updates.</param>
        /// <param name="deletedRecordsOnly">Whether to include only deleted records.</param>
        /// <param name="considerFoundFileCallback">Optional callback to consider found files.</param>
        /// <returns>Whether the scan was successful.</returns>
        public override bool Scan(ProgressCallback? progressCallback = null, bool deletedRecordsOnly = false, ConsiderFoundFileCallback? considerFoundFileCallback = null)
        {
            // Initialize runs once; a later Scan reuses the layout found the first time.
            if (!_initialized)
            {
                if (!Initialize())
                {
                    Console.WriteLine("Failed to initialize FAT partition");
                    return false;
                }
            }

            // Print partition information
            Console.WriteLine("\n=== FAT Partition Information ===");
            // All of these values come from Initialize.
            Console.WriteLine($"FAT Type: FAT{_bitsPerFATEntry}");
            Console.WriteLine($"Reserved Sectors: {_reservedSectors}");
            Console.WriteLine($"Number of FATs: {_fatCount}");
            Console.WriteLine($"Sectors per FAT: {_fatSectors}");
            Console.WriteLine($"Root Directory Sectors: {_rootSectors}");
            Console.WriteLine($"First Data Sector: {_firstDataSector}");
            Console.WriteLine($"Total Clusters: {_clusterCount}");
            if (_bitsPerFATEntry == 32)
            {
                Console.WriteLine($"Root Directory Cluster: {_rootDirCluster}");
                Console.WriteLine($"Using FAT #{_usingFAT}");
            }
            Console.WriteLine("================================\n");

            // Clears everything a previous Scan left, so repeated scans start from an empty tree
            // and an empty run list.
            _fileList.Clear();
            _nextFileId = 0;
            _clustersFinished = 0;
            _runList.Clear();
            _noDirClusters.Clear();

            // Sequential record number for entries found in live directories; the root takes 0,
            // and entries recovered from deleted directories get 0 too.
            ulong recordNumber = 0;

            // Create root directory entry
            FileInfo rootDir = new FileInfo
            {
                Name = "\\",
                Level = 0,
                Parent = null,
                RecordNumber = recordNumber++,
                CreationTime = 0,
                LastAccessTime = (ulong)DateTime.Now.ToFileTimeUtc(),
                WriteTime = (ulong)DateTime.Now.ToFileTimeUtc(),
                IsDirectory = true,
                IsDeleted = false,
                Size = 0,
                Clusters = 0,
                Id = _nextFileId++
            };

            // Set up root directory run info
            if (_bitsPerFATEntry == 32)
            {
                // The FAT32 root is an ordinary cluster chain starting at _rootDirCluster and is
                // split into runs of consecutive clusters.
                uint clN = _rootDirCluster;
                ulong vcN = 0;
                // A chain can hold at most _clusterCount clusters, so more iterations than this
                // mean the FAT loops back on itself.
                int maxIterations = (int)_clusterCount + 1;
                int outerIterations = 0;

                do
                {
                    if (++outerIterations > maxIterations)
                    {
                        Console.WriteLine("Warning: Possible circular reference detected in root directory cluster chain");
                        break;
                    }

                    ulong cluN1 = 1;
                    uint clN2 = clN;
                    uint x;
                    int innerIterations = 0;

                    // Extends the run while each next cluster is exactly one higher. For the chain
                    // 5, 6, 7, 10, end the runs become start 5 count 3, then start 10 count 1.
                    while ((x = GetNextCluster(clN2)) == clN2 + 1)
                    {
                        if (++innerIterations > maxIterations)
                        {
                            Console.WriteLine("Warning: Possible circular reference in consecutive cluster chain");
                            break;
                        }
                        clN2 = x;
                        cluN1++;
                    }

                    // Vcn is the run's cluster offset inside the directory, the sum of the earlier
                    // run counts (0, then 3 in the example above).
                    rootDir.Runs.Add(new Run 
                    { 
                        Vcn = vcN, 
                        Start = clN, 
                        Count = cluN1 
                    });

                    // Recorded so CheckCluster treats these clusters as occupied by a live
                    // directory.
                    _runList.Add(new RunInfo
                    {
                        Start = clN,
                        Count = cluN1,
                        File = rootDir
                    });

                    vcN += cluN1;
                    rootDir.Clusters += cluN1;
                    
                    // Asks again for the entry that broke the consecutive run; GetNextCluster
                    // yields 0 for end of chain, free, bad or unreadable entries, which ends the
                    // loop.
                    clN = GetNextCluster(clN2);
                }
                while (clN != 0);
            }
            else
            {
                // Rounds the fixed root region up to whole clusters: 32 sectors at 4 per cluster
                // give 8, 33 sectors give 9.
                rootDir.Clusters = _rootSectors / _partitionData.SectorsPerCluster;
                if (rootDir.Clusters * _partitionData.SectorsPerCluster != _rootSectors)
                    rootDir.Clusters++;

                // Start 0 is the marker ReadDirData uses to read the fixed root region by sector
                // instead of through clusters; this run is not put into _runList.
                rootDir.Runs.Add(new Run 
                { 
                    Vcn = 0, 
                    Start = 0, 
                    Count = 1 
                });
            }

            // The root counts as complete, so the queue loop below reads it.
            rootDir.RunsComplete = true;
            // Size in bytes from the cluster count, e.g. 8 clusters of 4 sectors of 512 bytes give
            // 16384.
            rootDir.Size = rootDir.Clusters * _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
            _fileList.Add(rootDir);

            // Progress callback
            progressCallback?.Invoke(0);

            // Scan directory structure
            var dirQueue = new Queue<FileInfo>();
            // Breadth-first walk: each live directory that is read adds its live subdirectories to
            // the back of the queue.
            dirQueue.Enqueue(rootDir);

            while (dirQueue.Count > 0)
            {
                FileInfo dir = dirQueue.Dequeue();
                // Everything queued is live with complete runs; the check guards the read
                // regardless.
                if (dir.IsDirectory && !dir.IsDeleted && dir.RunsComplete)
                {
                    // Read directory data
                    if (!ReadDirData(dir))
                    {
                        Console.WriteLine($"Failed to read directory data for {dir.Name}");
                        continue;
                    }

                    int filesFound = 0;
                    int deletedFound = 0;

                    // Process directory entries
                    while (true)
                    {
                        // False once the buffered directory has no more usable slots.
                        if (!GetNextDirEntry(out DirEntry entry, out string name, out bool dirDeleted))
                        {
                            break;
                        }

                        // Skip if deleted records only and not deleted; live folders are still
                        // walked for the deleted entries inside them.
                        if (deletedRecordsOnly && !dirDeleted && !dir.IsDeleted && (entry.Attribute & 0x10) == 0)
                            continue;

                        // Skip . and .. entries
                        if (name == "." || name == "..")
                            continue;

                        // Skip entries with no cluster
                        uint cluster = ((uint)entry.FirstClusterHI << 16) | entry.FirstClusterLO;
                        // Only FAT32 uses the high word, so on FAT12/16 it is masked off.
                        if (_bitsPerFATEntry < 32)
                            cluster &= 0xFFFF;
                        // Entries with no start cluster, such as empty files and a ".." pointing
                        // at the root, are dropped here and never listed.
                        if (cluster == 0)
                            continue;

                        // Attribute bits: 0x10 directory, 0x20 archive, 0x04 system, 0x02 hidden,
                        // 0x01 read-only. A directory starts with size 0; its size is set from its
                        // clusters once they are known.
                        FileInfo file = new FileInfo
                        {
                            RecordNumber = recordNumber++,
                            Name = name,
                            IsDirectory = (entry.Attribute & 0x10) != 0,
                            Archive = (entry.Attribute & 0x20) != 0,
                            System = (entry.Attribute & 0x04) != 0,
                            Hidden = (entry.Attribute & 0x02) != 0,
                            ReadOnly = (entry.Attribute & 0x01) != 0,
                            IsDeleted = dirDeleted || dir.IsDeleted,
                            Parent = dir,
                            Level = dir.Level + 1,
                            Clusters = 0,
                            Id = _nextFileId++,
                            Size = (entry.Attribute & 0x10) != 0 ? 0 : entry.FileSize
                        };

                        // Convert timestamps
                        file.WriteTime = ConvertFATDateTime(entry.WriteDate, entry.WriteTime);
                        // Each conversion falls back to the current time when the stored fields
                        // are invalid.
                        file.CreationTime = ConvertFATDateTime(entry.CrtDate, entry.CrtTime);
                        file.LastAccessTime = ConvertFATDate(entry.AccDate);

                        // Read file/directory data
                        if (file.IsDeleted)
                        {
                            // The chain of a deleted entry is not followed; its start cluster is
                            // parked in Clusters and RunsComplete stays false, so the
                            // reconstruction pass below picks the entry up and reads the start
                            // back.
                            file.Clusters = cluster;
                        }
                        else
                        {
                            // Same run-splitting walk as for the FAT32 root above, with the same
                            // iteration cap.
                            uint clN = cluster;
                            ulong vcN = 0;
                            int maxIterations = (int)_clusterCount + 1;
                            int outerIterations = 0;

                            do
                            {
                                if (++outerIterations > maxIterations)
                                {
                                    Console.WriteLine($"Warning: Circular reference detected in cluster chain for {name}");
                                    break;
                                }

                                ulong cluN1 = 1;
                                uint clN2 = clN;
                                uint x;
                                int innerIterations = 0;

                                while ((x = GetNextCluster(clN2)) == clN2 + 1)
                                {
                                    if (++innerIterations > maxIterations)
                                    {
                                        Console.WriteLine($"Warning: Circular reference in consecutive clusters for {name}");
                                        break;
                                    }
                                    clN2 = x;
                                    cluN1++;
                                }

                                file.Runs.Add(new Run 
                                { 
                                    Vcn = vcN, 
                                    Start = clN, 
                                    Count = cluN1 
                                });

                                _runList.Add(new RunInfo
                                {
                                    Start = clN,
                                    Count = cluN1,
                                    File = file
                                });

                                vcN += cluN1;
                                file.Clusters += cluN1;
                                clN = GetNextCluster(clN2);
                            }
                            while (clN != 0);

                            // Marks the chain as usable, which lets a directory be queued and
                            // keeps the entry out of the reconstruction pass.
                            file.RunsComplete = true;

                            if (!file.IsDirectory)
                            {
                                // Files count toward progress here; directories are counted when
                                // ReadDirData reads them.
                                _clustersFinished += file.Clusters;
                            }
                            else
                            {
                                // A directory's size is derived from its clusters because it was
                                // left at 0 above.
                                file.Size = file.Clusters * _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
                            }
                        }

                        // Add to parent directory and file list
                        if (_blacklist.IsBlacklisted(file.Name))
                        {
                            // The blacklist test comes after the chain walk, so a skipped entry's
                            // runs stay in _runList and still count as occupied; the entry is only
                            // left out of the tree, the list and the queue.
                            continue;
                        }

                        dir.Children.Add(file);
                        _fileList.Add(file);

                        // Per-directory counts for the log line only.
                        if (file.IsDeleted)
                            deletedFound++;
                        else
                            filesFound++;

                        // Add directory to queue for processing
                        if (file.IsDirectory && !file.IsDeleted && file.RunsComplete)
                        {
                            // Only live directories with complete runs are walked here; deleted
                            // directories wait for reconstruction.
                            dirQueue.Enqueue(file);
                        }
                    }

                    if (filesFound > 0 || deletedFound > 0)
                    {
                        Console.WriteLine($"Scanned {dir.Name}: {filesFound} files, {deletedFound} deleted");
                    }
                }

                // Report progress
                if (_clusterCount > 0)
                {
                    // Percentage of clusters processed, capped at 100; e.g. 2500 of 10000 clusters
                    // gives 25.
                    byte progress = (byte)Math.Min(100, (_clustersFinished * 100.0) / _clusterCount);
                    // A callback returning false aborts the scan, and Scan returns false with
                    // whatever was listed so far.
                    if (progressCallback?.Invoke(progress) == false)
                        return false;
                }
            }

            // Reconstruct missing file data from deleted entries
            Console.WriteLine("\nPhase 4.3: Reconstructing cluster chains for deleted files...");
            // Takes deleted entries still holding only a start cluster, oldest write time first.
            // Because reconstructed runs join _runList, an earlier entry's run can make
            // CheckCluster refuse those clusters to a later deleted directory.
            var deletedFiles = _fileList
                .Where(f => f.IsDeleted && !f.RunsComplete)
                .OrderBy(f => f.WriteTime)
                .ToList();

            // Counts for the summary log line.
            int reconstructedCount = 0;
            int reconstructionFailed = 0;

            // By index, as the entries found in a deleted folder join the list and are rebuilt in turn.
            for (int i = 0; i < deletedFiles.Count; i++)
            {
                var file = deletedFiles[i];
                // Progress is reported before each reconstruction, so a callback can stop a long
                // pass.
                if (_clusterCount > 0)
                {
                    byte progress = (byte)Math.Min(100, (_clustersFinished * 100.0) / _clusterCount);
                    if (progressCallback?.Invoke(progress) == false)
                        return false;
                }

                // On success the entry has exactly one run and RunsComplete is set; on failure its
                // Clusters is left at zero.
                if (BuildClusterChain(file))
                {
                    reconstructedCount++;

                    // If this was a deleted directory, scan it for deleted entries
                    if (file.IsDirectory && file.RunsComplete)
                    {
                        // ReadDirData reloads the shared buffer; nothing in the inner loop below
                        // reloads it, so all entries of this directory are read in one go.
                        if (ReadDirData(file))
                        {
                            int recoveredInDir = 0;
                            while (true)
                            {
                                // Unlike the live walk, the deletedRecordsOnly filter does not
                                // apply: every named entry with a start cluster is taken, and all
                                // are marked deleted because their folder is.
                                if (!GetNextDirEntry(out DirEntry entry, out string name, out bool dirDeleted))
                                {
                                    break;
                                }

                                if (name == "." || name == "..")
                                    continue;

                                uint cluster = ((uint)entry.FirstClusterHI << 16) | entry.FirstClusterLO;
                                if (_bitsPerFATEntry < 32)
                                    cluster &= 0xFFFF;
                                if (cluster == 0)
                                    continue;

                                // Prepared like a deleted entry in the live walk, with the start
                                // cluster parked in Clusters and RunsComplete false, so
                                // BuildClusterChain processes it when the loop reaches it.
                                FileInfo childFile = new FileInfo
                                {
                                    RecordNumber = 0,  // Reconstructed
                                    Name = name,
                                    IsDirectory = (entry.Attribute & 0x10) != 0,
                                    Archive = (entry.Attribute & 0x20) != 0,
                                    System = (entry.Attribute & 0x04) != 0,
                                    Hidden = (entry.Attribute & 0x02) != 0,
                                    ReadOnly = (entry.Attribute & 0x01) != 0,
                                    IsDeleted = true,
                                    Parent = file,
                                    Level = file.Level + 1,
                                    Clusters = cluster,
                                    Id = _nextFileId++,
                                    Size = (entry.Attribute & 0x10) != 0 ? 0 : entry.FileSize
                                };

                                // Same conversions as above, with the current time as fallback.
                                childFile.WriteTime = ConvertFATDateTime(entry.WriteDate, entry.WriteTime);
                                childFile.CreationTime = ConvertFATDateTime(entry.CrtDate, entry.CrtTime);
                                childFile.LastAccessTime = ConvertFATDate(entry.AccDate);

                                if (!_blacklist.IsBlacklisted(childFile.Name))
                                {
                                    file.Children.Add(childFile);
                                    _fileList.Add(childFile);
                                    // Appended after the sorted entries rather than merged by
                                    // write time, so children are rebuilt after everything already
                                    // in the list.
                                    deletedFiles.Add(childFile);
                                    recoveredInDir++;
                                }
                            }

                            if (recoveredInDir > 0)
                            {
                                Console.WriteLine($"Found {recoveredInDir} deleted files in deleted directory {file.Name}");
                            }
                        }
                    }
                }
                else
                {
                    reconstructionFailed++;
                }
            }

            Console.WriteLine($"Cluster chain reconstruction: {reconstructedCount} succeeded, {reconstructionFailed} failed");
            // Counts over the whole list, including entries recovered from deleted directories and
            // those whose reconstruction failed.
            _deletedFileCount = (ulong)_fileList.Count(f => f.IsDeleted && !f.IsDirectory);
            _deletedFolderCount = (ulong)_fileList.Count(f => f.IsDeleted && f.IsDirectory);
            Console.WriteLine($"\nScan completed. Found {_fileList.Count} total entries.");
            Console.WriteLine($"Deleted files: {_fileList.Count(f => f.IsDeleted && !f.IsDirectory)}");
            Console.WriteLine($"Deleted directories: {_fileList.Count(f => f.IsDeleted && f.IsDirectory)}");

            return true;
        }

        /// <summary>
        /// Turns a FAT date and time pair into a Windows file time via ToFileTimeUtc. Fields
        /// outside the checked ranges give the current time, as does any DateTime constructor
        /// exception, such as day 31 in a 30-day month passing the check below.
        /// </summary>
        private ulong ConvertFATDateTime(ushort dateValue, ushort timeValue)
        {
            try
            {
                DirEntryDate date = new DirEntryDate(dateValue);
                DirEntryTime time = new DirEntryTime(timeValue);

                // Validate date components
                if (date.Year < 1980 || date.Year > 2107 || // FAT date range
                    date.Month < 1 || date.Month > 12 ||
                    date.Day < 1 || date.Day > 31)
                {
                    return (ulong)DateTime.Now.ToFileTimeUtc();
                }

                // Seconds are stored in two-second steps, so TwoSeconds 17 becomes 34; a stored 30
                // gives 60, the constructor throws and the catch returns the current time.
                DateTime dt = new DateTime(
                    date.Year,
                    date.Month,
                    date.Day,
                    time.Hours,
                    time.Minutes,
                    time.TwoSeconds * 2
                );
                return (ulong)dt.ToFileTimeUtc();
            }
            catch
            {
                return (ulong)DateTime.Now.ToFileTimeUtc();
            }
        }

        /// <summary>
        /// Same as ConvertFATDateTime for the last access field, which stores only a date; the
        /// result is midnight of that day.
        /// </summary>
        private ulong ConvertFATDate(ushort dateValue)
        {
            try
            {
                DirEntryDate date = new DirEntryDate(dateValue);

                // Validate date components
                if (date.Year < 1980 || date.Year > 2107 || // FAT date range
                    date.Month < 1 || date.Month > 12 ||
                    date.Day < 1 || date.Day > 31)
                {
                    return (ulong)DateTime.Now.ToFileTimeUtc();
                }

                DateTime dt = new DateTime(
                    date.Year,
                    date.Month,
                    date.Day,
                    0,
                    0,
                    0
                );
                return (ulong)dt.ToFileTimeUtc();
            }
            catch
            {
                return (ulong)DateTime.Now.ToFileTimeUtc();
            }
        }

        /// <summary>
        /// Gets the complete list of files.
        /// </summary>
        /// <param name="fullInfo">Whether to include full file information.</param>
        /// <returns>The list of files.</returns>
        public override List<FileInfo> GetFileList(bool fullInfo = false)
        {
            // Returns the same list instance Scan fills, whatever fullInfo says, so a later Scan
            // clears and refills what callers hold.
            return _fileList;
        }

        /// <summary>
        /// Restores a file from the partition.
        /// </summary>
        /// <param name="file">The file to restore.</param>
        /// <param name="targetDirectory">The target directory.</param>
        /// <param name="progressCallback">Optional callback for progress updates.</param>
        /// <returns>Whether the restore was successful.</returns>
        public override bool RestoreFile(FileInfo file, string targetDirectory, ProgressCallback? progressCallback = null)
        {
            return base.RestoreFile(file, targetDirectory, progressCallback);
        }

        /// <summary>
        /// Reads a file's data into a buffer.
        /// </summary>
        /// <param name="file">The file to read.</param>
        /// <param name="buffer">The buffer to read data into.</param>
        /// <param name="fileByteIndex">The byte offset in the file to start reading from.</param>
        /// <param name="byteLength">Maximum number of bytes to read (0 = unlimited).</param>
        /// <returns>Number of bytes read.</returns>
        public override long ReadFile(FileInfo file, byte[] buffer, ulong fileByteIndex = 0, ulong byteLength = 0)
        {
            return base.ReadFile(file, buffer, fileByteIndex, byteLength);
        }

        /// <summary>
        /// Initializes the FAT partition structure.
        /// </summary>
        private bool Initialize()
        {
            // Returns at once after a successful earlier run.
            if (_initialized)
                return true;

            // One buffer sized by the partition's sector size, reused for each boot sector read
            // attempt.
            byte[] sectorData = new byte[_partitionData.BytesPerSector];
            bool backupRead = false;
            // Sector 6 is tried only when sector 0 cannot be read, not when it reads but fails
            // validation.
            if (!ReadSectors(0, 1, sectorData))
            {
                Console.WriteLine("Failed to read boot sector at sector 0");
                
                // Try backup boot sector at sector 6 (FAT32 location)
                if (!ReadSectors(6, 1, sectorData))
                {
                    Console.WriteLine("Failed to read backup boot sector at sector 6");
                    return false;
                }
                Console.WriteLine("Successfully read backup boot sector at sector 6");
                backupRead = true;
            }

            FatBootSector bootSector = BytesToStructure<FatBootSector>(sectorData);
            // CheckBootSector may also update the partition's sectors-per-cluster value as a side
            // effect.
            if (!CheckBootSector(ref bootSector))
            {
                // If primary boot sector check failed, try the backup boot sector
                if (!backupRead || bootSector.BkBootSector != 6) // sector 6 is skipped only when it was read above
                {
                    // BkBootSector comes from the sector that just failed validation.
                    if (ReadSectors(bootSector.BkBootSector, 1, sectorData))
                    {
                        bootSector = BytesToStructure<FatBootSector>(sectorData);
                        if (!CheckBootSector(ref bootSector))
                        {
                            Console.WriteLine($"Boot sector validation failed (tried backup at sector {bootSector.BkBootSector})");
                            return false;
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Boot sector validation failed; backup at sector {bootSector.BkBootSector} not readable");
                        return false;
                    }
                }
                else
                {
                    Console.WriteLine("Boot sector validation failed");
                    return false;
                }
            }

            // Calculate basic parameters needed for cluster count determination
            _reservedSectors = bootSector.ReservedSectors;
            _fatCount = bootSector.NumberOfFATs;
            
            // FAT12/16 keep the FAT size in the 16-bit field; FAT32 leaves it zero.
            if (bootSector.FATSectors != 0)
                _fatSectors = bootSector.FATSectors;
            else
                _fatSectors = bootSector.FatSectors32;

            // Root entries are 32 bytes each, rounded up to whole sectors: 512 entries at 512
            // bytes per sector give 32 sectors, and 500 entries give 16000 bytes, also 32 sectors.
            // FAT32 declares no root entries, giving 0.
            _rootSectors = (uint)((bootSector.RootEntries * 32 + _partitionData.BytesPerSector - 1) / _partitionData.BytesPerSector);
            // Computed in 64 bits so the sum cannot wrap before the comparison below. Example: 32
            // reserved sectors, 2 FATs of 1000 sectors and no root region give 2032.
            ulong firstDataSector = (ulong)_reservedSectors + (ulong)_fatCount * _fatSectors + _rootSectors;
            // The 16-bit count is used when nonzero, otherwise the 32-bit one.
            uint totalSectors = bootSector.TotalSectors16 != 0 ? bootSector.TotalSectors16 : bootSector.TotalSectors32;
            // Guards the division below against zero and the subtraction against going negative.
            if (_partitionData.SectorsPerCluster == 0 || firstDataSector >= totalSectors)
            {
                Console.WriteLine("Boot sector describes an invalid volume layout");
                return false;
            }
            _firstDataSector = (uint)firstDataSector;
            // Whole clusters after the metadata; a partial cluster at the end is dropped. E.g.
            // 1000000 sectors, data from 2032, 8 sectors per cluster: 997968 / 8 = 124746
            // clusters.
            _clusterCount = (totalSectors - _firstDataSector) / _partitionData.SectorsPerCluster;

            // Determine FAT type based on cluster count (authoritative method)
            if (_clusterCount < 4085)
            {
                // The cluster count alone decides the width: 4084 clusters give FAT12, 4085 give
                // FAT16, 65525 give FAT32, so 124746 from the example above is FAT32.
                _bitsPerFATEntry = 12;  // FAT12
                _rootDirCluster = 0;
                _usingFAT = 0;
            }
            else if (_clusterCount < 65525)
            {
                _bitsPerFATEntry = 16;  // FAT16  
                _rootDirCluster = 0;
                _usingFAT = 0;
            }
            else
            {
                // Keeps the highest cluster number, _clusterCount + 1, at no more than 0x0FFFFFF6,
                // below the 0x0FFFFFF7 value that GetNextCluster and CheckCluster treat specially.
                if (_clusterCount > 0x0FFFFFF5)
                {
                    Console.WriteLine($"Cluster count exceeds FAT32 limits: {_clusterCount}");
                    return false;
                }

                _bitsPerFATEntry = 32;  // FAT32
                // Only FAT32 records its root as a cluster chain.
                _rootDirCluster = bootSector.RootCluster;
                if ((bootSector.ExtFlags & Fat32Flags.FAT_MIRRORING) != 0)
                {
                    // With the flag set, the low four bits of ExtFlags name the FAT copy to read;
                    // an index past the last copy falls back to copy 0.
                    _usingFAT = bootSector.ExtFlags & 0x0Fu;
                    if (_usingFAT >= _fatCount)
                        _usingFAT = 0;
                }
                else
                {
                    _usingFAT = 0;
                }
            }

            _initialized = true;
            return true;
        }

        /// <summary>
        /// Checks the validity of a boot sector.
        /// </summary>
        private unsafe bool CheckBootSector(ref FatBootSector bootSector)
        {
            // Validate bytes per sector
            if (bootSector.BytesPerSector != _partitionData.BytesPerSector)
            {
                // The sector size recorded for the partition must match the boot sector's; every
                // offset computed later assumes that size.
                Console.WriteLine($"Boot sector BytesPerSector mismatch: {bootSector.BytesPerSector} vs {_partitionData.BytesPerSector}");
                return false;
            }

            // Validate sectors per cluster
            if (_partitionData.SectorsPerCluster > 1 && bootSector.SectorsPerCluster != _partitionData.SectorsPerCluster)
            {
                // Sectors per cluster is compared only when the partition already carries a value
                // above 1; a 0 or 1 is taken from the boot sector further down.
                Console.WriteLine($"Boot sector SectorsPerCluster mismatch: {bootSector.SectorsPerCluster} vs {_partitionData.SectorsPerCluster}");
                return false;
            }

            // Validate jump instruction (accepted first bytes: 0xEB, 0xE9, or 0x49)
            if (bootSector.JmpBoot[0] != 0xEB && bootSector.JmpBoot[0] != 0xE9 && bootSector.JmpBoot[0] != 0x49)
            {
                Console.WriteLine($"Invalid jump instruction: 0x{bootSector.JmpBoot[0]:X2}");
                return false;
            }

            // Validate reserved sectors (must be non-zero for valid FAT)
            if (bootSector.ReservedSectors == 0)
            {
                // With zero reserved sectors GetFATEntry would place the FAT at sector 0, the boot
                // sector itself.
                Console.WriteLine("Reserved sectors is zero");
                return false;
            }

            // Validate number of FATs (must be at least 1)
            if (bootSector.NumberOfFATs == 0)
            {
                Console.WriteLine("Number of FATs is zero");
                return false;
            }

            // Validate total sectors (must be non-zero)
            if (bootSector.TotalSectors16 == 0 && bootSector.TotalSectors32 == 0)
            {
                Console.WriteLine("Both TotalSectors16 and TotalSectors32 are zero");
                return false;
            }

            // Validate FAT sectors (must be non-zero)
            if (bootSector.FATSectors == 0 && bootSector.FatSectors32 == 0)
            {
                Console.WriteLine("Both FATSectors and FatSectors32 are zero");
                return false;
            }

            // Validate media descriptor (should be 0xF0, 0xF8-0xFF, or 0x00-0x01)
            byte[] validMediaDescriptors = { 0x00, 0x01, 0xF0, 0xF8, 0xF9, 0xFA, 0xFB, 0xFC, 0xFD, 0xFE, 0xFF };
            if (!validMediaDescriptors.Contains(bootSector.Media))
            {
                Console.WriteLine($"Invalid media descriptor: 0x{bootSector.Media:X2}");
                return false;
            }

            // Validate FAT12/16 vs FAT32 consistency
            if (bootSector.FATSectors != 0 && bootSector.RootEntries == 0)
            {
                Console.WriteLine("FATSectors is non-zero but RootEntries is zero (invalid for FAT32)");
                return false;
            }

            // Use correct parameters if we already have some info
            if (_partitionData.SectorsPerCluster == 0 || _partitionData.SectorsPerCluster == 1)
            {
                // This write to the shared partition data happens before the signature check, so
                // it stays in effect even if that check then rejects the sector.
                _partitionData.SectorsPerCluster = bootSector.SectorsPerCluster;
            }

            // Final check: ensure boot signature is valid
            if (bootSector.Signature55 != 0x55 || bootSector.SignatureAA != 0xAA)
            {
                Console.WriteLine($"Invalid boot sector signature: 0x{bootSector.Signature55:X2}{bootSector.SignatureAA:X2}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts a cluster number to a sector number.
        /// </summary>
        protected override ulong ClusterToSector(ulong cluster)
        {
            // Returns ulong.MaxValue for clusters 0 and 1, anything past the last data cluster, or
            // any call before Initialize set the width.
            if (_bitsPerFATEntry == 0 || cluster < 2 || cluster > _clusterCount + 1)
                return ulong.MaxValue;

            // Cluster 2 maps to _firstDataSector; e.g. with 8 sectors per cluster, cluster 5
            // starts 24 sectors later.
            return (cluster - 2) * _partitionData.SectorsPerCluster + _firstDataSector;
        }

        /// <summary>
        /// Converts a byte array to a structure.
        /// </summary>
        private static T BytesToStructure<T>(byte[] bytes) where T : struct
        {
            // Pins the array so its address stays fixed while the marshaller copies from it into a
            // new T; the handle is released in finally even if marshalling throws.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T))!;
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Gets a FAT entry for the specified cluster.
        /// </summary>
        private uint GetFATEntry(uint cluster)
        {
            // Returns the next-cluster value stored for a cluster, widened to FAT32's 28-bit space
            // so callers compare against one set of markers; with no width set it stays 0.
            uint entry = 0;
            uint byteOffset = 0;

            // Byte position of the entry within a FAT copy: FAT12 uses 1.5 bytes per entry
            // (cluster 5 starts at byte 7), FAT16 two and FAT32 four.
            if (_bitsPerFATEntry == 12)
                byteOffset = cluster + (cluster / 2);
            else if (_bitsPerFATEntry == 16)
                byteOffset = cluster * 2;
            else if (_bitsPerFATEntry == 32)
                byteOffset = cluster * 4;

            // Splits the position into a sector and an offset within it; e.g. FAT16 cluster 300 is
            // byte 600, which with 512-byte sectors is sector 1, offset 88.
            uint sectorOffset = byteOffset / _partitionData.BytesPerSector;
            // Skips the reserved area and the FAT copies in front of the selected one.
            uint fatSector = _reservedSectors + sectorOffset + _usingFAT * _fatSectors;
            byteOffset -= sectorOffset * _partitionData.BytesPerSector;

            byte[] sectorData = new byte[_partitionData.BytesPerSector];
            // A failed read yields 0x0FFFFFF7, which GetNextCluster treats as the end of a chain
            // and CheckCluster as a free cluster.
            if (!ReadSectors(fatSector, 1, sectorData))
                return 0x0FFFFFF7;

            if (_bitsPerFATEntry == 12)
            {
                // A 12-bit entry that starts on a sector's last byte continues in the next sector,
                // so its second byte comes from there.
                if (byteOffset == _partitionData.BytesPerSector - 1)
                {
                    entry = sectorData[byteOffset];
                    byte[] nextSector = new byte[_partitionData.BytesPerSector];
                    if (!ReadSectors(fatSector + 1, 1, nextSector))
                        return 0x0FFFFFF7;
                    entry |= (uint)nextSector[0] << 8;
                }
                else
                {
                    entry = BitConverter.ToUInt16(sectorData, (int)byteOffset);
                }

                // The two bytes hold the entry in little-endian order: an odd cluster uses the
                // upper 12 bits, an even one the lower 12. Cluster 5 at byte 7 keeps bits 4 to 15
                // of the word formed by bytes 7 and 8.
                if ((cluster & 0x01) != 0)
                    entry >>= 4;
                else
                    entry &= 0xFFF;

                // Values from 0xFF7 up are widened, e.g. 0xFF7 becomes 0x0FFFFFF7 and 0xFFF
                // becomes 0x0FFFFFFF.
                if (entry >= 0x0FF7)
                    entry |= 0x0FFFF000;
            }
            else if (_bitsPerFATEntry == 16)
            {
                entry = BitConverter.ToUInt16(sectorData, (int)byteOffset);
                // Same widening for 16 bits: 0xFFF7 becomes 0x0FFFFFF7.
                if (entry >= 0xFFF7)
                    entry |= 0x0FFF0000;
            }
            else if (_bitsPerFATEntry == 32)
            {
                // The top four bits of a FAT32 entry are not part of the cluster number and are
                // masked off.
                entry = BitConverter.ToUInt32(sectorData, (int)byteOffset) & 0x0FFFFFFF;
            }

            return entry;
        }

        /// <summary>
        /// Gets the next cluster in the chain.
        /// </summary>
        private uint GetNextCluster(uint cluster)
        {
            // Returns 0 when there is no next cluster: for 0x0FFFFFF7 (bad marker or failed read),
            // a free or reserved entry of 0 or 1, and any end-of-chain value; every chain walk
            // stops on 0.
            uint nextCluster = GetFATEntry(cluster);
            if (nextCluster == 0x0FFFFFF7 || nextCluster <= 1 || nextCluster >= 0x0FFFFFF8)
                return 0;

            return nextCluster;
        }

        /// <summary>
        /// Calculates the checksum for a short filename.
        /// </summary>
        private byte CalcCheckSum(byte[] shortName)
        {
            // Rotates the running byte right by one bit and adds the next of the 11 short-name
            // bytes, wrapping at 256; every long-name part of an entry stores this value. E.g.
            // bytes 0x41 then 0x42: 0x41 after the first, then 0x80 + 0x20 + 0x42 = 0xE2.
            byte checksum = 0;
            for (int i = 0; i < 11; i++)
            {
                checksum = (byte)(((checksum & 1) != 0 ? 0x80 : 0) + (checksum >> 1) + shortName[i]);
            }
            return checksum;
        }

        /// <summary>
        /// Reads directory data for a given file/directory.
        /// </summary>
        private bool ReadDirData(FileInfo file)
        {
            // Resets the shared cursor, so any unread entries of a previously loaded directory are
            // lost.
            _dirData = null!;
            _dirPos = 0;

            // A first run starting at cluster 0 is the marker Scan gives the FAT12/16 root.
            if (file.Runs.Count > 0 && file.Runs[0].Start == 0)
            {
                // Root directory on FAT12/16
                _dirLen = _rootSectors * _partitionData.BytesPerSector;
                _dirData = new byte[_dirLen];
                // The fixed root region lies directly in front of the first data sector.
                ulong pos = _firstDataSector - _rootSectors;
                if (!ReadSectors(pos, _rootSectors, _dirData))
                    return false;
            }
            else
            {
                // Counted before any check, so a directory that fails to read still advances
                // progress.
                _clustersFinished += file.Clusters;
                // A directory larger than the whole volume is rejected, which also keeps the
                // buffer allocation bounded.
                if (file.Clusters > _clusterCount)
                    return false;
                ulong dirBytes = file.Clusters * _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
                // Arrays longer than Array.MaxLength cannot be allocated.
                if (dirBytes > (ulong)Array.MaxLength)
                    return false;
                _dirLen = (uint)dirBytes;
                _dirData = new byte[_dirLen];

                int dataPos = 0;
                // Runs are copied back to back in list order, which Scan and BuildClusterChain
                // produce by ascending Vcn.
                foreach (Run run in file.Runs)
                {
                    // Each run must fit both the directory's cluster count and the space left in
                    // the buffer, so a corrupt run cannot overflow _dirData.
                    if (run.Count > file.Clusters)
                        return false;
                    ulong clusSec0 = run.Count * _partitionData.SectorsPerCluster;
                    ulong clusByte = clusSec0 * _partitionData.BytesPerSector;
                    if (clusByte > _dirLen - (ulong)dataPos)
                        return false;
                    byte[] clusData = new byte[clusByte];
                    
                    // Runs are read directly through ClusterToSector; the FAT is not consulted
                    // here.
                    ulong extSector0 = ClusterToSector(run.Start);
                    if (!ReadSectors(extSector0, clusSec0, clusData))
                        return false;

                    Array.Copy(clusData, 0, _dirData, dataPos, (int)clusByte);
                    dataPos += (int)clusByte;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the next directory entry.
        /// </summary>
        private bool GetNextDirEntry(out DirEntry entry, out string name, out bool deleted)
        {
            // Outputs are reset on every call, so a false return leaves an empty name and a
            // default entry.
            entry = default;
            name = string.Empty;
            deleted = false;

            // Every 32-byte slot up to _dirLen is examined; a zero first byte does not end the
            // search, so slots after it are still inspected.
            while (_dirPos + 32 <= _dirLen)
            {
                // Copied out so the slot can be marshalled on its own into a DirEntry.
                byte[] entryBytes = new byte[32];
                Array.Copy(_dirData, (int)_dirPos, entryBytes, 0, 32);

                GCHandle handle = GCHandle.Alloc(entryBytes, GCHandleType.Pinned);
                try
                {
                    entry = (DirEntry)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(DirEntry))!;
                }
                finally
                {
                    handle.Free();
                }

                // A suspicious slot is never returned, though the backward long-name walk of a
                // later short entry does not re-test it.
                bool sus = false;

                // Check for "padded" sectors
                byte firstbyte = _dirData[_dirPos];
                // 32 identical bytes, such as zero fill or padding, mark the slot as unusable.
                bool onebyte = true;
                for (int i = 1; i < 32; i++)
                {
                    if (firstbyte != _dirData[_dirPos + i])
                    {
                        onebyte = false;
                        break;
                    }
                }
                if (onebyte)
                    sus = true;

                // Advanced before the checks, so every continue moves on to the next slot.
                _dirPos += 32;

                // Check for long filename
                bool longName = (entry.Attribute & 0x3F) == 0x0F;
                // Long-name slots are never returned themselves; they are gathered below by
                // walking back from the short entry that follows them.
                if (longName)
                {
                    // Long-name slots carry zero in the cluster field and in the type byte.
                    if (entry.FirstClusterLO_LFN != 0 || entry.Type != 0)
                        sus = true;

                    if (entry.Ord != 0xE5 && entry.Ord != 0x00)
                    {
                        // The sequence number with the last-part flag 0x40 masked out must be at
                        // most 20: 0x43 gives 3, while 0x55 gives 21 and is rejected. Slots
                        // holding 0xE5 or 0 there are not checked.
                        if ((entry.Ord & 0xBF) > 20)
                            sus = true;
                    }
                }
                else
                {
                    // Validate timestamps
                    if (entry.CrtTimeTenth > 199 ||
                        new DirEntryTime(entry.CrtTime).Hours > 23 ||
                        new DirEntryTime(entry.CrtTime).Minutes > 59 ||
                        new DirEntryTime(entry.CrtTime).TwoSeconds > 29 ||
                        new DirEntryDate(entry.CrtDate).Month > 12 ||
                        new DirEntryDate(entry.AccDate).Month > 12 ||
                        new DirEntryTime(entry.WriteTime).Hours > 23 ||
                        new DirEntryTime(entry.WriteTime).Minutes > 59 ||
                        new DirEntryTime(entry.WriteTime).TwoSeconds > 29 ||
                        new DirEntryDate(entry.WriteDate).Month > 12)
                    {
                        // Day values are not checked here.
                        sus = true;
                    }

                    // Check for space as first character
                    if (entry.Name[0] == 0x20)
                        sus = true;

                    // Check for valid filename characters
                    int nstart = entry.Name[0] == 0xE5 || entry.Name[0] == 0x05 ? 1 : 0;
                    // The first name byte is skipped when it holds 0xE5 or 0x05, since there it is
                    // a marker rather than a name character.
                    for (int i = nstart; i < 11; i++)
                    {
                        // Bytes below 32 other than zero are control characters.
                        if (entry.Name[i] != 0 && entry.Name[i] < 32)
                        {
                            sus = true;
                            break;
                        }
                        // Check for invalid filename characters
                        // Forbidden: " * + , / : ; < = > ? [ \ ] |
                        // A dot is only accepted in the first two positions
                        if (entry.Name[i] == 0x22 || entry.Name[i] == 0x2A ||
                            entry.Name[i] == 0x2B || entry.Name[i] == 0x2C ||
                            (entry.Name[i] == 0x2E && i > 1) ||
                            entry.Name[i] == 0x2F || entry.Name[i] == 0x3A ||
                            entry.Name[i] == 0x3B || entry.Name[i] == 0x3C ||
                            entry.Name[i] == 0x3D || entry.Name[i] == 0x3E ||
                            entry.Name[i] == 0x3F || entry.Name[i] == 0x5B ||
                            entry.Name[i] == 0x5C || entry.Name[i] == 0x5D ||
                            entry.Name[i] == 0x7C)
                        {
                            sus = true;
                            break;
                        }
                    }
                }

                // Only plausible short entries produce a result; volume labels, with attribute bit
                // 0x08, are skipped.
                if (!sus && !longName && (entry.Attribute & 0x08) == 0)
                {
                    // Get long filename if it exists
                    name = string.Empty;
                    deleted = false;
                    byte chk = 0;
                    // Starts at the slot just read and walks backwards one slot at a time, since
                    // long-name parts sit directly before their short entry in reverse order.
                    uint pos = _dirPos - 32;

                    // Offset 0 has no slot in front of it, which ends the walk.
                    while (pos != 0)
                    {
                        pos -= 32;
                        byte[] lfnBytes = new byte[32];
                        Array.Copy(_dirData, (int)pos, lfnBytes, 0, 32);

                        DirEntry entryLFN;
                        GCHandle lfnHandle = GCHandle.Alloc(lfnBytes, GCHandleType.Pinned);
                        try
                        {
                            entryLFN = (DirEntry)Marshal.PtrToStructure(lfnHandle.AddrOfPinnedObject(), typeof(DirEntry))!;
                        }
                        finally
                        {
                            lfnHandle.Free();
                        }

                        // The first slot that is not a long-name part ends the name.
                        bool isLFN = (entryLFN.Attribute & 0x3F) == 0x0F;
                        if (!isLFN)
                            break;

                        // The deletion state and the checksum are settled on the first long-name
                        // part met.
                        if (name == string.Empty)
                        {
                            // First time getting 13 bytes - check if deleted
                            if (entry.Name[0] == 0xE5 || (entry.Name[0] == 0 && entry.Name[1] != 0))
                            {
                                // 0xE5, or a zero first byte followed by a nonzero one, marks the
                                // short entry as deleted.
                                deleted = true;
                                
                                // Recover the first character from the long name
                                char recovery = System.Text.Encoding.Unicode.GetChars(entryLFN.Name1_5, 0, 2)[0];
                                // Deletion overwrote the short name's first byte, which would
                                // break the checksum, so it is rebuilt from the uppercased first
                                // character of the long name; e.g. a long name starting with "r"
                                // restores "R". The caller receives the restored byte in entry.
                                entry.Name[0] = (byte)char.ToUpper(recovery);
                            }
                            else if (entry.Name[1] == 0)
                            {
                                // Skips this part and leaves the name empty, so the short-name
                                // branch below then skips the entry as well.
                                continue;
                            }
                            chk = CalcCheckSum(entry.Name);
                        }

                        // A part whose checksum differs belongs to another entry; the walk stops
                        // and keeps what was collected.
                        if (entryLFN.ChkSum != chk)
                            break;

                        // 13 bytes per long name entry
                        char[] str = new char[13];
                        // Each part holds 13 UTF-16 characters in three fields of 5, 6 and 2
                        // characters, copied to positions 0, 5 and 11.
                        System.Text.Encoding.Unicode.GetChars(entryLFN.Name1_5, 0, 10, str, 0);
                        System.Text.Encoding.Unicode.GetChars(entryLFN.Name6_11, 0, 12, str, 5);
                        System.Text.Encoding.Unicode.GetChars(entryLFN.Name12_13, 0, 4, str, 11);

                        int len = 0;
                        for (int i = 0; i < 13; i++)
                        {
                            // A 0x0000 terminator or 0xFFFF padding ends the characters of the
                            // part.
                            if (str[i] == 0 || str[i] == 0xFFFF)
                                break;
                            len++;
                        }

                        // Walking back meets the parts first to last, so each one is appended.
                        name += new string(str, 0, len);

                        // Stops after a part shorter than 13 characters or on a part flagged 0x40
                        // as the last one. An Ord of 0xE5 is excluded from that test because the
                        // deletion marker itself has the 0x40 bit set.
                        if (len < 13 || ((entryLFN.Ord & 0x40) == 0x40 && entryLFN.Ord != 0xE5))
                            break;
                    }

                    // Get short filename if no long one
                    if (name == string.Empty)
                    {
                        // A deleted short name has lost its first character, so it is written as
                        // "_" and only bytes 1 to 7 are kept; e.g. 0xE5 "EPORT  " with "TXT"
                        // becomes "_EPORT.TXT".
                        if (entry.Name[0] == 0xE5 || (entry.Name[0] == 0 && entry.Name[1] != 0))
                        {
                            deleted = true;
                            name = "_" + System.Text.Encoding.ASCII.GetString(entry.Name, 1, 7).TrimEnd();
                        }
                        else
                        {
                            // Return only in-use entries with names
                            if (entry.Name[1] == 0)
                                continue;
                            
                            // Bytes 0 to 7 are the base name, padded with spaces.
                            name = System.Text.Encoding.ASCII.GetString(entry.Name, 0, 8).TrimEnd();
                        }

                        // Attach extension if exists
                        if (entry.Name[8] != 0x20 || entry.Name[9] != 0x20 || entry.Name[10] != 0x20)
                        {
                            // Bytes 8 to 10 hold the extension; an all-space extension adds no
                            // dot.
                            string ext = System.Text.Encoding.ASCII.GetString(entry.Name, 8, 3).TrimEnd();
                            if (!string.IsNullOrEmpty(ext))
                                name += "." + ext;
                        }
                    }

                    // Also removes trailing spaces left by long-name parts.
                    name = name.TrimEnd();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks a cluster to see if it's valid for the given file/directory.
        /// </summary>
        private byte CheckCluster(uint cluster, FileInfo file)
        {
            // Judges one candidate cluster for a deleted entry: 0 rejects it, 1 accepts it, 2
            // accepts a file cluster that is free in the FAT. BuildClusterChain adds these up, so
            // a run through free clusters outscores one through allocated clusters. Time
            // comparisons use the later of the write and last access times.
            ulong checkTime = file.WriteTime;
            if (file.LastAccessTime > checkTime)
                checkTime = file.LastAccessTime;

            // Free means an entry of 0 or 1, or 0x0FFFFFF7, which is both the bad marker and what
            // a failed read returns.
            uint fati = GetFATEntry(cluster);
            bool free = fati == 0 || fati == 1 || fati == 0x0FFFFFF7;

            // Linear pass over every run so far, so the cost grows with the number of runs.
            foreach (var run in _runList)
            {
                if (cluster >= run.Start && cluster < run.Start + run.Count)
                {
                    // A cluster inside a live entry's run is rejected when that entry was created
                    // before the candidate's creation time or before its last write or access; it
                    // passes only when the live entry was created no earlier than both.
                    if (!run.File.IsDeleted)
                    {
                        if (run.File.CreationTime < file.CreationTime)
                            return 0;
                        if (run.File.CreationTime < checkTime)
                            return 0;
                    }

                    // A directory never takes a cluster from any other directory's run, live or
                    // deleted.
                    if (file.IsDirectory && run.File.IsDirectory)
                        return 0;
                }
            }

            if (file.IsDirectory)
            {
                // A deleted directory may only take clusters that are free in the FAT.
                if (!free)
                    return 0;

                // Clusters already found not to hold directory entries are rejected without a
                // read.
                if (_noDirClusters.Contains(cluster))
                    return 0;

                ulong sector = ClusterToSector(cluster);
                if (sector == ulong.MaxValue)
                    return 0;

                // Reads the whole cluster to test it as directory data.
                uint size = _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
                byte[] data = new byte[size];
                if (!ReadSectors(sector, _partitionData.SectorsPerCluster, data))
                    return 0;

                // Check cluster for padded sectors (32 bytes of same value)
                bool onebyte = true;
                byte firstbyte = data[0];
                for (int i = 1; i < 32 && i < data.Length; i++)
                {
                    if (data[i] != firstbyte)
                    {
                        onebyte = false;
                        break;
                    }
                }
                // Identical first 32 bytes mean padding, not entries; the result is cached.
                if (onebyte)
                {
                    _noDirClusters.Add(cluster);
                    return 0;
                }

                int n = 0;
                bool gotsome = false;

                while (n + 32 <= data.Length)
                {
                    // A first slot beginning with two zero bytes is passed over, but if the second
                    // slot also begins that way the cluster is taken to hold no entries.
                    if (n == 0 && data[0] == 0 && data[1] == 0)
                    {
                        n += 32;
                        if (n < data.Length && data[n] == 0 && data[n + 1] == 0)
                        {
                            _noDirClusters.Add(cluster);
                            return 0;
                        }
                    }
                    else
                    {
                        // Remaining slots get the same long-name and short-name checks as
                        // GetNextDirEntry, except that any failing slot rejects the whole cluster
                        // and caches it.
                        byte[] entryBytes = new byte[32];
                        Array.Copy(data, n, entryBytes, 0, 32);

                        DirEntry entry;
                        GCHandle handle = GCHandle.Alloc(entryBytes, GCHandleType.Pinned);
                        try
                        {
                            entry = (DirEntry)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(DirEntry))!;
                        }
                        finally
                        {
                            handle.Free();
                        }

                        bool longName = (entry.Attribute & 0x3F) == 0x0F;
                        if (longName)
                        {
                            if (entry.FirstClusterLO_LFN != 0 || entry.Type != 0)
                            {
                                _noDirClusters.Add(cluster);
                                return 0;
                            }
                            if (entry.Ord != 0xE5 && entry.Ord != 0x00)
                            {
                                if ((entry.Ord & 0xBF) > 20)
                                {
                                    _noDirClusters.Add(cluster);
                                    return 0;
                                }
                            }
                            gotsome = true;
                        }
                        else
                        {
                            if (entry.CrtTimeTenth > 199 ||
                                new DirEntryTime(entry.CrtTime).Hours > 23 ||
                                new DirEntryTime(entry.CrtTime).Minutes > 59 ||
                                new DirEntryTime(entry.CrtTime).TwoSeconds > 29 ||
                                new DirEntryTime(entry.WriteTime).Hours > 23 ||
                                new DirEntryTime(entry.WriteTime).Minutes > 59 ||
                                new DirEntryTime(entry.WriteTime).TwoSeconds > 29 ||
                                new DirEntryDate(entry.CrtDate).Month > 12 ||
                                new DirEntryDate(entry.AccDate).Month > 12 ||
                                new DirEntryDate(entry.WriteDate).Month > 12)
                            {
                                _noDirClusters.Add(cluster);
                                return 0;
                            }

                            if (entry.Name[0] == 0x20)
                            {
                                _noDirClusters.Add(cluster);
                                return 0;
                            }

                            int nstart = entry.Name[0] == 0xE5 || entry.Name[0] == 0x05 ? 1 : 0;
                            for (int i = nstart; i < 11; i++)
                            {
                                if (entry.Name[i] != 0 && entry.Name[i] < 32)
                                {
                                    _noDirClusters.Add(cluster);
                                    return 0;
                                }
                                // Check for invalid filename characters
                                // Forbidden: " * + , / : ; < = > ? [ \ ] |
                                // A dot is only accepted in the first two positions
                                if (entry.Name[i] == 0x22 || entry.Name[i] == 0x2A ||
                                    entry.Name[i] == 0x2B || entry.Name[i] == 0x2C ||
                                    (entry.Name[i] == 0x2E && i > 1) ||
                                    entry.Name[i] == 0x2F || entry.Name[i] == 0x3A ||
                                    entry.Name[i] == 0x3B || entry.Name[i] == 0x3C ||
                                    entry.Name[i] == 0x3D || entry.Name[i] == 0x3E ||
                                    entry.Name[i] == 0x3F || entry.Name[i] == 0x5B ||
                                    entry.Name[i] == 0x5C || entry.Name[i] == 0x5D ||
                                    entry.Name[i] == 0x7C)
                                {
                                    _noDirClusters.Add(cluster);
                                    return 0;
                                }
                            }
                            gotsome = true;
                        }
                        n += 32;
                    }
                }

                // At least one slot must have passed the checks.
                if (!gotsome)
                {
                    _noDirClusters.Add(cluster);
                    return 0;
                }
            }
            else
            {
                // An allocated file cluster that passed the run checks above still counts, at the
                // lower value 1.
                if (free)
                    return 2;
            }

            return 1;
        }

        /// <summary>
        /// Builds the cluster chain for a file/directory.
        /// </summary>
        private bool BuildClusterChain(FileInfo file)
        {
            // The start cluster parked in Clusters is read back and Clusters reset, so a failure
            // leaves it zero.
            uint clNr = (uint)file.Clusters;
            file.Clusters = 0;

            // Only real data cluster numbers, 2 to _clusterCount + 1, can start a chain.
            if (clNr < 2 || clNr > _clusterCount + 1)
                return false;

            ulong clusters = 0;

            if (file.IsDirectory)
            {
                // Directories must be contiguous
                if (_bitsPerFATEntry == 32 && (clNr & 0xFFFF0000) == 0)
                {
                    // On FAT32 a start cluster below 65536 may lack its high word, so candidates
                    // 65536 apart are tried until one passes CheckCluster: 0x1234, then 0x11234,
                    // 0x21234 and so on. If none passes, the start ends past the last cluster and
                    // the loop below finds no clusters.
                    uint cl2 = clNr;
                    if (cl2 < 2)
                        cl2 += 65536;

                    while (cl2 <= _clusterCount + 1 && CheckCluster(cl2, file) == 0)
                    {
                        cl2 += 65536;
                    }
                    clNr = cl2;
                }

                // The run grows while consecutive clusters keep passing, so a directory's length
                // comes from the disk rather than from its entry.
                uint cl3 = clNr;
                while (cl3 <= _clusterCount + 1 && CheckCluster(cl3, file) > 0)
                {
                    cl3++;
                    clusters++;
                }
            }
            else
            {
                ulong clSize = _partitionData.SectorsPerCluster * (ulong)_partitionData.BytesPerSector;
                // Clusters needed for the size, rounded up: 10000 bytes with 4096-byte clusters
                // give 2 with a remainder, so 3.
                ulong clNeed1 = file.Size / clSize;
                if (file.Size % clSize != 0)
                    clNeed1++;

                // Taken only on FAT32 when the stored start has no high word; a start of 2 is
                // moved to 65538 before the search.
                if (_bitsPerFATEntry == 32 && (clNr & 0xFFFF0000) == 0)
                {
                    // High word of the start cluster may be missing - try each 64K offset
                    if (clNr <= 2)
                        clNr += 65536;

                    // Each offset is tried only while its whole run of clNeed1 clusters fits on
                    // the volume.
                    ulong clNeed2 = clNeed1 - 1;
                    uint best_clusters = 0;
                    uint best_cl = clNr;
                    uint best_spread = 0;
                    // Each candidate scores the number of leading clusters CheckCluster accepts,
                    // up to clNeed1; a longer match wins, and equal lengths go to the larger sum
                    // of values, that is, more free clusters. The search stops at the first
                    // full-length match. E.g. needing 3, an offset passing 2 clusters valued 2 and
                    // 2 beats one passing 2 valued 1 and 1.
                    for (uint cl2 = clNr; cl2 + clNeed2 <= _clusterCount + 1 && best_clusters < clNeed1; cl2 += 65536)
                    {
                        uint clusters2 = 0;
                        uint cl3 = cl2;
                        uint spread = 0;
                        while (clusters2 < clNeed1)
                        {
                            byte value = CheckCluster(cl3, file);
                            if (value == 0)
                            {
                                break;
                            }
                            spread += value;
                            cl3++;
                            clusters2++;
                        }

                        if (clusters2 == best_clusters && spread > best_spread ||
                            clusters2 > best_clusters)
                        {
                            best_clusters = clusters2;
                            best_cl = cl2;
                            best_spread = spread;
                        }
                    }

                    // Progress counts only the clusters that matched.
                    _clustersFinished += best_clusters;
                    // The run always covers the full size-derived count, starting at the best
                    // offset, even when fewer clusters matched there; with no match at all it
                    // starts at the first offset tried.
                    if (best_clusters != clNeed1)
                        clusters = clNeed1;
                    else
                        clusters = best_clusters;
                    clNr = best_cl;
                }
                else
                {
                    // Without the search, the file is taken to occupy clNeed1 clusters straight
                    // from its stored start, with no checks.
                    clusters = clNeed1;
                }
            }

            // A zero count, e.g. from a zero-length file or a directory whose first cluster was
            // rejected, leaves the entry unreconstructed.
            if (clusters != 0)
            {
                file.Runs.Add(new Run 
                { 
                    Vcn = 0, 
                    Start = clNr, 
                    Count = clusters 
                });
                // Reconstructed entries always get a single run at Vcn 0.
                file.Clusters = clusters;
                file.RunsComplete = true;

                // Add to cluster lookup
                _runList.Add(new RunInfo
                {
                    Start = clNr,
                    Count = clusters,
                    File = file
                });

                // Recalculate size
                if (file.IsDirectory)
                {
                    // Same size rule as for live directories.
                    file.Size = clusters * _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
                }

                return true;
            }

            return false;
        }
    }
}
