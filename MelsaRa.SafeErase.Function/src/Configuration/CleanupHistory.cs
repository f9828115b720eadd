/*
 * Keeps the time each cleanup area was last cleaned, with free-space wipes tracked per drive name,
 * and stores it as indented JSON. Record stamps only the areas that a CleanupAreas marks. IsDue
 * and DaysSince judge how old a stamp is by calendar date. Load and Save log any exception instead
 * of throwing, so a missing, unreadable or null file yields an empty history.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// Local record of when each cleanup area was last cleaned.
/// </summary>
public sealed class CleanupHistory
{
  public const string FileName = "CleanupHistory.json";

  private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

  public DateTime? BrowserData { get; set; }
  public DateTime? WindowsData { get; set; }
  public DateTime? RecycleBin { get; set; }
  public Dictionary<string, DateTime> FreeSpace { get; set; } = new();

  [JsonIgnore]
  public DateTime? FreeSpaceLatest
    => FreeSpace.Count == 0 ? null : FreeSpace.Values.Max();

  /// <summary>
  /// Max over nullable values skips nulls, so this is the newest stamp across all areas, or null
  /// when nothing has ever been recorded.
  /// </summary>
  [JsonIgnore]
  public DateTime? Latest
    => new DateTime?[] { BrowserData, WindowsData, RecycleBin, FreeSpaceLatest }.Max();

  public void Record(CleanupAreas areas, DateTime time)
  {
    ArgumentNullException.ThrowIfNull(areas);
    if (areas.BrowserData) BrowserData = time;
    if (areas.WindowsData) WindowsData = time;
    if (areas.RecycleBin) RecycleBin = time;
    foreach (string drive in areas.FreeSpaceDrives)
      FreeSpace[drive] = time;
  }

  /// <summary>
  /// Whether a cleanup COMPLETED in this run — the only case that updates the record. Analyses,
  /// cancelled runs, and plans that cover no cleanup area record nothing.
  /// </summary>
  public static bool RecordsRun(bool onlyAnalyze, bool cancelled, CleanupAreas areas)
  {
    ArgumentNullException.ThrowIfNull(areas);
    return !onlyAnalyze && !cancelled && !areas.IsEmpty;
  }

  /// <summary>
  /// A zero or negative interval is never due, and an area never recorded is always due. For
  /// example, last cleaned on the 1st with an interval of 7 becomes due from the 8th.
  /// </summary>
  public static bool IsDue(DateTime? last, int intervalDays, DateTime now)
    => intervalDays > 0 && (last is null || DaysSince(last.Value, now) >= intervalDays);

  /// <summary>
  /// Time of day is dropped, so 23:59 to 00:01 the next day counts as 1, and a time later than now
  /// clamps to 0.
  /// </summary>
  public static int DaysSince(DateTime time, DateTime now)
    => Math.Max(0, (now.Date - time.Date).Days);

  public static string DefaultPath
    => Path.Combine(SharedConfig.LocalApplicationData, FileName);

  public static CleanupHistory Load(string path = null)
  {
    path ??= DefaultPath;
    try
    {
      if (File.Exists(path))
        return JsonSerializer.Deserialize<CleanupHistory>(File.ReadAllText(path), JsonOptions) ?? new CleanupHistory();
    }
    catch (Exception ex) { Utilities.Common.CommonUtilities.LogException(ex); }
    return new CleanupHistory();
  }

  public void Save(string path = null)
  {
    path ??= DefaultPath;
    try
    {
      string directory = Path.GetDirectoryName(path);
      if (!string.IsNullOrEmpty(directory))
        Directory.CreateDirectory(directory);
      File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
    catch (Exception ex) { Utilities.Common.CommonUtilities.LogException(ex); }
  }
}
