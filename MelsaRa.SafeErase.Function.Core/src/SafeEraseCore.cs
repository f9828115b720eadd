/*
 * Overwrites files or whole directory trees with the pass list from EraseMethodFactory, then
 * renames and deletes them. WipeFile and WipeDirectory validate input and build the list; both
 * feed WipeFileInternal, which writes each pass over the full length and flushes it to disk. It
 * then renames the file through ScrambleFileName, wipes Windows alternate data streams under the
 * new name, and deletes it. Argument and not-found checks throw, but later exceptions go to
 * ErrorHandler and the progress callback, and the method returns false. A callback returning false
 * stops a wipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Core;

public class SafeEraseCore
{
    /// <summary>
    /// Each write is at most this size, so a 150,000-byte file takes chunks of 65,536, 65,536 and
    /// 18,928 bytes per pass.
    /// </summary>
    private const int DefaultBufferSize = 65536;

    /// <summary>
    /// Native stream enumeration, reached only on Windows.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstStreamW(string lpFileName, int InfoLevel, out WIN32_FIND_STREAM_DATA lpFindStreamData, int dwFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextStreamW(IntPtr hFindStream, out WIN32_FIND_STREAM_DATA lpFindStreamData);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindClose(IntPtr hFindFile);

    /// <summary>
    /// Mirrors the native stream record, with the name inlined as a fixed 296-character UTF-16
    /// buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WIN32_FIND_STREAM_DATA
    {
        public long StreamSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
        public string cStreamName;
    }

    /// <summary>
    /// The failure value from FindFirstStreamW.
    /// </summary>
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    /// <summary>
    /// This hook is shared by all calls and threads, and it receives each caught exception with a
    /// message naming the item. When it is null, errors reach only the progress callback, if there
    /// is one.
    /// </summary>
    public static Action<System.Exception, string>? ErrorHandler { get; set; }

    /// <summary>
    /// File.Exists is false for a directory path, so passing a directory here throws
    /// FileNotFoundException.
    /// </summary>
    public static bool WipeFile(string fileName, EraseMethod method, EraseProgressCallback? progressCallback = null)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new System.ArgumentException("File name cannot be null or empty.", nameof(fileName));
        }
        if (!File.Exists(fileName))
        {
            throw new FileNotFoundException("File not found.", fileName);
        }

        var fillMethods = EraseMethodFactory.CreateFillMethods(method);
        return WipeFileInternal(fileName, fillMethods, progressCallback);
    }

    /// <summary>
    /// The same fillMethods list is reused for every file of a directory wipe, and the buffer is
    /// allocated once per file.
    /// </summary>
    private static bool WipeFileInternal(string fileName, List<IFillMethod> fillMethods, EraseProgressCallback? progressCallback)
    {
        // Errors are told under the name the caller knows, not the scrambled one.
        var originalName = fileName;
        try
        {
            var fileInfo = new FileInfo(fileName);
            // The size is read once before writing, and each pass writes exactly this many bytes.
            // A zero-length file gets no writes but is still renamed and deleted.
            var fileSize = fileInfo.Length;
            var buffer = new byte[DefaultBufferSize];

            // Reports item 1 of 1, even when WipeDirectory calls this for each of many files.
            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseStart,
                IsStepChange = true,
                ItemName = fileName,
                PassTotal = fillMethods.Count,
                ItemCurrent = 1,
                ItemTotal = 1,
            });

            // Runs before the first open for write access. Failures are ignored there, so a file
            // that stays read-only fails at the open and lands in the catch.
            ClearReadOnlyAttribute(fileName);

            for (var passIndex = 0; passIndex < fillMethods.Count; passIndex++)
            {
                var fillMethod = fillMethods[passIndex];

                // The file is reopened for every pass, and using var closes it at the end of each
                // iteration. FileShare.None blocks other opens while the pass writes.
                using var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Write, FileShare.None);
                fileStream.Seek(0, SeekOrigin.Begin);

                var bytesWritten = 0L;
                while (bytesWritten < fileSize)
                {
                    // The cast cannot overflow because Min caps the value at 65,536.
                    var chunkSize = (int)Math.Min(DefaultBufferSize, fileSize - bytesWritten);
                    fillMethod.Fill(buffer, 0, chunkSize);

                    fileStream.Write(buffer, 0, chunkSize);
                    bytesWritten += chunkSize;

                    // Fires after every chunk. Progress is per pass, so 131,072 of 150,000 bytes
                    // reports 87. Only an explicit false stops the wipe; a null callback yields
                    // null and the wipe continues.
                    var shouldContinue = progressCallback?.Invoke(new EraseProgressData
                    {
                        ProcessStep = EraseProgressData.ProcessingStep.Erase,
                        ItemName = fileName,
                        PassCurrent = passIndex + 1,
                        PassTotal = fillMethods.Count,
                        Progress = (int)(bytesWritten * 100.0 / fileSize),
                        ItemCurrent = 1,
                        ItemTotal = 1,
                    });

                    // Returns without renaming, deleting, or an EraseComplete event, so the file
                    // keeps its name and whatever passes already reached it.
                    if (shouldContinue == false)
                    {
                        return false;
                    }
                }
                // Asks the OS to push this pass to the device before the next pass reopens the
                // file.
                fileStream.Flush(flushToDisk: true);
            }

            // Returns the path the file is reported under afterwards, and the stream wipe and
            // deletion use this name.
            fileName = ScrambleFileName(fileName);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Uses the same passes as the main data. Failures inside are only sent to
                // ErrorHandler, so deletion still runs.
                WipeAlternateDataStreams(fileName, fillMethods);
            }

            File.Delete(fileName);

            // ItemDoneSize counts only the main stream's length.
            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                IsStepChange = true,
                IsItemDone = true,
                // The object as the caller knows it, not its scrambled last name.
                ItemName = originalName,
                ItemDoneSize = fileSize,
                Progress = 100,
            });

            return true;
        }
        catch (System.Exception ex)
        {
            // ErrorHandler runs first, then the callback gets an error event, and the method
            // returns false instead of throwing.
            ErrorHandler?.Invoke(ex, "Failed to wipe file: " + originalName);
            ReportError(progressCallback, originalName, ex);
            return false;
        }
    }

    public static bool WipeDirectory(string directoryPath, EraseMethod method, EraseProgressCallback progressCallback)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            throw new System.ArgumentException("Directory path cannot be null or empty.", nameof(directoryPath));
        }
        if (!Directory.Exists(directoryPath))
        {
            throw new DirectoryNotFoundException("Directory not found: " + directoryPath);
        }

        try
        {
            var fillMethods = EraseMethodFactory.CreateFillMethods(method);
            // Collects every file in all subdirectories before any wiping, so the set is fixed at
            // this moment.
            var files = Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories);

            // Reports the total file count. Each file then sends its own start event from
            // WipeFileInternal.
            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseStart,
                IsStepChange = true,
                ItemTotal = files.Length,
                PassTotal = fillMethods.Count,
            });

            foreach (var file in files)
            {
                // Stops at the first file that fails or is cancelled. Files already wiped stay
                // deleted, and the rest of the tree is left in place.
                if (!WipeFileInternal(file, fillMethods, progressCallback))
                {
                    return false;
                }
            }

            // Runs only after every file has been deleted. The rename comes first, then read-only
            // flags are cleared on the renamed tree so the recursive delete can remove its
            // folders.
            directoryPath = ScrambleDirectoryName(directoryPath);
            ClearReadOnlyRecursive(directoryPath);
            Directory.Delete(directoryPath, recursive: true);

            progressCallback?.Invoke(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                IsStepChange = true,
                Progress = 100,
            });

            return true;
        }
        catch (System.Exception ex)
        {
            // If the failure comes after the rename, directoryPath already holds the new name, so
            // the message carries that name.
            ErrorHandler?.Invoke(ex, "Failed to wipe directory: " + directoryPath);
            ReportError(progressCallback, directoryPath, ex);
            return false;
        }
    }

    /// <summary>
    /// Maps each cryptographic random byte onto the 36-character set by remainder; for example,
    /// byte 200 gives 200 % 36 = 20, which is 'U'.
    /// </summary>
    private static string GenerateRandomName(int length)
    {
        const string charset = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var result = new char[length];
        var randomBytes = new byte[length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(randomBytes);

        for (var i = 0; i < length; i++)
        {
            result[i] = charset[randomBytes[i] % charset.Length];
        }
        return new string(result);
    }

    /// <summary>
    /// Best effort: any exception is ignored, and the mask clears only ReadOnly while keeping the
    /// other attributes.
    /// </summary>
    private static void ClearReadOnlyAttribute(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears read-only on every subdirectory and on the directory itself so Directory.Delete with
    /// recursive set can remove them. Any exception is ignored.
    /// </summary>
    private static void ClearReadOnlyRecursive(string directoryPath)
    {
        try
        {
            foreach (var dir in Directory.GetDirectories(directoryPath, "*", SearchOption.AllDirectories))
            {
                ClearReadOnlyAttribute(dir);
            }
            ClearReadOnlyAttribute(directoryPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sends an EraseComplete event flagged as an error. The callback's return value is ignored,
    /// and anything it throws is swallowed so the error path never throws.
    /// </summary>
    private static void ReportError(EraseProgressCallback? progressCallback, string itemName, System.Exception ex)
    {
        if (progressCallback == null)
        {
            return;
        }
        try
        {
            progressCallback(new EraseProgressData
            {
                ProcessStep = EraseProgressData.ProcessingStep.EraseComplete,
                ItemName = itemName,
                IsError = true,
                Win32Error = ExtractWin32ErrorCode(ex),
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// HRESULTs of the form 0x8007xxxx carry a Win32 code in the low 16 bits, so 0x80070020 gives
    /// 32. Other HRESULTs, or a zero low word, fall back to 5.
    /// </summary>
    private static int ExtractWin32ErrorCode(System.Exception ex)
    {
        var hResult = (uint)ex.HResult;
        if ((hResult & 0xFFFF0000u) == 0x80070000u)
        {
            var code = (int)(hResult & 0xFFFF);
            return code != 0 ? code : 5;
        }
        return 5;
    }

    /// <summary>
    /// Renames twice: first to a random name, then to ZZZZZZZZ.ZZZ. Both random parts are at least
    /// 8 and 3 characters or as long as the originals, so "report.docx" first becomes 8 plus 4
    /// random characters. On any exception, it reports to ErrorHandler and returns the input path.
    /// </summary>
    private static string ScrambleFileName(string filePath)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            // A null directory means a root path, which is returned unchanged.
            if (directory == null)
            {
                return filePath;
            }

            var extension = Path.GetExtension(filePath);
            var nameLength = Math.Max(8, Path.GetFileNameWithoutExtension(filePath).Length);
            var extLength = Math.Max(3, extension.Length > 0 ? extension.Length - 1 : 0);

            var newName = GenerateRandomName(nameLength) + "." + GenerateRandomName(extLength);
            var newPath = Path.Combine(directory, newName);

            File.Move(filePath, newPath);

            const string zzNameBase = "ZZZZZZZZ.ZZZ";
            var zzPath = Path.Combine(directory, zzNameBase);
            // If the fixed name is already taken, a random four-character suffix is added.
            if (File.Exists(zzPath))
            {
                zzPath = Path.Combine(directory, "ZZZZZZZZ_" + GenerateRandomName(4) + ".ZZZ");
            }

            File.Move(newPath, zzPath);
            return zzPath;
        }
        catch (System.Exception ex)
        {
            ErrorHandler?.Invoke(ex, "Failed to scramble filename: " + filePath);
            return filePath;
        }
    }

    /// <summary>
    /// Same two-step rename as ScrambleFileName, without an extension: first a random name at least
    /// 8 characters long, then ZZZZZZZZ, or ZZZZZZZZ_ plus four random characters if that exists. A
    /// root path, which has no parent, is returned unchanged.
    /// </summary>
    private static string ScrambleDirectoryName(string directoryPath)
    {
        try
        {
            var parentDir = Directory.GetParent(directoryPath)?.FullName;
            if (parentDir == null)
            {
                return directoryPath;
            }

            var nameLength = Math.Max(8, new DirectoryInfo(directoryPath).Name.Length);
            var newName = GenerateRandomName(nameLength);
            var newPath = Path.Combine(parentDir, newName);

            Directory.Move(directoryPath, newPath);

            const string zzNameBase = "ZZZZZZZZ";
            var zzPath = Path.Combine(parentDir, zzNameBase);
            if (Directory.Exists(zzPath))
            {
                zzPath = Path.Combine(parentDir, "ZZZZZZZZ_" + GenerateRandomName(4));
            }

            Directory.Move(newPath, zzPath);
            return zzPath;
        }
        catch (System.Exception ex)
        {
            ErrorHandler?.Invoke(ex, "Failed to scramble directory name: " + directoryPath);
            return directoryPath;
        }
    }

    /// <summary>
    /// Each stream name comes back in the form :name:$DATA, so appending it to the file path opens
    /// that stream. Exceptions are reported but not rethrown.
    /// </summary>
    private static void WipeAlternateDataStreams(string fileName, List<IFillMethod> fillMethods)
    {
        try
        {
            var streams = EnumerateAlternateStreams(fileName);
            foreach (var streamName in streams)
            {
                var streamPath = fileName + streamName;
                WipeSingleStream(streamPath, fillMethods);
            }
        }
        catch (System.Exception ex)
        {
            ErrorHandler?.Invoke(ex, "Failed to wipe alternate data streams for: " + fileName);
        }
    }

    /// <summary>
    /// The native calls run lazily as the foreach pulls names, and the finally closes the handle
    /// when enumeration ends or is disposed. The unnamed main stream ::$DATA is skipped because
    /// WipeFileInternal already overwrote it.
    /// </summary>
    private static IEnumerable<string> EnumerateAlternateStreams(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            yield break;
        }

        // The first stream comes from this call itself, so it is checked before the
        // FindNextStreamW loop.
        var hFind = FindFirstStreamW(path, 0, out var data, 0);
        if (hFind == INVALID_HANDLE_VALUE)
        {
            yield break;
        }

        try
        {
            if (!data.cStreamName.Equals("::$DATA", StringComparison.OrdinalIgnoreCase))
            {
                yield return data.cStreamName;
            }

            while (FindNextStreamW(hFind, out data))
            {
                if (!data.cStreamName.Equals("::$DATA", StringComparison.OrdinalIgnoreCase))
                {
                    yield return data.cStreamName;
                }
            }
        }
        finally
        {
            FindClose(hFind);
        }
    }

    /// <summary>
    /// Runs the same pass loop as WipeFileInternal, without progress events or cancellation. Empty
    /// streams are skipped, and an exception here reaches ErrorHandler only, so the remaining
    /// streams are still wiped.
    /// </summary>
    private static void WipeSingleStream(string streamPath, List<IFillMethod> fillMethods)
    {
        try
        {
            var fileInfo = new FileInfo(streamPath);
            var fileSize = fileInfo.Length;
            if (fileSize == 0)
            {
                return;
            }

            var buffer = new byte[DefaultBufferSize];
            for (var passIndex = 0; passIndex < fillMethods.Count; passIndex++)
            {
                var fillMethod = fillMethods[passIndex];

                using var fileStream = new FileStream(streamPath, FileMode.Open, FileAccess.Write, FileShare.None);
                fileStream.Seek(0, SeekOrigin.Begin);

                var bytesWritten = 0L;
                while (bytesWritten < fileSize)
                {
                    var chunkSize = (int)Math.Min(DefaultBufferSize, fileSize - bytesWritten);
                    fillMethod.Fill(buffer, 0, chunkSize);
                    fileStream.Write(buffer, 0, chunkSize);
                    bytesWritten += chunkSize;
                }
                fileStream.Flush(flushToDisk: true);
            }
        }
        catch (System.Exception ex)
        {
            ErrorHandler?.Invoke(ex, "Failed to wipe stream: " + streamPath);
        }
    }
}
