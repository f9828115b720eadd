using System.Security;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Configuration.Legacy
{
    /// <summary>
    /// The registry reading of the older settings store (004's SettingClass_Legacy) that the
    /// current tasks still use; a missing key or value gives the empty string.
    /// </summary>
    public class SettingClass_Legacy
    {
        private static string RegistryPoliciesPath => $@"{Registry.CurrentUser}\{@"Software"}\{"Policies"}\{Constants.PublisherRegistryPath}\{Constants.MajorAssemblyVersion}.0\{"Settings"}";

        public static string ReadFromRegistry(string path, string valueName, bool readFromPoliciesKey)
        {
            try
            {
                // When readFromPoliciesKey is set, path is ignored entirely.
                var valueReturn = Registry.GetValue(readFromPoliciesKey ? RegistryPoliciesPath : path, valueName, string.Empty);
                return valueReturn == null ? string.Empty : valueReturn.ToString();
            }
            catch (SecurityException ex)
            {
                CommonUtilities.LogException(ex);
                return string.Empty;
            }
            catch (IOException exIO)
            {
                CommonUtilities.LogException(exIO);
                return string.Empty;
            }
            catch (ArgumentException exA)
            {
                CommonUtilities.LogException(exA);
                return string.Empty;
            }
        }
    }
}
