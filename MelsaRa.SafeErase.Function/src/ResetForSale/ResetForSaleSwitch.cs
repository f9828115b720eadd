using MelsaRa.SafeErase.Function.Configuration;
using Microsoft.Win32;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// The machine's switch for Reset for sale: the value "ResetForSale" under the product's key in
/// HKLM. On unless an administrator set it to 0; off where there is no Windows registry.
/// </summary>
public static class ResetForSaleSwitch
{
    private const string ValueName = "ResetForSale";

    public static bool IsEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows())
                return false;

            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + SharedGlobals.SafeEraseRegistryPath);
            return key?.GetValue(ValueName) is not int value || value != 0;
        }
    }
}
