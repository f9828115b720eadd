/*
 * Turns an erase method and a data size into the text shown for a job: a security level, a pass
 * count, a time estimate, sizes and durations. LevelLine combines the level, pass and estimate
 * helpers into one line. Methods that are missing from the shared cycle table count as a single
 * pass. AllMethods is the fixed list of methods offered for selection. ArePathsOnSsd reads the
 * partition list and reports whether every given path lies on an SSD.
 */
using System.Collections.Frozen;
using System.Globalization;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities.Common;
using Res = MelsaRa.SafeErase.Resources.Properties.Strings;
using Constants = MelsaRa.SafeErase.Function.Utilities.Constants;
using Partition = MelsaRa.SafeErase.WinApp.Services.Migration.PartitionHelper;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

internal static class EraseJobInfo
{
    /// <summary>
    /// Any method not listed here, including Solid, is rated 3.
    /// </summary>
    public static int SecurityLevel(
        EraseMethod method)
        => method switch
        {
            EraseMethod.Zeros => 1,
            EraseMethod.Nsa3 => 3,
            EraseMethod.Bsi => 3,
            EraseMethod.Nsa7 => 4,
            EraseMethod.Gutmann => 5,
            EraseMethod.NistClear => 3,
            _ => 3
        };

    /// <summary>
    /// Any level outside 1 to 4, such as 0, gets the level 5 text.
    /// </summary>
    public static string SecurityLevelText(
        int level)
        => level switch
        {
            1 => Res.Job_Level_1,
            2 => Res.Job_Level_2,
            3 => Res.Job_Level_3,
            4 => Res.Job_Level_4,
            _ => Res.Job_Level_5
        };

    public static int Cycles(
        EraseMethod method)
        => Constants.MethodCycles.TryGetValue(method, out var c) ? c : 1;

    public static string PassesText(
        EraseMethod method)
    {
        var passes = Cycles(method);
        // Zero passes also takes the plural format.
        return passes != 1
            ? string.Format(Res.Job_Passes_N, passes)
            : Res.Job_Passes_1;
    }

    public static string LevelLine(
        EraseMethod method,
        long bytes)
        => string.Format(Res.Job_LevelLine,
            SecurityLevelText(SecurityLevel(method)),
            PassesText(method),
            EstimateDuration(method, bytes));

    public static IReadOnlyList<Constants.TMethod> AllMethods { get; } =
    [
        new Constants.TMethod(EraseMethod.Nsa3),
        new Constants.TMethod(EraseMethod.Zeros),
        new Constants.TMethod(EraseMethod.Bsi),
        new Constants.TMethod(EraseMethod.Nsa7),
        new Constants.TMethod(EraseMethod.Gutmann),
        new Constants.TMethod(EraseMethod.NistClear),
        // Offered where the picker includes solid erase; the screens choose it for an SSD.
        new Constants.TMethod(EraseMethod.Solid) { IsSolidErase = true },
    ];

    public static string EstimateDuration(
        EraseMethod method,
        long bytes)
    {
        var cycles = Cycles(method);
        // The threshold is in decimal bytes of total writing. For example, 200 MB with 3 passes
        // gives 6e8, which falls below it and shows "less than 3 minutes". 500 MB with 3 passes
        // gives 1.5e9, which uses the estimator.
        if (bytes * cycles > 1000000000)
        {
            // The estimator's rate covers all of the method's passes.
            var msPerGb = EraseTimeEstimator.GetMillisecondsForGigabyteDeletion(method);
            // Size is converted to GB before scaling, e.g. 2 GB at 3000 ms per GB (three passes)
            // gives 6000 ms, shown as about 6 seconds.
            var estimated = TimeSpan.FromMilliseconds(
                CommonUtilities.ConvertSize(bytes, "GB") * msPerGb);
            return FormatEstimate(estimated);
        }

        // For small jobs, one minute is allowed per pass.
        var calc = TimeSpan.FromMinutes(cycles);
        return string.Format(Res.Estimate_LessThan,
            calc.Minutes + " " + (cycles == 1 ? Res.Minute : Res.Minutes));
    }

    public static string FormatEstimate(TimeSpan time)
    {
        // Only the two largest units are shown, so 90 seconds reads as "about 1 minutes".
        string text;
        if (time.Days != 0)
            text = time.Days + " " + Res.Days + " " + time.Hours + " " + Res.Hours;
        else if (time.Hours != 0)
            text = time.Hours + " " + Res.Hours + " " + time.Minutes + " " + Res.Minutes;
        else if (time.Minutes != 0)
            text = time.Minutes + " " + Res.Minutes;
        else
        {
            // Anything under one second is shown as 1 second, so the estimate never reads as zero.
            var seconds = time.Seconds > 0 ? time.Seconds : 1;
            text = seconds + " " + Res.Seconds;
        }
        return string.Format(Res.Estimate_About, text);
    }

    /// <summary>
    /// Unlike FormatEstimate, this shows up to three units and can print "0 seconds".
    /// </summary>
    public static string FormatDuration(TimeSpan time)
    {
        if (time.Days != 0)
            return $"{time.Days} {Res.Days} {time.Hours} {Res.Hours} {time.Minutes} {Res.Minutes}";
        if (time.Hours != 0)
            return $"{time.Hours} {Res.Hours} {time.Minutes} {Res.Minutes}";
        if (time.Minutes != 0)
            return $"{time.Minutes} {Res.Minutes} {time.Seconds} {Res.Seconds}";
        return $"{time.Seconds} {Res.Seconds}";
    }

    public static string FormatSize(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double d = bytes;
        var i = 0;
        // Dividing by 1024 stops at TB, so 1536 becomes "1.5 KB". Plain bytes are shown as a whole
        // number.
        while (d >= 1024 && i < suffixes.Length - 1)
        {
            d /= 1024;
            i++;
        }
        return d.ToString(i == 0 ? "0" : "0.##", CultureInfo.CurrentCulture) + " " + suffixes[i];
    }

    public static bool ArePathsOnSsd(
        IEnumerable<string> paths)
    {
        // The list is materialized so the empty check and the later loop read the same items.
        var list = paths.ToList();
        if (list.Count == 0) return false;

        List<PartitionTarget> partitions;
        try
        {
            partitions = Partition.GetPartitionCollection(false, !SharedConfig.UserSettings.ShowUnpartitionedAreas, false)
                         .OfType<PartitionTarget>().ToList();
        }
        catch (Exception e)
        {
            // If partitions can't be listed, the paths are treated as not on an SSD.
            CommonUtilities.LogException(e);
            return false;
        }

        // A path matches if it contains an SSD partition's path anywhere, not only as a prefix.
        return list.All(path => partitions
            .Any(drive => !string.IsNullOrEmpty(drive.Path) && path.Contains(drive.Path) && drive.DiskType == Function.Browser.Configuration.Models.XmlDiskType.SSD));
    }
}
