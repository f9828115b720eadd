/*
 * Turns an erase run's data into a short line-based summary ("P=", "T=", "M=", "S=", "L=", one "D"
 * line per disk, "E=" lines for errors, "X=" for errors left out) that must fit a UTF-8 byte
 * budget. Build first makes the fixed head lines and picks the most recent distinct errors. It
 * then tries cheaper and cheaper versions until one fits: shorter or no model names, then fewer
 * errors. When a page link is given, the joined text is percent-encoded into the link's fragment,
 * and the byte check counts the whole link.
 */
namespace MelsaRa.SafeErase.Function.Reporting;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>How the erasure log is stored.</summary>
public enum SupportLogLocation
{
    /// <summary>
    /// Shown as "L=-"; RamDisk becomes "L=R" and Target becomes "L=T".
    /// </summary>
    None,
    RamDisk,
    Target,
}

/// <summary>Result of one disk.</summary>
public enum SupportDiskResult
{
    Pending,
    Erased,
    Failed,

    // The erase run view's names for the same results.
    NoChange = Pending,
    Success = Erased,
    Error = Failed,
}

/// <summary>Overall result of the run.</summary>
public enum SupportRunStatus
{
    Success,
    Warnings,
    Errors,
    Aborted,

    // The erase run view's names for the same states.
    Warning = Warnings,
    Error = Errors,
    Cancelled = Aborted,
}

/// <summary>One erase target.</summary>
/// <param name="DiskId">Disk number.</param>
/// <param name="Model">Drive model name, sanitized before formatting.</param>
/// <param name="Size">Size in bytes.</param>
/// <param name="StorageBusType">Storage bus type value.</param>
/// <param name="IsSsd">True for a solid state drive.</param>
/// <param name="Result">Erase result for this disk.</param>
/// <param name="ErrorCode">Error code shown for a failed disk, 0 if none.</param>
public sealed record SupportDisk(int DiskId, string Model, long Size, int StorageBusType, bool IsSsd, SupportDiskResult Result, uint ErrorCode = 0);

/// <summary>One error entry.</summary>
/// <param name="DiskId">Drive the error happened on, negative if not attached to a drive.</param>
/// <param name="Code">Error code, 0 if unknown.</param>
/// <param name="Message">Error text, anonymized before formatting.</param>
public sealed record SupportError(int DiskId, uint Code, string Message);

/// <summary>Everything a support handoff can show in one place.</summary>
public sealed class SupportRunInfo
{
    public required string Product { get; init; }
    public required string Version { get; init; }
    public string? Edition { get; init; }
    public string? Environment { get; init; }
    public DateTime Start { get; init; }
    public TimeSpan Duration { get; init; }
    public required string Method { get; init; }
    public SupportRunStatus Status { get; init; }
    public int ErrorCount { get; init; }
    public SupportLogLocation Logs { get; init; }
    /// <summary>
    /// Both lists default to empty arrays, so an unset list still gives zero disk or error lines.
    /// </summary>
    public IReadOnlyList<SupportDisk> Disks { get; init; } = Array.Empty<SupportDisk>();
    public IReadOnlyList<SupportError> Errors { get; init; } = Array.Empty<SupportError>();
}

/// <summary>
/// Builds the compact support summary text within a byte limit, either as plain text
/// or as a link that carries the percent-encoded text in its fragment.
/// </summary>
public static class SupportQrPayload
{
    public const string Header = "QUALERIO-SI 1";
    public const string UrlHeader = "QUALERIO-SI 2";
    /// <summary>
    /// Compared with the UTF-8 byte count of the finished text, which includes the link prefix and
    /// its percent escapes in the link form.
    /// </summary>
    public const int DefaultMaxBytes = 620;
    public const int MaxDisks = 12;
    public const int MaxErrors = 8;
    public const int MaxModelLength = 28;
    public const int MaxMessageLength = 90;
    /// <summary>At most this many percent-encoded characters per error line in links.</summary>
    public const int MaxEncodedMessageLength = 150;

    /// <summary>Builds the payload text.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="info"/> is null.</exception>
    public static string Build(SupportRunInfo info, int maxBytes = DefaultMaxBytes, string? pageUri = null)
    {
        ArgumentNullException.ThrowIfNull(info);

        // The version in the header tells a reader whether the text came as plain text or inside a
        // link fragment.
        string header = pageUri is null ? Header : UrlHeader;
        Func<string, string> finish = pageUri is null
            ? static text => text
            : text => pageUri + "#" + EncodeFragment(text);

        List<string> head = BuildHead(info, header);
        List<SupportError> lastErrors = LastDistinct(info.Errors, MaxErrors);
        // Counts errors that never reach an "E=" line, for example ErrorCount 15 with 10 listed
        // entries of which 8 are kept gives 7.
        int trimmedBehind = Math.Max(0, Math.Max(info.ErrorCount, info.Errors.Count) - lastErrors.Count);

        // Model names are tried at 28 characters, then 12, then dropped entirely, before the
        // fallback cut.
        int[] modelLengths = { MaxModelLength, MaxDisks, 0 };
        foreach (int modelLength in modelLengths)
        {
            List<string> diskLines = BuildDiskLines(info.Disks, modelLength);
            // Skip(hidden) drops the oldest kept errors first, so the newest ones stay longest;
            // hidden equal to the count leaves no "E=" lines.
            for (int hidden = 0; hidden <= lastErrors.Count; hidden++)
            {
                var lines = new List<string>(head.Count + diskLines.Count + lastErrors.Count + 1);
                lines.AddRange(head);
                lines.AddRange(diskLines);
                lines.AddRange(lastErrors.Skip(hidden).Select(error => FormatError(error, pageUri is not null)));

                int behind = trimmedBehind + hidden;
                if (behind > 0)
                {
                    // Each hidden error adds to this total, so with 7 trimmed and 2 hidden the
                    // line reads "X=+9".
                    lines.Add("X=+" + behind.ToString(CultureInfo.InvariantCulture));
                }

                string text = finish(string.Join("\n", lines));
                if (Encoding.UTF8.GetByteCount(text) <= maxBytes)
                {
                    return text;
                }
            }
        }

        // Couldn't fit even without models and errors: cut lines from the end until it fits.
        string result = string.Join("\n", head.Concat(BuildDiskLines(info.Disks, 0)));
        // If even the head lines do not fit, whole lines are cut from the end, and the result can
        // be empty.
        return CutToBytes(result, maxBytes, finish);
    }

    /// <summary>
    /// Percent-encodes a link fragment. Keeps only letters, digits
    /// and - . _ ( ) , / = :, everything else becomes %XX. Spaces become +, line breaks ~.
    /// </summary>
    public static string EncodeFragment(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var sb = new StringBuilder(text.Length * 2);
        // Four bytes is the longest UTF-8 encoding of one rune.
        Span<byte> buffer = stackalloc byte[4];
        foreach (Rune rune in text.EnumerateRunes())
        {
            int value = rune.Value;
            if (value == '\n')
            {
                sb.Append('~');
                continue;
            }
            if (value == ' ')
            {
                sb.Append('+');
                continue;
            }
            // Only ASCII letters and digits count as plain, so "é" becomes "%C3%A9" and "a b\n"
            // becomes "a+b~".
            bool plain = (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z') || (value >= '0' && value <= '9') ||
                         value is '-' or '.' or '_' or '(' or ')' or ',' or '/' or '=' or ':';
            if (plain)
            {
                sb.Append((char)value);
                continue;
            }
            int encoded = rune.EncodeToUtf8(buffer);
            foreach (byte octet in buffer[..encoded])
            {
                sb.Append('%').Append(octet.ToString("X2", CultureInfo.InvariantCulture));
            }
        }
        return sb.ToString();
    }

    private static List<string> BuildHead(SupportRunInfo info, string header)
    {
        // Blank parts are dropped so no double spaces appear, and each remaining part is cut to 40
        // characters.
        string product = string.Join(" ", new[] { info.Product, info.Version, info.Edition, info.Environment }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => Clean(part!, 40)));

        return new(6)
        {
            header,
            "P=" + product,
            "T=" + info.Start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + " " + FormatDuration(info.Duration),
            "M=" + Clean(info.Method, 24),
            "S=" + StatusText(info.Status) + " " + info.ErrorCount.ToString(CultureInfo.InvariantCulture),
            "L=" + info.Logs switch
            {
                SupportLogLocation.Target => "T",
                SupportLogLocation.RamDisk => "R",
                _ => "-",
            },
        };
    }

    private static List<string> BuildDiskLines(IReadOnlyList<SupportDisk> disks, int modelLength)
    {
        var lines = new List<string>();
        // Disks are sorted by number, and only the first 12 get a line.
        foreach (SupportDisk disk in disks.OrderBy(static disk => disk.DiskId).Take(MaxDisks))
        {
            string model = modelLength > 0 && !string.IsNullOrWhiteSpace(disk.Model)
                ? Clean(disk.Model, modelLength).Replace('|', '/')
                : string.Empty;
            string result = disk.Result switch
            {
                SupportDiskResult.Erased => "OK",
                SupportDiskResult.Failed => disk.ErrorCode != 0 ? "ERR " + FormatCode(disk.ErrorCode) : "ERR",
                _ => "-",
            };
            // With no model this reads like "D1=|2000GB|SATA HDD|ERR 0x5".
            lines.Add($"D{disk.DiskId.ToString(CultureInfo.InvariantCulture)}={model}|{FormatSize(disk.Size)}|{BusName(disk.StorageBusType)} {(disk.IsSsd ? "SSD" : "HDD")}|{result}");
        }
        if (disks.Count > MaxDisks)
        {
            // Example: 15 disks give twelve "D" lines plus "D+=3".
            lines.Add("D+=" + (disks.Count - MaxDisks).ToString(CultureInfo.InvariantCulture));
        }
        return lines;
    }

    /// <summary>Returns the last distinct error entries in their original order.</summary>
    private static List<SupportError> LastDistinct(IReadOnlyList<SupportError> errors, int count)
    {
        var result = new List<SupportError>();
        var seen = new HashSet<(int DiskId, uint Code, string Message)>();
        // Walks from the newest entry backwards and stops once count entries are kept.
        for (int i = errors.Count - 1; i >= 0 && result.Count < count; i--)
        {
            SupportError error = errors[i];
            // An entry with neither text nor code would print as an empty "E=" line, so it is
            // skipped.
            if (string.IsNullOrWhiteSpace(error.Message) && error.Code == 0)
            {
                continue;
            }
            // The key folds every negative disk id into -1 and ignores surrounding whitespace, so
            // repeats of the same error are kept only once.
            if (seen.Add((error.DiskId < 0 ? -1 : error.DiskId, error.Code, error.Message.Trim())))
            {
                // Inserting at the front restores the original oldest-to-newest order.
                result.Insert(0, error);
            }
        }
        return result;
    }

    private static string FormatError(SupportError error, bool encoded)
    {
        string disk = error.DiskId < 0 ? "-" : error.DiskId.ToString(CultureInfo.InvariantCulture);
        string code = error.Code == 0 ? "-" : FormatCode(error.Code);
        string message = Clean(ReportAnonymizer.Anonymize(error.Message) ?? string.Empty, MaxMessageLength);
        if (encoded)
        {
            // The link form also limits the encoded length of each message.
            message = ShortenEncoded(message, MaxEncodedMessageLength);
        }
        // TrimEnd removes the trailing space when the message is empty, giving for example "E=-
        // 0x5".
        return $"E={disk} {code} {message}".TrimEnd();
    }

    /// <summary>Shortens the message from the end so that its percent encoding fits.</summary>
    private static string ShortenEncoded(string text, int maxLength)
    {
        // Measured after percent encoding, because one non-ASCII character can grow to as many as
        // twelve encoded characters.
        if (EncodeFragment(text).Length <= maxLength)
        {
            return text;
        }
        var sb = new StringBuilder(text.Length);
        // The budget starts with room for the "..." suffix.
        int encodedLength = "...".Length;
        foreach (Rune rune in text.EnumerateRunes())
        {
            // Example: with a limit of 150, a text made only of "é" (6 encoded characters each)
            // keeps 24 of them, since 3 + 24 × 6 = 147.
            int runeLength = EncodeFragment(rune.ToString()).Length;
            if (encodedLength + runeLength > maxLength)
            {
                break;
            }
            sb.Append(rune.ToString());
            encodedLength += runeLength;
        }
        return sb.ToString().TrimEnd() + "...";
    }

    /// <summary>
    /// Uppercase hex with no padding, for example 5 gives "0x5".
    /// </summary>
    private static string FormatCode(uint code) => "0x" + code.ToString("X", CultureInfo.InvariantCulture);

    /// <summary>
    /// Aborted and any value outside the named cases both show as "ABORT".
    /// </summary>
    private static string StatusText(SupportRunStatus status) => status switch
    {
        SupportRunStatus.Success => "OK",
        SupportRunStatus.Warnings => "WARN",
        SupportRunStatus.Errors => "ERR",
        _ => "ABORT",
    };

    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }
        // Hours come from TotalHours, so 26 hours 5 minutes 3 seconds gives "26:05:03" rather than
        // wrapping at a day; negative durations show as "0:00:00".
        return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (long)duration.TotalHours, duration.Minutes, duration.Seconds);
    }

    public static string FormatSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "?";
        }
        // At 10 TB and above the value is shown in decimal terabytes with one decimal place, so
        // 12_000_000_000_000 gives "12TB", while 9_999_999_999_999 still gives "10000GB".
        if (bytes >= 10_000_000_000_000)
        {
            return Math.Round(bytes / 1_000_000_000_000.0, 1).ToString(CultureInfo.InvariantCulture) + "TB";
        }
        if (bytes >= 1_000_000_000)
        {
            // Math.Round rounds halves to even here, so 2_500_000_000 gives "2GB" and
            // 1_500_000_000 gives "2GB".
            return Math.Round(bytes / 1_000_000_000.0).ToString(CultureInfo.InvariantCulture) + "GB";
        }
        // Sizes below 1 GB never show as "0MB", because the result is at least 1.
        return Math.Max(1, Math.Round(bytes / 1_000_000.0)).ToString(CultureInfo.InvariantCulture) + "MB";
    }

    /// <summary>
    /// Zero and negative values give "?", and numbers above 19 give "Bus" plus the number, for
    /// example "Bus20".
    /// </summary>
    public static string BusName(int storageBusType) => storageBusType switch
    {
        <= 0 => "?",
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "1394",
        5 => "SSA",
        6 => "FC",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        14 => "Virtual",
        15 => "VHD",
        16 => "Spaces",
        17 => "NVMe",
        18 => "SCM",
        19 => "UFS",
        _ => "Bus" + storageBusType.ToString(CultureInfo.InvariantCulture),
    };

    private static string Clean(string text, int maxLength)
    {
        var sb = new StringBuilder(text.Length);
        bool space = false;
        // Any run of whitespace or control characters becomes a single space, so "a\t\r\nb"
        // becomes "a b".
        foreach (char c in text.Trim())
        {
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                space = true;
                continue;
            }
            // The length check keeps a separator from being written before the first visible
            // character.
            if (space && sb.Length > 0)
            {
                sb.Append(' ');
            }
            space = false;
            sb.Append(c);
        }
        string result = sb.ToString();
        // Text longer than the limit keeps maxLength − 3 characters plus "...", so a limit of 24
        // keeps 21 characters; a limit under 3 gives just "...".
        return result.Length <= maxLength ? result : result[..Math.Max(0, maxLength - 3)].TrimEnd() + "...";
    }

    private static string CutToBytes(string text, int maxBytes, Func<string, string> finish)
    {
        while (true)
        {
            string result = finish(text);
            if (Encoding.UTF8.GetByteCount(result) <= maxBytes)
            {
                return result;
            }
            // A newline at index 0 or no newline at all leaves no line to remove, so an empty
            // string is returned.
            int break_ = text.LastIndexOf('\n');
            if (break_ <= 0)
            {
                return string.Empty;
            }
            text = text[..break_];
        }
    }
}
