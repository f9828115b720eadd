namespace MelsaRa.SafeErase.Function.Core
{
    using Logging = MelsaRa.Shared.Lib.Base.Logging;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Overwrites the cluster tips of a volume's files: the unused bytes between a file's end and
    /// the end of its last cluster, which still hold what was stored there before.
    /// </summary>
    public class ClusterTipWiper
    {
        /// <summary>
        /// Used when the volume's cluster size can't be read.
        /// </summary>
        private const int DefaultClusterSize = 4096;

        /// <summary>
        /// Number of files whose tips could not be overwritten (in use, no access) in the last run.
        /// </summary>
        public int Errors { get; private set; }

        /// <summary>
        /// Number of files whose tips were overwritten in the last run.
        /// </summary>
        public int Wiped { get; private set; }

        /// <summary>
        /// Walks the volume's files and writes each fill pass over every tip; each file gets its
        /// length and times back afterwards. Files that can't be opened are counted in Errors and
        /// skipped. Returns false only when the callback stops the run.
        /// </summary>
        public bool WipeClusterTips(string volumePath, List<IFillMethod> fillMethods, EraseProgressCallback? progressCallback)
        {
            Errors = 0;
            Wiped = 0;
            int clusterSize = GetClusterSize(volumePath);
            var files = EnumerateFiles(volumePath);

            for (int i = 0; i < files.Count; i++)
            {
                string file = files[i];
                try
                {
                    if (WipeTip(file, clusterSize, fillMethods))
                        Wiped++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Errors++;
                    Logging.Internals.Log?.Debug("Cluster tip of {0} not overwritten: {1}", file, ex.Message);
                }

                var progressData = new EraseProgressData
                {
                    ProcessStep = EraseProgressData.ProcessingStep.FreeSpaceErasing,
                    ItemName = file,
                    ItemCurrent = i + 1,
                    ItemTotal = files.Count,
                    PassCurrent = fillMethods.Count,
                    PassTotal = fillMethods.Count,
                    Progress = (int)((i + 1) * 100L / files.Count)
                };
                if (progressCallback != null && !progressCallback(progressData))
                    return false;
            }
            return true;
        }

        private static bool WipeTip(string file, int clusterSize, List<IFillMethod> fillMethods)
        {
            var info = new FileInfo(file);
            long length = info.Length;
            int tip = (int)(length % clusterSize);
            // A file ending on a cluster boundary has no tip; an empty one has no cluster.
            if (length == 0 || tip == 0)
                return false;

            var attributes = info.Attributes;
            var created = info.CreationTimeUtc;
            var written = info.LastWriteTimeUtc;
            var accessed = info.LastAccessTimeUtc;
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
                {
                    // The length is taken again under the exclusive open: a file that grew since is
                    // wiped past its new end, not over its new data.
                    length = stream.Length;
                    tip = (int)(length % clusterSize);
                    if (tip == 0)
                        return false;
                    var buffer = new byte[clusterSize - tip];
                    foreach (var fillMethod in fillMethods)
                    {
                        fillMethod.Fill(buffer, 0, buffer.Length);
                        stream.Seek(length, SeekOrigin.Begin);
                        stream.Write(buffer, 0, buffer.Length);
                        stream.Flush(true);
                    }
                    // The file gets its length back; the tip keeps the last pass.
                    stream.SetLength(length);
                }
            }
            finally
            {
                File.SetCreationTimeUtc(file, created);
                File.SetLastWriteTimeUtc(file, written);
                File.SetLastAccessTimeUtc(file, accessed);
                File.SetAttributes(file, attributes);
            }
            return true;
        }

        /// <summary>
        /// All files below the root; reparse points are not followed and unreadable folders are
        /// skipped.
        /// </summary>
        private static List<string> EnumerateFiles(string volumePath)
        {
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            return new List<string>(Directory.EnumerateFiles(volumePath, "*", options));
        }

        private static int GetClusterSize(string volumePath)
        {
            if (OperatingSystem.IsWindows() &&
                GetDiskFreeSpace(Path.GetPathRoot(volumePath), out uint sectorsPerCluster, out uint bytesPerSector, out _, out _))
                return (int)(sectorsPerCluster * bytesPerSector);
            return DefaultClusterSize;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetDiskFreeSpaceW")]
        private static extern bool GetDiskFreeSpace(string? lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);
    }
}
