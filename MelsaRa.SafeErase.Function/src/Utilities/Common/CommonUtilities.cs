/*
 * Static helpers for the erase tasks: size arithmetic, administrator checks, exception formatting
 * for the log, and file-system walks. GetDirectorySize sums bytes recursively, while
 * GetFilesOfFoldersRecursive turns a folder tree into a flat list of FileTarget and FolderTarget
 * entries, using GetDirectorySize, GetFileSize and the two listing helpers. The file-system
 * helpers swallow errors and fall back to 0 or an empty array, logging unexpected ones through
 * LogException, so callers get partial results instead of exceptions.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Core;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.Base.Security;
using System.Security.Principal;

namespace MelsaRa.SafeErase.Function.Utilities.Common
{
    public class CommonUtilities
    {
        /// <summary>
        /// Caches the role check of IsStartedAsAdministrator; null means it has not been queried
        /// yet.
        /// </summary>
        private static bool? _IsStartedAsAdministrator = null;
        /// <summary>
        /// Divides by 1024 raised to the power that matches the unit and rounds up, so 1536 bytes
        /// as "KB" gives ceiling(1.5) = 2 and any value above zero never shows as 0; an unknown
        /// unit returns the rounded-up byte count.
        /// </summary>
        public static double ConvertSize(double bytes, string type)
        {
            try
            {
                return type switch
                {
                    "BY" => Math.Ceiling(bytes),
                    "KB" => Math.Ceiling(bytes / 1024),
                    "MB" => Math.Ceiling(bytes / CalculateSquare(1024)),
                    "GB" => Math.Ceiling(bytes / CalculateCube(1024)),
                    _ => Math.Ceiling(bytes),
                };
            }
            catch (Exception ex)
            {
                Log?.Error(ex, $"Failed to convert size: {bytes} {type}");
                return 0;
            }
        }
        public static double CalculateSquare(int number)
        {
            return Math.Pow(number, 2);
        }
        public static double CalculateCube(int number)
        {
            return Math.Pow(number, 3);
        }
        /// <summary>
        /// Writes message, type and stack trace, then recurses into InnerException under a banner,
        /// so a chain of three exceptions yields three sections from outermost to innermost.
        /// </summary>
        private static string? GetFormatedException(Exception? ex)
        {
            if (ex is null)
                return null;
            string formatedException = ex.Message + Environment.NewLine;
            formatedException += "-----------------------------" + Environment.NewLine;
            formatedException += ex.GetType()?.ToString() + Environment.NewLine;
            formatedException += ex.StackTrace + Environment.NewLine;
            formatedException += Environment.NewLine + Environment.NewLine;
            if (ex.InnerException is null)
                return formatedException;

            formatedException += "**********************************" + Environment.NewLine;
            formatedException += "*****     InnerException     *****" + Environment.NewLine;
            formatedException += "**********************************" + Environment.NewLine;
            formatedException += Environment.NewLine;
            formatedException += GetFormatedException(ex.InnerException);
            return formatedException;
        }
        public static bool UserIsAdministrator
        {
            get
            {
                return UserRole.IsAdministrator;
            }
        }
        /// <summary>
        /// The first read asks Windows whether the current identity is in the built-in
        /// Administrators role; later reads return the cached answer.
        /// </summary>
        public static bool IsStartedAsAdministrator
        {
            get
            {
                if (_IsStartedAsAdministrator != null)
                    return (bool)_IsStartedAsAdministrator;

                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new(identity);
                _IsStartedAsAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);
                return (bool)_IsStartedAsAdministrator;
            }
        }
        /// <summary>
        /// Adds the lengths of the files directly in path, then recurses into each subfolder; with
        /// doNotResolveReparsePointTarget true, a reparse-point folder at any depth counts as 0
        /// because the flag is passed down.
        /// </summary>
        public static long GetDirectorySize(string path, bool doNotResolveReparsePointTarget)
        {
            try
            {
                if (!Directory.Exists(path))
                    return 0;
                DirectoryInfo directoryInfo = new(path);
                if (directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint) && doNotResolveReparsePointTarget)
                    return 0;
                string[] files = Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly);
                long sizeInBytes = 0;
                // An exception while reading a file here drops the whole sum for this folder,
                // since every catch returns 0; a failure inside a subfolder zeroes only that
                // subfolder.
                foreach (var file in files)
                {
                    FileInfo fileInfo = new(file);
                    sizeInBytes += fileInfo.Length;
                }
                DirectoryInfo[] subDirectories = directoryInfo.GetDirectories("*.*", SearchOption.TopDirectoryOnly);
                foreach (var dir in subDirectories)
                    sizeInBytes += GetDirectorySize(dir.FullName, doNotResolveReparsePointTarget);
                return sizeInBytes;
            }
            catch (DirectoryNotFoundException)
            {
                return 0;
            }
            catch (FileNotFoundException)
            {
                return 0;
            }
            catch (Exception ex)
            {
                LogException(ex);
                return 0;
            }
        }
        public static string[] GetFilesOfFolder(string folderPath)
        {
            try
            {
                return Directory.GetFiles(folderPath);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return [];
        }
        public static DirectoryInfo[] GetFoldersOfFolder(DirectoryInfo parentDir)
        {
            try
            {
                return parentDir.GetDirectories();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return [];
        }
        public static long GetFileSize(string fileName)
        {
            try
            {
                FileInfo fileInfo = new(fileName);
                return fileInfo.Length;
            }
            catch (Exception)
            {
            }
            return 0;
        }
        /// <summary>
        /// Walks depth-first and puts each folder's contents before the folder itself: first
        /// everything from its subfolders, then its own files, then its FolderTarget if
        /// includeFolder is set.
        /// </summary>
        public static List<EraseTarget> GetFilesOfFoldersRecursive(string folderName,
            bool includeFolder, bool resolveReparsePoints)
        {
            List<EraseTarget> files = [];

            DirectoryInfo folder = new(folderName);
            // resolveReparsePoints only lets the starting folder be entered when it is a reparse
            // point; recursive calls pass false, and reparse-point subfolders are skipped below
            // without even a folder entry.
            if ((folder.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint
                || resolveReparsePoints)
            {
                var subDirs = GetFoldersOfFolder(folder);
                foreach (DirectoryInfo subDir in subDirs)
                {
                    if ((subDir.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                        files.AddRange(GetFilesOfFoldersRecursive(subDir.FullName, true, false));
                }

                string[] filesOfCurrentFolder = GetFilesOfFolder(folderName);
                foreach (var file in filesOfCurrentFolder)
                    files.Add(new FileTarget(file, GetFileSize(file)));
            }
            if (includeFolder)
            {
                // A reparse-point starting folder still gets an entry when includeFolder is set,
                // flagged IsReparsePoint and sized 0 because GetDirectorySize is told not to
                // follow it.
                FolderTarget folderTarget = new(folderName, GetDirectorySize(folderName, true), false)
                {
                    IsReparsePoint = (folder.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint
                };
                files.Add(folderTarget);
            }
            return files;
        }
        /// <summary>
        /// Null is ignored; otherwise the formatted chain is framed by a banner and an end marker
        /// and written as one error entry.
        /// </summary>
        public static void LogException(Exception? ex)
        {
            if (ex is null)
                return;
            string log = "*****************************" + Environment.NewLine;
            log += "*****     Exception     *****" + Environment.NewLine;
            log += "*****************************" + Environment.NewLine;
            log += GetFormatedException(ex);
            log += "Exception END";
            Log?.Error(ex, log, []);

        }
        /// <summary>
        /// Returns true as soon as one non-empty name matches a running process; a null or empty
        /// list, no match, or any failure while querying gives false.
        /// </summary>
        public static bool ProcessesFound(List<string> processNames)
        {
            if (processNames == null || processNames.Count == 0)
                return false;

            try
            {
                foreach (var processName in processNames)
                {
                    if (string.IsNullOrEmpty(processName))
                        continue;

                    if (System.Diagnostics.Process.GetProcessesByName(processName).Length > 0)
                        return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
