/*
 * Keeps application settings as static properties, each backed either by Settings.Default or by
 * registry values under current-user, local-machine or policy keys. Most properties cache their
 * value in a nullable or string field on first read, so later reads return the cached copy and do
 * not see outside changes to the store. Setters update the cache first and then persist the value
 * through Settings.Default.Save or WriteToRegistry. Registry access goes through ReadFromRegistry
 * and WriteToRegistry, which turn missing keys and caught exceptions into an empty string or a
 * skipped write. Getters therefore treat an empty string as not set and fall back to a default.
 */
using FunctionCore.Properties;
using Microsoft.Win32;
using MelsaRa.SafeErase.FunctionNative;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Windows.Forms;
using Settings = FunctionCore.Properties.Settings;

namespace FunctionCore
{
    public static class SettingsClass
    {
        #region private vars
        /// <summary>
        /// Null (or an empty string for the string fields) means not read yet; once set, the
        /// matching getter returns it without touching the store again.
        /// </summary>
        private static bool? _eraseClusterTips;
        private static bool? _eraseFreeSpace;
        private static bool? _eraseMftRecords;
        private static string _language;
        private static string _affiliateId;
        private static string _logDirectory;
        private static DateTime? _lastExecutionTime;
        private static int? _maxActionPossibleOneTime;
        private static bool? _logGui;
        private static bool? _startLiveUpdateOnStart;
        private static bool? _enableDeleteLists;
        private static bool? _policyAllowDriveErase;
        private static bool? _policyAllowFreespaceWiping;
        private static bool? _policyAllowTotalErase;
        private static bool? _policyAllowVolumeErase;
        private static string _cbLockVolume;
        private static NativeMethods.ESafeEraseMethode? _policyStdMethod;
        private static NativeMethods.ESafeEraseMethode? _stdMethod;
        private static string _reportsFolder;

        private static bool? _doNotShowSSDWarningAgain;
        #endregion

        /// <summary>
        /// Stored as text in current-culture format and parsed back with the current culture. A
        /// missing value returns DateTime.MinValue without caching, so the registry is read again
        /// next time. Text that fails to parse also becomes MinValue, but that result is cached.
        /// </summary>
        public static DateTime LastExecutionTime
        {
            get
            {
                if (_lastExecutionTime.HasValue) return _lastExecutionTime.Value;
                var regResult = ReadFromRegistry(Resources.LastExecutionTimeRegKeyName);
                if (String.IsNullOrEmpty(regResult)) return DateTime.MinValue;
                DateTime.TryParse(regResult, out DateTime result);
                _lastExecutionTime = result;
                return result;
            }
            set
            {
                _lastExecutionTime = value;
                WriteToRegistry(Resources.LastExecutionTimeRegKeyName, value.ToString(CultureInfo.CurrentCulture));
            }
        }

        /// <summary>
        /// Caps the registry value at 16, so "20" yields 16 and "8" yields 8. A missing value
        /// returns -1 without caching. Non-numeric text parses to 0, which is cached. There is no
        /// setter.
        /// </summary>
        public static int MaxActionPossibleOneTime
        {
            get
            {
                if (_maxActionPossibleOneTime.HasValue) return _maxActionPossibleOneTime.Value;
                var regResult = ReadFromRegistry(Resources.MaxActionPossibleOneTimeRegKey);
                if (String.IsNullOrEmpty(regResult)) return -1;
                int.TryParse(regResult, out int result);
                if (result > 16)
                {
                    _maxActionPossibleOneTime = 16;
                    return 16;
                }
                _maxActionPossibleOneTime = result;
                return result;
            }
        }

        /// <summary>
        /// Built on every call, not cached: the Reports subfolder of the My Documents folder path
        /// from Constants.
        /// </summary>
        public static String DefaultReportFolderPath
        {
            get { return Path.Combine(Constants.PathToSafeErasesMyDocumentsFolder, "Reports"); }

        }

        /// <summary>
        /// Values combine with |: set-true alone is 1, enabled alone is 2, both together are 3, and
        /// neither is 0.
        /// </summary>
        [Flags]
        public enum AnalyseUnerasedFilesSettingState
        {
            ANALYSE_SCAN_IS_SET_TRUE = 0x0001,
            ANALYSE_SCAN_ENABLED = 0x0002
        }

        /// <summary>
        /// Sets ANALYSE_SCAN_IS_SET_TRUE only when the cluster-tip, free-space and MFT settings in
        /// Settings.Default are all true. It then ORs in ANALYSE_SCAN_ENABLED when the user is an
        /// administrator. For example, all three true plus an administrator gives 3, while one
        /// false plus a non-administrator gives 0.
        /// </summary>
        public static AnalyseUnerasedFilesSettingState GetAnalyseSettingForUnsafeDeletedFiles()
        {
            var propVal = (Settings.Default.EraseClusterTips && Settings.Default.EraseFreeSpace && Settings.Default.EraseMFT).ToString();
            if (String.IsNullOrEmpty(propVal)) propVal = "true";
            Boolean.TryParse(propVal, out Boolean regResult);

            AnalyseUnerasedFilesSettingState result = new AnalyseUnerasedFilesSettingState();
            if (regResult)
            {
                result = AnalyseUnerasedFilesSettingState.ANALYSE_SCAN_IS_SET_TRUE;
            }

            if (Helper.UserIsAdministrator)
            {
                result |= AnalyseUnerasedFilesSettingState.ANALYSE_SCAN_ENABLED;
            }
            return result;
        }

        /// <summary>
        /// Reads back only 10000 or -1. The setter keeps just whether the value was positive, so
        /// assigning 500 reads back as 10000 and assigning 0 reads back as -1.
        /// </summary>
        public static int MaxNumberOfFoundUneraserFilesPerDriveSavedInReport
        {
            get { return Settings.Default.Max10000Files ? 10000 : -1; }
            // A positive maximum turns the 10000-file limit on; the getter reads the same setting.
            set { Settings.Default.Max10000Files = value > 0; Settings.Default.Save(); }
        }

        /// <summary>
        /// Signature for handlers that receive a new bool setting; SetDoNotShowWarningAgain matches
        /// it.
        /// </summary>
        public delegate void SetBoolSettingDelegate(bool newState);

        #region erase options
        /// <summary>
        /// Backed by Settings.Default.EraseMFT. Each assignment saves the whole Settings.Default at
        /// once, not only this value.
        /// </summary>
        public static bool EraseMFTRecords
        {
            get
            {
                if (_eraseMftRecords.HasValue) return _eraseMftRecords.Value;
                var propVal = Settings.Default.EraseMFT.ToString();
                if (String.IsNullOrEmpty(propVal)) return true;
                Boolean.TryParse(propVal, out Boolean regResult);
                _eraseMftRecords = regResult;
                return regResult;
            }
            set
            {
                _eraseMftRecords = value;
                Settings.Default.EraseMFT = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Same cache-then-save pattern as EraseMFTRecords, applied to
        /// Settings.Default.EraseClusterTips.
        /// </summary>
        public static bool EraseClusterTips
        {
            get
            {
                if (_eraseClusterTips.HasValue) return _eraseClusterTips.Value;
                String propVal = Settings.Default.EraseClusterTips.ToString();
                if (String.IsNullOrEmpty(propVal))
                {
                    if (FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory,
                            "ntdll.dll")).ProductMajorPart == 6 &&
                        System.Environment.OSVersion.Version.Minor == 1)
                    {
                        return false; //Win7
                    }

                    return true;
                }

                Boolean.TryParse(propVal, out Boolean regResult);
                _eraseClusterTips = regResult;
                return regResult;
            }
            set
            {
                _eraseClusterTips = value;
                Settings.Default.EraseClusterTips = value;
                Settings.Default.Save();
            }
        }
        #endregion

        #region dowarn dialog
        /// <summary>
        /// Goes through the DoNotShowSSDWarningAgain setter, so the value is both cached and
        /// written to the registry.
        /// </summary>
        public static void SetDoNotShowWarningAgain(bool newValue)
        {
            DoNotShowSSDWarningAgain = newValue;
        }

        /// <summary>
        /// Registry-backed under the current-user versioned key. A missing value reads as false
        /// without being cached.
        /// </summary>
        public static bool DoNotShowSSDWarningAgain
        {
            get
            {
                if (_doNotShowSSDWarningAgain.HasValue) return _doNotShowSSDWarningAgain.Value;
                var regResult = ReadFromRegistry(Resources.DoNotShowSSDWarningAgainRegKeyName);
                if (String.IsNullOrEmpty(regResult)) return false;
                bool.TryParse(regResult, out bool result);
                _doNotShowSSDWarningAgain = result;
                return result;
            }
            set
            {
                _doNotShowSSDWarningAgain = value;
                WriteToRegistry(Resources.DoNotShowSSDWarningAgainRegKeyName, value.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Same pattern as EraseMFTRecords, applied to Settings.Default.EraseFreeSpace.
        /// </summary>
        public static bool EraseFreeSpace
        {
            get
            {
                if (_eraseFreeSpace.HasValue) return _eraseFreeSpace.Value;
                var propVal = Settings.Default.EraseFreeSpace.ToString();
                if (String.IsNullOrEmpty(propVal)) return true; //do this by default
                bool.TryParse(propVal, out bool regResult);
                _eraseFreeSpace = regResult;
                return regResult;
            }
            set
            {
                _eraseFreeSpace = value;
                Settings.Default.EraseFreeSpace = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Looks first in the current-user key, then for the same value name under the
        /// local-machine versioned key, and finally falls back to "de". Whatever is found is
        /// cached, the fallback included, so a later change in either key is not seen. The setter
        /// writes only to the current-user key.
        /// </summary>
        public static string Language
        {
            get
            {
                if (!string.IsNullOrEmpty(_language)) return _language;
                string regResult = ReadFromRegistry(Resources.LanguageRegKeyname);
                if (string.IsNullOrEmpty(regResult)) regResult = ReadFromRegistry(HKLMRegistryPath, Resources.LanguageRegKeyname, false);
                if (string.IsNullOrEmpty(regResult)) regResult = "de";
                _language = regResult;
                return regResult;
            }
            set
            {
                _language = value;
                WriteToRegistry(Resources.LanguageRegKeyname, value);
            }
        }


        /// <summary>
        /// Builds its own current-user path from the Resources registry path rather than the
        /// Constants publisher path that HKCURegistryPath uses, and passes it explicitly to both
        /// read and write. Getter and setter must build the same string for a stored value to be
        /// read back. The path begins with the key name from RegistryKey.ToString,
        /// HKEY_CURRENT_USER.
        /// </summary>
        public static bool LogGui
        {
            get
            {
                string regPath = string.Format(CultureInfo.CurrentCulture, "{0}\\{1}\\{2}\\{3}"
                    , Registry.CurrentUser
                    , "Software"
                    , Resources.SafeEraseRegistryPath
                    , Constants.MajorAssemblyVersion);
                if (_logGui.HasValue) return _logGui.Value;
                var regResult = ReadFromRegistry(regPath, Resources.LogGuiRegKeyname, false);
                if (String.IsNullOrEmpty(regResult)) return false; //do this by default
                Boolean.TryParse(regResult, out Boolean result);
                _logGui = result;
                return result;
            }
            set
            {
                _logGui = value;
                WriteToRegistry(string.Format(CultureInfo.CurrentCulture, "{0}\\{1}\\{2}\\{3}"
                    , Registry.CurrentUser
                    , "Software"
                    , Resources.SafeEraseRegistryPath
                    , Constants.MajorAssemblyVersion), Resources.LogGuiRegKeyname, value.ToString());
            }
        }

        /// <summary>
        /// Has no setter and no registry lookup: the first read caches the default log folder from
        /// Constants.
        /// </summary>
        public static string LogDirectory
        {
            get
            {
                if (!string.IsNullOrEmpty(_logDirectory)) return _logDirectory;
                return _logDirectory = Constants.PathToSafeErasesDefaultLogFolder;
            }
        }


        /// <summary>
        /// A missing value reads as true and is not cached, so the registry is checked again on the
        /// next read.
        /// </summary>
        public static bool StartLiveUpdateOnStart
        {
            get
            {
                if (_startLiveUpdateOnStart.HasValue) return _startLiveUpdateOnStart.Value;
                var regResult = ReadFromRegistry(Resources.StartLiveUpdateOnStartRegKeyname);
                if (String.IsNullOrEmpty(regResult)) return true; //do this by default
                Boolean.TryParse(regResult, out Boolean result);
                _startLiveUpdateOnStart = result;
                return result;
            }
            set
            {
                _startLiveUpdateOnStart = value;
                WriteToRegistry(Resources.StartLiveUpdateOnStartRegKeyname, value.ToString());
            }
        }

        /// <summary>
        /// Unlike the other getters, a missing value is written back as false through the setter.
        /// The next read therefore finds "False" and uses the cached field.
        /// </summary>
        public static bool EnableDeleteLists
        {
            get
            {
                if (_enableDeleteLists.HasValue) return _enableDeleteLists.Value;
                var regResult = ReadFromRegistry(Resources.EnableDeleteListsRegKeyname);
                if (String.IsNullOrEmpty(regResult)) { EnableDeleteLists = false; return false; } //do this by default
                Boolean.TryParse(regResult, out Boolean result);
                _enableDeleteLists = result;
                return result;
            }
            set
            {
                _enableDeleteLists = value;
                WriteToRegistry(Resources.EnableDeleteListsRegKeyname, value.ToString());
            }
        }

        /// <summary>
        /// Read-only, taken from the local-machine publisher key without the version subkey. The
        /// cache test is IsNullOrEmpty, so an empty result is not remembered and the registry is
        /// read on every call until a value exists.
        /// </summary>
        public static string AffiliateId
        {
            get
            {
                if (!string.IsNullOrEmpty(_affiliateId)) return _affiliateId;
                _affiliateId = ReadFromRegistry(HKLMRegistryPathWithoutMajorVersion, Resources.AffiliateIDRegKeyName, false);
                return _affiliateId;
            }
        }


        #region policies


        /// <summary>
        /// The policy getters are read-only and pass readFromPoliciesKey so that
        /// RegistryPoliciesPath is used. A missing value means true and is not cached; a present
        /// value that does not parse as a bool becomes false and is cached.
        /// </summary>
        public static bool Policy_Allow_TotalErase
        {
            get
            {
                if (_policyAllowTotalErase.HasValue) return _policyAllowTotalErase.Value;

                String regResult = ReadFromRegistry(Resources.Policy_Allow_TotalEraseRegKeyName, true);
                if (String.IsNullOrEmpty(regResult)) return true; //do this by default
                Boolean.TryParse(regResult, out Boolean result);
                _policyAllowTotalErase = result;
                return result;
            }
        }

        public static bool Policy_AllowDriveErase
        {
            get
            {
                if (_policyAllowDriveErase.HasValue) return _policyAllowDriveErase.Value;
                var regResult = ReadFromRegistry(Resources.Policy_Allow_DriveEraseRegKeyName, true);
                if (String.IsNullOrEmpty(regResult)) return true; //do this by default
                Boolean.TryParse(regResult, out Boolean result);
                _policyAllowDriveErase = result;
                return result;
            }
        }

        public static bool Policy_AllowVolumeErase
        {
            get
            {
                if (_policyAllowVolumeErase.HasValue) return _policyAllowVolumeErase.Value;
                var regResult = ReadFromRegistry(Resources.Policy_Allow_VolumeEraseRegKeyName, true);
                if (String.IsNullOrEmpty(regResult)) return true; //do this by default
                Boolean.TryParse(regResult, out Boolean result);
                _policyAllowVolumeErase = result;
                return result;
            }
        }

        public static bool Policy_AllowFreeSpaceWiping
        {
            get
            {
                if (_policyAllowFreespaceWiping.HasValue) return _policyAllowFreespaceWiping.Value;
                var regResult = ReadFromRegistry(Resources.Policy_Allow_FreeSpaceWipingRegKeyName, true);
                if (String.IsNullOrEmpty(regResult)) return true; //do this by default
                Boolean.TryParse(regResult, out Boolean result);
                _policyAllowFreespaceWiping = result;
                return result;
            }
        }

        /// <summary>
        /// Returns null when no policy value exists. Enum.Parse accepts a member name or a numeric
        /// string. Text it rejects throws ArgumentException, which is logged, and the getter then
        /// returns the still-null cache, so the lookup repeats on the next read.
        /// </summary>
        public static NativeMethods.ESafeEraseMethode? Policy_StdSafeEraseMethod
        {
            get
            {
                if (_policyStdMethod.HasValue) return _policyStdMethod;
                var regResult = ReadFromRegistry(Resources.Policy_DefaultSecurityMethodRegKeyName, true);
                if (string.IsNullOrEmpty(regResult)) return null;
                try
                {
                    var result = Enum.Parse(typeof(NativeMethods.ESafeEraseMethode), regResult);
                    _policyStdMethod = (NativeMethods.ESafeEraseMethode)result;
                    return _policyStdMethod;
                }
                catch (ArgumentException ae)
                {
                    Helper.LogException(ae);
                }

                return _policyStdMethod;
            }
        }
        #endregion

        #region helpers

        /// <summary>
        /// Rebuilt on every call: HKEY_CURRENT_USER\Software, the Constants publisher path, then
        /// the major version. This is the default location for the one-argument ReadFromRegistry
        /// and the two-argument WriteToRegistry.
        /// </summary>
        private static string HKCURegistryPath
        {
            get
            {
                return string.Format(CultureInfo.CurrentCulture, "{0}\\{1}\\{2}\\{3}"
                    , Registry.CurrentUser
                    , "Software"
                    , Constants.PublisherRegistryPath
                    , Constants.MajorAssemblyVersion);
            }
        }
        /// <summary>
        /// Appends the major version as a subkey of the unversioned local-machine path below.
        /// </summary>
        private static string HKLMRegistryPath
        {
            get
            {
                return HKLMRegistryPathWithoutMajorVersion + "\\" + Constants.MajorAssemblyVersion.ToString();
            }
        }

        private static string HKLMRegistryPathWithoutMajorVersion
        {
            get
            {
                return string.Format(CultureInfo.CurrentCulture, "{0}\\{1}\\{2}"
                    , Registry.LocalMachine
                    , "Software"
                    , Constants.PublisherRegistryPath);
            }
        }

        /// <summary>
        /// Differs from the other paths in three ways: it sits under Software\Policies, the major
        /// version gets a literal ".0" appended, and a Settings subkey follows. With a major
        /// version of 5, the path ends in 5.0\Settings.
        /// </summary>
        private static string RegistryPoliciesPath
        {
            get
            {
                return string.Format(CultureInfo.CurrentCulture, "{0}\\{1}\\{2}\\{3}\\{4}.0\\{5}"
                    , Registry.CurrentUser
                    , "Software"
                    , "Policies"
                    , Constants.PublisherRegistryPath
                    , Constants.MajorAssemblyVersion, "Settings");
            }
        }

        /// <summary>
        /// Reads from the current-user versioned key unless readFromPoliciesKey redirects the read
        /// to the policies key.
        /// </summary>
        public static String ReadFromRegistry(string valueName, bool readFromPoliciesKey = false)
        {
            return ReadFromRegistry(HKCURegistryPath, valueName, readFromPoliciesKey);
        }


        /// <summary>
        /// When readFromPoliciesKey is true, the path argument is ignored and RegistryPoliciesPath
        /// is used. Registry.GetValue returns null when the key is absent and the empty default
        /// when only the value is absent. Both cases, and the caught security, IO and argument
        /// exceptions (logged first), come back as an empty string, so callers cannot tell a
        /// missing value from a failed read.
        /// </summary>
        public static String ReadFromRegistry(string path, string valueName, bool readFromPoliciesKey)
        {
            try
            {
                var val = readFromPoliciesKey
                    ? Microsoft.Win32.Registry.GetValue(RegistryPoliciesPath, valueName, String.Empty)
                    : Microsoft.Win32.Registry.GetValue(path, valueName, String.Empty);

                return val == null ? String.Empty : val.ToString();
            }
            catch (SecurityException se)
            {
                Helper.LogException(se);
                return String.Empty;
            }
            catch (System.IO.IOException ioe)
            {
                Helper.LogException(ioe);
                return String.Empty;
            }
            catch (ArgumentException ae)
            {
                Helper.LogException(ae);
                return String.Empty;
            }
        }
        

        /// <summary>
        /// Registry.SetValue creates the key when needed and stores the text as a string value.
        /// Argument, security and access errors are logged and swallowed. A setter that cached the
        /// new value first keeps using it for the rest of the process even when nothing was stored.
        /// </summary>
        static void WriteToRegistry(String valueName, String valueData)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(HKCURegistryPath, valueName, valueData);
            }
            catch (ArgumentException ae)
            {
                Helper.LogException(ae);
            }
            catch (SecurityException se)
            {
                Helper.LogException(se);
            }
            catch (UnauthorizedAccessException uae)
            {
                Helper.LogException(uae);
            }
        }

        /// <summary>
        /// Handles errors the same way as the two-argument overload, but writes to a
        /// caller-supplied full path such as the one LogGui builds.
        /// </summary>
        static void WriteToRegistry(string path, string valueName, string valueData)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(path, valueName, valueData);
            }
            catch (ArgumentException ae)
            {
                Helper.LogException(ae);
            }
            catch (SecurityException se)
            {
                Helper.LogException(se);
            }
            catch (UnauthorizedAccessException uae)
            {
                Helper.LogException(uae);
            }
        }

        #endregion
    }
}
