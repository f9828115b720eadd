using System.Globalization;

namespace MelsaRa.Shared.Lib.UI.Converter;

public static class Converter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>
    /// A size for people, e.g. "1.5 GB", with <paramref name="decimals"/> decimals (none for bytes).
    /// <paramref name="decimalUnits"/> counts in 1000s, otherwise in 1024s as Explorer does.
    /// </summary>
    public static string ConvertBytes(long bytes, int decimals, bool decimalUnits)
    {
        double step = decimalUnits ? 1000 : 1024;
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= step && unit < Units.Length - 1)
        {
            value /= step;
            unit++;
        }
        return (unit == 0 ? value.ToString("0", CultureInfo.CurrentCulture) : value.ToString("F" + decimals, CultureInfo.CurrentCulture)) + " " + Units[unit];
    }
}
