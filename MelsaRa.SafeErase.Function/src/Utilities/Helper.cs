/*
 * Provides shared helpers: a cached administrator check, conversion of loosely typed payloads into
 * typed objects with Newtonsoft JSON, folder walking that builds erase targets, and conversion
 * between byte counts, times and display text. GetFilesOfFoldersRecursive combines
 * GetFoldersOfFolder, GetFilesOfFolder, GetFileSize and GetDirectorySize. The file-system helpers
 * swallow failures and return 0 or an empty array, so callers never need null checks. Most
 * failures are written out through LogException, which uses the recursive GetFormatedException to
 * include the whole chain of inner exceptions.
 */
#region

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;

#endregion

namespace MelsaRa.SafeErase.Function.Utilities;
/// <summary>
///     The submodule provides some helping functions that are used from all parts of the application.
/// </summary>
public class Helper
{
    /// <summary>
    /// Binary multipliers, each 1024 times the next, so 1 TB here is 2^40 bytes.
    /// GetReadableFileSize and ConvertToBytes share them, which keeps formatting and parsing
    /// consistent.
    /// </summary>
    private const long TeraByteToBytesMultiplicator = 1099511627776;
    private const long GigaByteToBytesMultiplicator = 1073741824;
    private const long MegaByteToBytesMultiplicator = 1048576;
    private const long KiloByteToBytesMultiplicator = 1024;
    /// <summary>
    /// From this many minutes up, GetFormatedTimeString drops the seconds.
    /// </summary>
    private const long CutSecondsIfMoreMinutesAs = 10;
    /// <summary>
    /// Above this many hours, GetFormatedTimeString shows only a total hour count.
    /// </summary>
    private const long CutMinutesAndSecondsIfMoreHoursAs = 3;
    /// <summary>
    /// Null until IsStartedAsAdministrator is first read; after that it holds the result for the
    /// rest of the process.
    /// </summary>
    private static bool? _IsStartedAsAdministrator;

    /// <summary>
    ///     Determines whether the application started with administrator privileges.
    /// </summary>
    public static bool IsStartedAsAdministrator
    {
        get
        {
            // Returns the cached value, so the identity lookup below runs only on the first read.
            if (_IsStartedAsAdministrator is not null)
            {
                return _IsStartedAsAdministrator.GetValueOrDefault();
            }

            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new(identity);
            // Checks whether the current process token belongs to the built-in Administrators
            // role.
            _IsStartedAsAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);

            return _IsStartedAsAdministrator.GetValueOrDefault();
        }
    }

    /// <summary>
    ///     Deserializes the given object to the expected object type.
    /// </summary>
    /// <typeparam name="T">The expected object type</typeparam>
    /// <param name="value">The object to transform to the expected object type</param>
    /// <returns>The object of type <c>T</c>, or the default value of T.</returns>
    public static T GetObjectFromPayload<T>(object value)
    {
        try
        {
            // A JToken is handled first. A string token may carry JSON text that has to be parsed
            // a second time, while any other token converts directly.
            if (value is JToken token)
            {
                if (token.Type == JTokenType.String)
                {
                    string text = token.Value<string>();

                    if (!string.IsNullOrEmpty(text))
                    {
                        return JsonConvert.DeserializeObject<T>(text);
                    }

                    // A null or empty string token yields default(T) instead of a parse error.
                    return default;
                }
                else
                {
                    return token.ToObject<T>();
                }
            }

            // A value that is already a T is returned as is, with no serialization round trip.
            if (value is T typedObject)
            {
                return typedObject;
            }

            // Only strings that start with '{' or '[' after leading whitespace are parsed as JSON.
            // Other strings fall through to the JToken conversion below.
            if (value is string stringValue && !string.IsNullOrEmpty(stringValue))
            {
                string trimmed = stringValue.TrimStart();
                bool looksLikeJson = trimmed.StartsWith("{") || trimmed.StartsWith("[");

                if (looksLikeJson)
                {
                    return JsonConvert.DeserializeObject<T>(stringValue);
                }
            }

            // Fallback round trip: the value is serialized to a token and read back as T, so an
            // object with matching property names converts to T.
            return JToken.FromObject(value).ToObject<T>();
        }
        catch (JsonException)
        {
            // Only JsonException and its subtypes map to default. Other exceptions from the
            // conversions reach the caller.
            return default;
        }
    }

    /// <summary>
    ///     Gets a formated exception message
    /// </summary>
    /// <param name="ex">The exception to format</param>
    /// <returns>The formated exception message</returns>
    private static string GetFormatedException(Exception ex)
    {
        // A null exception gives null, which also ends the recursion through the inner exceptions.
        if (ex == null)
        {
            return null;
        }

        string result = ex.Message + Environment.NewLine;
        result += "-----------------------------" + Environment.NewLine;
        result += ex.GetType() + Environment.NewLine;
        result += ex.StackTrace + Environment.NewLine;
        result += Environment.NewLine;
        result += Environment.NewLine;

        if (ex.InnerException == null)
        {
            return result;
        }

        result += "**********************************" + Environment.NewLine;
        result += "*****     InnerException     *****" + Environment.NewLine;
        result += "**********************************" + Environment.NewLine;
        result += Environment.NewLine;
        // Recurses through the chain, so an exception with two nested inner exceptions produces
        // three blocks, each with its own message, type and stack trace.
        result += GetFormatedException(ex.InnerException);

        return result;
    }

    /// <summary>
    /// Adds up the lengths of all files under path recursively. A missing directory counts as 0.
    /// </summary>
    public static long GetDirectorySize(string path, bool doNotResolveReparsePointTarget)
    {
        try
        {
            // 1.
            // Get array of all file names.
            if (!Directory.Exists(path))
            {
                return 0;
            }

            DirectoryInfo dirInfo = new(path);
            // When the directory is a reparse point and the caller asked not to follow such links,
            // it counts as 0. This keeps a link to an ancestor folder from being walked again and
            // again.
            if (dirInfo.Attributes.HasFlag(FileAttributes.ReparsePoint) & doNotResolveReparsePointTarget)
            {
                return 0;
            }

            string[] array = Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly);

            // 2.
            // Calculate total bytes of all files in a loop.
            long b = 0;
            foreach (string name in array)
            {
                // 3.
                // Use FileInfo to get length of each file.
                FileInfo info = new(name);
                b += info.Length;
            }

            // 4.
            // Add length of all subdirectories
            DirectoryInfo[] directories = dirInfo.GetDirectories("*.*", SearchOption.TopDirectoryOnly);
            foreach (DirectoryInfo directory in directories)
            {
                // The flag is passed down, so nested reparse points are skipped as well.
                b += GetDirectorySize(directory.FullName, doNotResolveReparsePointTarget);
            }

            // 5.
            // Return total size
            return b;
        }
        catch (DirectoryNotFoundException)
        {
            // A directory or file that vanishes during the walk counts as 0 without being logged.
            return 0;
        }
        catch (FileNotFoundException)
        {
            return 0;
        }
        catch (Exception exception)
        {
            // Any other failure, such as denied access, is logged and makes this whole level
            // return 0, including files already summed here. A failing subdirectory only zeroes
            // its own share, because its own call catches the exception.
            LogException(exception);
            return 0;
        }
    }

    /// <summary>
    ///     Get all file names of a given directory.
    /// </summary>
    /// <param name="folderPath">The folder path.</param>
    /// <returns>String[].</returns>
    public static string[] GetFilesOfFolder(string folderPath)
    {
        try
        {
            // Lists only the files directly in the folder, not those in subfolders.
            return Directory.GetFiles(folderPath);
        }
        catch (Exception exception)
        {
            LogException(exception);
        }

        // On failure the caller gets an empty array, so it can iterate without a null check.
        return Array.Empty<string>();
    }

    /// <summary>
    ///     Get all directory names of a given directory.
    /// </summary>
    /// <param name="parentDir">The parent dir.</param>
    /// <returns>System.IO.String[].</returns>
    public static DirectoryInfo[] GetFoldersOfFolder(DirectoryInfo parentDir)
    {
        try
        {
            //get the subfolders of the specified folder
            return parentDir.GetDirectories();
        }
        catch (Exception exception)
        {
            LogException(exception);
            // On failure, an empty array lets the recursive walk simply skip this folder.
            return Array.Empty<DirectoryInfo>();
        }
    }

    /// <summary>
    /// Treats code as a Unicode code point, so 67 gives "C:\".
    /// </summary>
    public static string GetDriveLetterFromCharCode(int code)
    {
        // A code of 0 means there is no drive letter and gives an empty string.
        if (code == 0)
        {
            return string.Empty;
        }

        try
        {
            string driveLetter = char.ConvertFromUtf32(code);
            return driveLetter + ":\\";
        }
        catch (ArgumentOutOfRangeException exception)
        {
            // ConvertFromUtf32 rejects negative values, surrogate code points and values above
            // 0x10FFFF; these are logged and give an empty string.
            LogException(exception);
            return string.Empty;
        }
    }

    /// <summary>
    ///     Logs the exception.
    /// </summary>
    /// <param name="ex">The exception to log.</param>
    public static void LogException(Exception ex)
    {
        // A null exception is ignored, so callers can pass one without checking.
        if (ex == null)
        {
            return;
        }

        string logText = "*****************************" + Environment.NewLine;
        logText += "*****     Exception     *****" + Environment.NewLine;
        logText += "*****************************" + Environment.NewLine;

        logText += GetFormatedException(ex);
        logText += "Exception END";

        // The banner, the formatted exception chain and the end marker go to the log as one entry.
        ServiceInterface.WriteToLog(logText);
    }

    /// <summary>
    ///     Gets the size of a file.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    /// <returns>System.Int64.</returns>
    public static long GetFileSize(string fileName)
    {
        try
        {
            FileInfo file = new(fileName);
            // Any failure gives 0 without logging, which is also what an empty file returns.
            return file.Length;
        }
        catch (Exception)
        {
        }

        return 0;
    }

    /// <summary>
    ///     Gets a human readable for a filesize.
    /// </summary>
    /// <param name="byteCount">The file size in bytes.</param>
    /// <returns>System.String.</returns>
    public static string GetReadableFileSize(long byteCount)
    {
        // Covers zero and negative counts, since none of the branches below match them.
        string result = "0 " + Strings.BytesAbbreviation;

        // Units are tested from largest to smallest, so the first match picks the largest unit
        // that is at least 1. For example, 1,572,864 bytes fails the TB and GB checks and gives
        // 1.5 in the megabyte branch. The "##.##" format shows at most two decimals.
        if (byteCount >= Convert.ToInt64(TeraByteToBytesMultiplicator))
        {
            float size = (float)byteCount / Convert.ToInt64(TeraByteToBytesMultiplicator);
            result = $"{size:##.##} {Strings.TerabytesAbbreviation}";
        }
        else if (byteCount >= Convert.ToInt64(GigaByteToBytesMultiplicator))
        {
            float size = (float)byteCount / Convert.ToInt64(GigaByteToBytesMultiplicator);
            result = $"{size:##.##} {Strings.GigabytesAbbreviation}";
        }
        else if (byteCount >= Convert.ToInt64(MegaByteToBytesMultiplicator))
        {
            float size = (float)byteCount / Convert.ToInt64(MegaByteToBytesMultiplicator);
            result = $"{size:##.##} {Strings.MegabytesAbbreviation}";
        }
        else if (byteCount >= Convert.ToInt64(KiloByteToBytesMultiplicator))
        {
            float size = (float)byteCount / Convert.ToInt64(KiloByteToBytesMultiplicator);
            result = $"{size:##.##} {Strings.KilobytesAbbreviation}";
        }
        else if (byteCount > 0 && byteCount < Convert.ToInt64(KiloByteToBytesMultiplicator))
        {
            // Counts below 1 KB are shown as whole bytes without a decimal part.
            result = $"{byteCount} {Strings.BytesAbbreviation}";
        }

        return result;
    }

    /// <summary>
    ///     Converts a size in a human readable string to a long value
    /// </summary>
    /// <param name="sizeString">A size in a human readable string</param>
    /// <returns>The size in bytes as a long value</returns>
    public static long ConvertToBytes(string sizeString)
    {
        double bytes = 0;

        // Larger units are tested first and plain bytes last. If the bytes abbreviation also
        // occurs inside the other abbreviations, this order keeps "1.5 MB" from being read as
        // bytes.
        if (sizeString.Contains(Strings.TerabytesAbbreviation))
        {
            sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.TerabytesAbbreviation.ToCharArray()));
            sizeString = sizeString.Trim();
            bytes = Convert.ToDouble(sizeString);
            bytes *= TeraByteToBytesMultiplicator;
        }
        else if (sizeString.Contains(Strings.GigabytesAbbreviation))
        {
            sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.GigabytesAbbreviation.ToCharArray()));
            sizeString = sizeString.Trim();
            bytes = Convert.ToDouble(sizeString);
            bytes *= GigaByteToBytesMultiplicator;
        }
        else if (sizeString.Contains(Strings.MegabytesAbbreviation))
        {
            sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.MegabytesAbbreviation.ToCharArray()));
            sizeString = sizeString.Trim();
            bytes = Convert.ToDouble(sizeString);
            bytes *= MegaByteToBytesMultiplicator;
        }
        else if (sizeString.Contains(Strings.KilobytesAbbreviation))
        {
            sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.KilobytesAbbreviation.ToCharArray()));
            sizeString = sizeString.Trim();
            bytes = Convert.ToDouble(sizeString);
            bytes *= KiloByteToBytesMultiplicator;
        }
        else if (sizeString.Contains(Strings.BytesAbbreviation))
        {
            sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.BytesAbbreviation.ToCharArray()));
            sizeString = sizeString.Trim();
            bytes = Convert.ToDouble(sizeString);
        }

        // Rounds to the nearest whole byte. A string that matches no abbreviation gives 0.
        return Convert.ToInt64(bytes);
    }

    /// <summary>
    ///     Gets a translated and formated time string.
    /// </summary>
    /// <param name="time">The time to format.</param>
    /// <returns>The formated time string.</returns>
    public static string GetFormatedTimeString(TimeSpan time)
    {
        string r = string.Empty;

        // A negative span stands for an unknown remaining time.
        if (time.Ticks < 0)
        {
            return Strings.CalculatingRemainingTime;
        }

        if (time > new TimeSpan(Convert.ToInt32(CutMinutesAndSecondsIfMoreHoursAs), 0, 0))
        {
            // Strictly more than 3 hours shows only total hours. For example, 1 day 2:30:00 gives
            // 26.
            return string.Format(Strings.MoreAsHours, (time.Days * 24) + time.Hours);
        }

        // From 1 hour up to exactly 3 hours, hours and minutes are shown and seconds dropped, so
        // 2:05:40 shows 2 hours and 5 minutes.
        if (time >= new TimeSpan(1, 0, 0))
        {
            r += AddHours(time);
            r += AddMinutes(time);

            return r.Trim();
        }

        // From 10 to 59 minutes only the minutes are shown.
        if (time >= new TimeSpan(0, Convert.ToInt32(CutSecondsIfMoreMinutesAs), 0) && time.Minutes > 0)
        {
            r = AddMinutes(time);
            return r.Trim();
        }

        // From 1 up to 10 minutes, minutes and seconds are shown, for example 4:07.
        if (time >= new TimeSpan(0, 1, 0) && time.Minutes > 0)
        {
            r += AddMinutes(time);
            r += AddSeconds(time);

            return r.Trim();
        }

        // Under a minute only the seconds are shown. A span of zero seconds gives an empty string.
        if (time.Seconds > 0)
        {
            r = AddSeconds(time);
        }

        return r.Trim();
    }

    /// <summary>
    ///     Formats the given minutes to a string.
    /// </summary>
    /// <param name="ts">The ts.</param>
    /// <returns>String.</returns>
    private static string AddMinutes(TimeSpan ts)
    {
        string result = string.Empty;

        // Zero minutes add nothing; one minute uses the singular text and more use the plural
        // format. The leading space separates the parts when they are joined, and Trim removes it
        // at the start.
        if (ts.Minutes > 0)
        {
            result = " " + (ts.Minutes > 1 ? string.Format(Strings.MoreMinutesTimeFormat, ts.Minutes) :
                Strings.OneMinuteTimeFormat);
        }

        return result;
    }

    /// <summary>
    ///     Formats the given seconds to a string.
    /// </summary>
    /// <param name="ts">The ts.</param>
    /// <returns>String.</returns>
    private static string AddSeconds(TimeSpan ts)
    {
        string result = string.Empty;

        if (ts.Seconds > 0)
        {
            result = " " + (ts.Seconds > 1 ? string.Format(Strings.MoreSecondsTimeFormat, ts.Seconds) :
                Strings.OneSecondTimeFormat);
        }

        return result;
    }

    /// <summary>
    ///     Formats the given hours to a string.
    /// </summary>
    /// <param name="ts">The ts.</param>
    /// <returns>String.</returns>
    private static string AddHours(TimeSpan ts)
    {
        string result = string.Empty;

        if (ts.Hours > 0)
        {
            result = " " + (ts.Hours > 1 ? string.Format(Strings.MoreHoursTimeFormat, ts.Hours) :
                Strings.OneHourTimeFormat);
        }

        return result;
    }

    /// <summary>
    /// Lists the files of a folder tree as erase targets. Each folder target is added after
    /// everything inside it, so a consumer working through the list in order reaches a folder only
    /// once its contents are done.
    /// </summary>
    public static List<EraseTarget> GetFilesOfFoldersRecursive(string folderName, bool includeFolder, bool resolveReparsePoints)
    {
        List<EraseTarget> r = new();

        DirectoryInfo parentDir = new(folderName);

        // Non-short-circuit OR: the folder is entered if it is no reparse point or if the caller
        // allows resolving. Only the top call can resolve, because recursive calls pass false.
        if (!((parentDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) |
            resolveReparsePoints)
        {
            DirectoryInfo[] subDirectories = GetFoldersOfFolder(parentDir);

            foreach (DirectoryInfo directory in subDirectories)
            {
                // Reparse-point subfolders are skipped completely: they are neither entered nor
                // added as folder targets.
                if (!((directory.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint))
                {
                    // Passes includeFolder as true, so every subfolder also adds a target for
                    // itself.
                    r.AddRange(GetFilesOfFoldersRecursive(directory.FullName, true, false));
                }
            }

            string[] fileNames = GetFilesOfFolder(folderName);

            foreach (string file in fileNames)
            {
                // An unreadable file still becomes a target, with size 0.
                r.Add(new FileTarget(file, GetFileSize(file)));
            }
        }

        if (includeFolder)
        {
            // The size is computed without following links, so a reparse-point folder reports 0
            // and is marked through IsReparsePoint.
            FolderTarget target = new(folderName, GetDirectorySize(folderName, true), false)
            { IsReparsePoint = (parentDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint };
            r.Add(target);
        }

        return r;
    }
}
