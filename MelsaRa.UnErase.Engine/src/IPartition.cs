/*
 * Declares the public contract of a partition: its identity, its detected file system, a scan that
 * collects deleted entries, and file-level listing, reading, searching and restoring. Long
 * operations take a ProgressCallback, which receives a percent value and returns a bool.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.UnErase.Engine
{
    public delegate bool ProgressCallback(byte percent);
    public delegate bool ConsiderFoundFileCallback(string fileName);

    public enum FileSystemType
    {
        Unknown,
        Raw,
        NTFS,
        FAT,
        FAT32,
        ExFAT
    }

    public interface IPartition : IDisposable
    {
        PartitionData PartitionInfo { get; }

        FileSystemType FileSystemType { get; }

        FileBlacklist Blacklist { get; }

        bool Scan(ProgressCallback progressCallback = null, bool deletedRecordsOnly = false,ConsiderFoundFileCallback considerFoundFileCallback = null);

        List<FileInfo> GetFileList(bool fullInfo = false);

        ulong DeletedFileCount { get; }

        ulong DeletedFolderCount { get; }

        bool RestoreFile(FileInfo file, string targetDirectory, ProgressCallback progressCallback = null);

        bool RestoreFile(FileInfo file, string targetDirectory, bool preserveStructure,  ProgressCallback progressCallback = null);

        bool FindString(FileInfo file, string searchString, ProgressCallback progressCallback = null);

        long ReadFile(FileInfo file, byte[] buffer, ulong fileByteIndex = 0, ulong byteLength = 0);

        byte[] TestReadBootSector();
    }
}
