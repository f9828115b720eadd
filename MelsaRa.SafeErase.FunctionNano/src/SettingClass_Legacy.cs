/*
 * Reads and writes the program's settings as string values in the Windows registry through static
 * properties. Per-user settings go through LoadSetting/SaveSetting to HKCURegistryPath,
 * machine-wide ones go through LoadGlobalSetting/SaveGlobalSetting to HKLMRegistryPath, and policy
 * properties read a separate per-user Policies key instead of the normal one. Every read ends in
 * ReadFromRegistry, which turns a missing key or value, and any caught and logged registry
 * exception, into an empty string; the typed loaders then return the caller's default for empty
 * and parse anything else. Writes store ToString() output, and the caught registry errors are
 * logged and swallowed, so setters do not throw for them.
 */
using MelsaRa.SafeErase.FunctionNative;
using Microsoft.Win32;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using System;
using System.IO;
using System.Security;
using System.Security.Principal;
using static MelsaRa.SafeErase.FunctionNative.NativeMethods;

namespace MelsaRa.SafeErase.FunctionNano
{
#pragma warning disable CS0612 // Typ oder Element ist veraltet
    public class SettingClass_Legacy
    {

        #region ************************************************* Hardcoded values
 
        /// <summary>
        /// Default for ReportsFolder, used whenever no value is stored.
        /// </summary>
        public static string DefaultReportFolderPath => Path.Combine(Constants.PathToSafeErasesMyDocumentsFolder, SharedGlobals.ReportsFolder);

        public static string LogDirectory => Constants.PathToSafeErasesDefaultLogFolder;

        public static int MaxActionPossibleOneTime
        {
            get
            {
                // Returns -1 when the value is unset or empty; a stored value that is not an
                // integer gives 0, because the int loader returns whatever int.TryParse produced.
                int maxAction = LoadSetting(nameof(MaxActionPossibleOneTime), -1, false);

                return maxAction;
            }
        }

        #endregion ********************************************* Hardcoded values

        #region ************************************************* Registry Settings

        public static System.Globalization.CultureInfo CurrentCulture
        {
            get
            {
                string lang = LanguageString;

                // An empty language falls back to the thread's current culture; a stored name that
                // .NET does not recognise makes the CultureInfo constructor throw
                // CultureNotFoundException.
                return string.IsNullOrEmpty(lang) ? System.Globalization.CultureInfo.CurrentCulture : new System.Globalization.CultureInfo(lang);
            }
        }

        public static string LanguageString
        {
            get
            {
                // The per-user value wins; the machine-wide key is consulted only when the
                // per-user value is missing or empty.
                var value = LoadSetting("Language", string.Empty, false);

                
                //take care of legacy registry entry
                if (string.IsNullOrEmpty(value))
                    value = LoadGlobalSetting("Language", string.Empty, false);

                return value;
            }
            set
            {
                // Writes only the per-user value, so once it is set the machine-wide Language
                // value is no longer read.
                SaveSetting("Language", value);
            }
        }

        public static int AppViewMode
        {
            get
            { 
                return LoadSetting(nameof(AppViewMode), 0, false);
            }
            set
            {
                SaveSetting(nameof(AppViewMode), value.ToString());
            }
        }

        public static string ReportsFolder
        {
            get
            {
                // The stored path is returned as is; only a missing or empty value yields
                // DefaultReportFolderPath.
                return LoadSetting(nameof(ReportsFolder), DefaultReportFolderPath, false);
            }
            set
            {
                SaveSetting(nameof(ReportsFolder), value);
            }
        }

        public static bool EraseClusterTips
        {
            get
            {
                // This value, together with EraseFreeSpace and EraseMFT, decides the result of
                // GetAnalyseSettingForUnsafeDeletedFiles.
                return LoadSetting(nameof(EraseClusterTips), true, false);
            }
            set
            {
                SaveSetting(nameof(EraseClusterTips), value.ToString());
            }
        }

        public static ESafeEraseMethode StdMethod
        {
            get
            {
                 // Stored as the enum member name via ToString(); for how unknown names read back,
                 // see the enum overload of LoadSetting.
                 return LoadSetting(nameof(StdMethod), ESafeEraseMethode.SEM_Simple, false);
            }
            set
            {
                
                SaveSetting(nameof(StdMethod), value.ToString());
            }
        }

        public static bool EraseFreeSpace
        {
            get
            {
                return LoadSetting(nameof(EraseFreeSpace), true, false);
            }
            set
            {
                SaveSetting(nameof(EraseFreeSpace), value.ToString());
            }
        }

        public static bool EraseMFT
        {
            get
            {
                return LoadSetting(nameof(EraseMFT), true, false);
            }
            set
            {
                SaveSetting(nameof(EraseMFT), value.ToString());
            }
        }

        public static bool UseSolid
        {
            get
            {
                return LoadSetting(nameof(UseSolid), true, false);
            }
            set
            {
                SaveSetting(nameof(UseSolid), value.ToString());
            }
        }

        public static bool AnonymizeReports
        {
            get
            {
                return LoadSetting(nameof(AnonymizeReports), false, false);
            }
            set
            {
                SaveSetting(nameof(AnonymizeReports), value.ToString());
            }
        }

        public static bool LogGui
        {
            get
            {
                
                // Reads and writes a literal HKCU key rather than HKCURegistryPath, so this value
                // sits apart from the other per-user settings unless PublisherRegistryPath
                // produces the same segments. Registry.CurrentUser is interpolated as its key
                // name.
                var temp = ReadFromRegistry($@"{Registry.CurrentUser}\Software\ExampleSoft\ExampleSoft SafeErase\{Constants.MajorAssemblyVersion}", nameof(LogGui), false);
                // When nothing is stored, logging is on if the service is not used or either
                // IsBlueCon or IsFortressMode is set. When a value is stored, those two flags
                // still force true, so a stored "False" turns logging off only outside both modes.
                if (string.IsNullOrEmpty(temp))
                {
                    return !ServiceInterface.UseService || SharedConfig.IsBlueCon || SharedConfig.IsFortressMode;
                }
                Boolean.TryParse(temp, out var retVal);
                return retVal || SharedConfig.IsBlueCon || SharedConfig.IsFortressMode;
            }
            set
            {
                WriteToRegistry($@"{Registry.CurrentUser}\Software\ExampleSoft\ExampleSoft SafeErase\{Constants.MajorAssemblyVersion}", nameof(LogGui), value.ToString());
            }
        }

        /// <summary>
        /// BlueCon uses that ID to optimize advertising
        /// </summary>
        public static string AffiliateId
        {
            get
            {
                // Read from the machine-wide publisher key without the major-version segment, so
                // the value is found regardless of version; there is no setter.
                return ReadFromRegistry(HKLMRegistryPathWithoutMajorVersion, "AffiliateID", false);
            }
        }




        /// <summary>
        /// Policy properties pass readFromPolicies true, which makes ReadFromRegistry read
        /// RegistryPoliciesPath instead of the normal key. A missing policy value counts as
        /// allowed, because the default is true.
        /// </summary>
        public static bool Policy_Allow_TotalErase
        {
            get
            {
                return LoadSetting("AllowTotalErase", true, true);
            }
        }

        public static bool Policy_AllowDriveErase
        {
            get
            {
                return LoadSetting("AllowDriveErase", true, true);
            }
        }

        public static bool Policy_AllowVolumeErase
        {
            get
            {
                return LoadSetting("AllowVolumeErase", true, true);
            }
        }


        public static bool Policy_AllowFreeSpaceWiping
        {
            get
            {
                return LoadSetting("AllowFreeSpaceWiping", true, true);
            }
        }

        public static bool Max10000Files
        {
            get
            {
                return LoadSetting(nameof(Max10000Files), true, false);
            }
            set
            {
                SaveSetting(nameof(Max10000Files), value.ToString());
            }
        }

        public static int LinesToLoadInAdvance
        {
            get
            {
                // Defaults to 100 when unset; a stored value that is not an integer gives 0.
                return LoadSetting(nameof(LinesToLoadInAdvance), 100, false);
            }
            set
            {
                SaveSetting(nameof(LinesToLoadInAdvance), value.ToString());
            }
        }

        public static string MethodForPE
        {
            get
            {
                return LoadSetting(nameof(MethodForPE), "", false);
            }
            set
            {
                SaveSetting(nameof(MethodForPE), value.ToString());
            }
        }

        public static bool TotalErase
        {
            get
            {
                return LoadSetting(nameof(TotalErase), false, false);
            }
            set
            {
                SaveSetting(nameof(TotalErase), value.ToString());
            }
        }

        public static bool ShowLocationAndSignatureOnReports
        {
            get
            {
                return LoadSetting(nameof(ShowLocationAndSignatureOnReports), true, false);
            }
            set
            {
                SaveSetting(nameof(ShowLocationAndSignatureOnReports), value.ToString());
            }
        }


        public static bool ScanFreeSpace
        {
            get
            {
                return LoadSetting(nameof(ScanFreeSpace), true, false);
            }
            set
            {
                SaveSetting(nameof(ScanFreeSpace), value.ToString());
            }
        }


        public static bool DelChrome
        {
            get
            {
                return LoadSetting(nameof(DelChrome), true, false);
            }
            set
            {
                SaveSetting(nameof(DelChrome), value.ToString());
            }
        }

        public static bool DelFirefox
        {
            get
            {
                return LoadSetting(nameof(DelFirefox), true, false);
            }
            set
            {
                SaveSetting(nameof(DelFirefox), value.ToString());
            }
        }


        public static bool DelEdge
        {
            get
            {
                return LoadSetting(nameof(DelEdge), true, false);
            }
            set
            {
                SaveSetting(nameof(DelEdge), value.ToString());
            }
        }

        public static bool ShowUnpartitionedAreas
        {
            get
            {
                return LoadSetting(nameof(ShowUnpartitionedAreas), true, false);
            }
            set
            {
                SaveSetting(nameof(ShowUnpartitionedAreas), value.ToString());
            }
        }


        public static bool AutomaticSaveReports
        {
            get
            {
                return LoadSetting(nameof(AutomaticSaveReports), false, false);
            }
            set
            {
                SaveSetting(nameof(AutomaticSaveReports), value.ToString());
            }
        }

        public static bool AnalyseBrowserData
        {
            get
            {
                return LoadSetting(nameof(AnalyseBrowserData), true, false);
            }
            set
            {
                SaveSetting(nameof(AnalyseBrowserData), value.ToString());
            }
        }

        public static bool AnalyseTempWinData
        {
            get
            {
                return LoadSetting(nameof(AnalyseTempWinData), true, false);
            }
            set
            {
                SaveSetting(nameof(AnalyseTempWinData), value.ToString());
            }
        }

        //"AlwaysAsk"
        public static string CbLockVolume
        {
            get
            {
                return LoadSetting(nameof(CbLockVolume), "AlwaysAsk", false);
            }
            set
            {
                SaveSetting(nameof(CbLockVolume), value.ToString());
            }
        }


        public static string WindowPosition
        {
            get
            {
                // Empty when no position has been stored; the format is whatever the caller saved.
                return LoadSetting(nameof(WindowPosition), string.Empty, false);
            }
            set
            {
                SaveSetting(nameof(WindowPosition), value);
            }
        }

        public static bool StartLiveUpdateOnStart
        {
            get
            {
                return LoadSetting(nameof(StartLiveUpdateOnStart), true, false);
            }
            set
            {
                SaveSetting(nameof(StartLiveUpdateOnStart), value.ToString());
            }
        }


        public static bool AutomaticClose
        {
            get
            {
                return LoadSetting(nameof(AutomaticClose), false, false);
            }
            set
            {
                SaveSetting(nameof(AutomaticClose), value.ToString());
            }
        }

        public static bool MinimizedToTray
        {
            get
            {
                return LoadSetting(nameof(MinimizedToTray), false, false);
            }
            set
            {
                SaveSetting(nameof(MinimizedToTray), value.ToString());
            }
        }



        public static int HostSafeEraseEndpointPort
        {
            get
            {
                // Machine-wide port stored under HKLM, 0 when unset or unparsable. Writing needs
                // rights on HKLM; if access is denied the exception is logged and the setter
                // returns without storing anything.
                return LoadGlobalSetting(nameof(HostSafeEraseEndpointPort), 0, false);
            }
            set
            {
                SaveGlobalSetting(nameof(HostSafeEraseEndpointPort), value.ToString());
            }
        }

        public static int HostEalEndpointPort
        {
            get
            {
                return LoadGlobalSetting(nameof(HostEalEndpointPort), 0, false);
            }
            set
            {
                SaveGlobalSetting(nameof(HostEalEndpointPort), value.ToString());
            }
        }

        public static int HostAgentEndpointPort
        {
            get
            {
                return LoadGlobalSetting(nameof(HostAgentEndpointPort), 0, false);
            }
            set
            {
                SaveGlobalSetting(nameof(HostAgentEndpointPort), value.ToString());
            }
        }


        public static string License
        {
            get
            {
                return LoadSetting(nameof(License), "", false);
            }
            set
            {
                SaveSetting(nameof(License), value.ToString());
            }
        }
        #endregion ********************************************* Registry Settings

        #region  ************************************************* Updatecheck

        public static bool UpdateCheck_IgnoreThisUpdate
        {
            get
            {
                return LoadSetting(nameof(UpdateCheck_IgnoreThisUpdate), false, false);
            }
            set
            {
                SaveSetting(nameof(UpdateCheck_IgnoreThisUpdate), value.ToString());
            }
        }


        public static bool UpdateCheck_ShowUpdateToUser
        {
            get
            {
                return LoadSetting(nameof(UpdateCheck_ShowUpdateToUser), true, false);
            }
            set
            {
                SaveSetting(nameof(UpdateCheck_ShowUpdateToUser), value.ToString());
            }
        }

        public static string UpdateCheck_NewVersionAvailable
        {
            get
            {
                return LoadSetting(nameof(UpdateCheck_NewVersionAvailable), "", false);
            }
            set
            {
                SaveSetting(nameof(UpdateCheck_NewVersionAvailable), value.ToString());
            }
        }


        #endregion ********************************************* Updatecheck



        #region ************************************************* Registry Settings, internal Methods


        /// <summary>
        /// Short overload that reads HKCURegistryPath, unless readFromPoliciesKey redirects the
        /// read to the policies key.
        /// </summary>
        public static string ReadFromRegistry(string valueName, bool readFromPoliciesKey)
        {
            return ReadFromRegistry(HKCURegistryPath, valueName, readFromPoliciesKey);
        }

        /// <summary>
        /// When readFromPoliciesKey is true the path argument is ignored. Registry.GetValue returns
        /// null when the key does not exist and the passed string.Empty when only the value is
        /// missing, and both come back as empty. A DWORD value comes back via ToString as decimal
        /// text, which the int loaders can parse.
        /// </summary>
        public static string ReadFromRegistry(string path, string valueName, bool readFromPoliciesKey)
        {
            try
            {
                var valueReturn = Registry.GetValue(readFromPoliciesKey ? RegistryPoliciesPath : path, valueName, string.Empty);
                return valueReturn == null ? string.Empty : valueReturn.ToString();
            }
            catch (SecurityException ex)
            {
                // Each caught failure is logged and treated like a missing value, so the caller's
                // default applies.
                Helper.LogException(ex);
                return string.Empty;
            }
            catch (IOException exIO)
            {
                Helper.LogException(exIO);
                return string.Empty;
            }
            catch (ArgumentException exA)
            {
                Helper.LogException(exA);
                return string.Empty;
            }
            
        }

        /// <summary>
        /// Writes under HKCURegistryPath. Registry.SetValue creates the key if it is missing and
        /// stores a string as REG_SZ. Only the three listed exceptions are caught and logged, and
        /// in those cases the value is simply not written.
        /// </summary>
        private static void WriteToRegistry(string valueName, string valueData)
        {
            try
            {
                Registry.SetValue(HKCURegistryPath, valueName, valueData);
            }
            catch (ArgumentException excArg)
            {
                Helper.LogException(excArg);
            }
            catch (System.Security.SecurityException s)
            {
                Helper.LogException(s);
            }
            catch (UnauthorizedAccessException uex)
            {
                Helper.LogException(uex);
            }
        }

        /// <summary>
        /// Same as the overload above, but for an explicit full key path; it is used for the HKLM
        /// keys and for the LogGui key.
        /// </summary>
        private static void WriteToRegistry(string path, string valueName, string valueData)
        {
            try
            {
                Registry.SetValue(path, valueName, valueData);
            }
            catch (ArgumentException excArg)
            {
                Helper.LogException(excArg);
            }
            catch (System.Security.SecurityException s)
            {
                Helper.LogException(s);
            }
            catch (UnauthorizedAccessException uex)
            {
                Helper.LogException(uex);
            }
        }


        /// <summary>
        /// Flag bits combined by GetAnalyseSettingForUnsafeDeletedFiles; both can be set at once,
        /// giving 0x03.
        /// </summary>
        [Flags]
        public enum AnalyseUnerasedFilesSettingState
        {
            ANALYSE_SCAN_IS_SET_TRUE = 0x01,
            ANALYSE_SCAN_ENABLED = 0x02
        }

        /// <summary>
        /// ANALYSE_SCAN_IS_SET_TRUE is set when cluster tips, free space and MFT erasing are all
        /// enabled, and ANALYSE_SCAN_ENABLED is added when the user is an administrator. For
        /// example, all three enabled for an administrator gives 0x03, EraseMFT off for an
        /// administrator gives 0x02, and all three enabled for a non-administrator gives 0x01.
        /// </summary>
        public static AnalyseUnerasedFilesSettingState GetAnalyseSettingForUnsafeDeletedFiles()
        {
            var temp = (EraseClusterTips && EraseFreeSpace && EraseMFT).ToString();

            if (string.IsNullOrEmpty(temp))
            {
                temp = "true";
            }

            bool.TryParse(temp, out var val);
            var retVal  = default(AnalyseUnerasedFilesSettingState);


            retVal = val ? AnalyseUnerasedFilesSettingState.ANALYSE_SCAN_IS_SET_TRUE : retVal;

            retVal = Helper.UserIsAdministrator ? retVal |= AnalyseUnerasedFilesSettingState.ANALYSE_SCAN_ENABLED : retVal;

            return retVal;
        }


        /// <summary>
        /// Per-user write of the string as given, so bools arrive as "True"/"False" and ints as
        /// decimal text.
        /// </summary>
        private static void SaveSetting(string key, string value)
        {
            WriteToRegistry(key, value);
        }

        
        /// <summary>
        /// Machine-wide write to HKLMRegistryPath, which is subject to the HKLM access rule noted
        /// on the port properties.
        /// </summary>
        public static void SaveGlobalSetting(string key, string value)
        {
            WriteToRegistry(HKLMRegistryPath, key, value);
        }
        



        /// <summary>
        /// An empty stored string cannot be told apart from a missing one. For example, saving
        /// ReportsFolder as "" reads back as DefaultReportFolderPath.
        /// </summary>
        public static string LoadSetting(string key, string defaultValue, bool readFromPolicies)
        {
            string val = ReadFromRegistry(key, readFromPolicies);
            if (string.IsNullOrEmpty(val))
                val = defaultValue;
            return val;
        }

        /// <summary>
        /// Same empty-means-default rule, applied to the machine-wide key; LanguageString uses it
        /// as its fallback.
        /// </summary>
        public static string LoadGlobalSetting(string key, string defaultValue, bool readFromPolicies)
        {
            string val = ReadFromRegistry(HKLMRegistryPath, key, readFromPolicies);
            if (string.IsNullOrEmpty(val))
                val = defaultValue;
            return val;
        }

        /// <summary>
        /// Machine-wide int loader: a missing value gives the default, and an unparsable one gives
        /// 0.
        /// </summary>
        public static int LoadGlobalSetting(string key, int defaultValue, bool readFromPolicies)
        {
            string val = ReadFromRegistry(HKLMRegistryPath, key, readFromPolicies);
            if (string.IsNullOrEmpty(val))
                return defaultValue;
            int.TryParse(val, out var retVal);
            return retVal;
        }


        /// <summary>
        /// A missing value gives the default, but a stored string that Boolean.TryParse rejects
        /// gives false, not the default. Values written by the setters ("True"/"False") parse back,
        /// case-insensitively.
        /// </summary>
        public static bool LoadSetting(string key, bool defaultValue, bool readFromPolicies)
        {
            string val = ReadFromRegistry(key, readFromPolicies);
            if (string.IsNullOrEmpty(val))
                return defaultValue;

            Boolean.TryParse(val, out var retVal);
            return retVal;
        }

        /// <summary>
        /// For example, a stored "250" returns 250, a stored "abc" returns 0, and an empty or
        /// missing value returns defaultValue.
        /// </summary>
        private static int LoadSetting(string key, int defaultValue, bool readFromPolicies)
        {
            string val = ReadFromRegistry(key, readFromPolicies);
            if (string.IsNullOrEmpty(val))
                return defaultValue;
            int.TryParse(val, out var retVal);
            return retVal;
        }

        /// <summary>
        /// Enum.TryParse accepts member names and numeric strings. A name it does not recognise
        /// yields the enum's zero value rather than defaultValue.
        /// </summary>
        private static ESafeEraseMethode LoadSetting(string key, ESafeEraseMethode defaultValue, bool readFromPolicies)
        {
            string val = ReadFromRegistry(key, readFromPolicies);

            if (string.IsNullOrEmpty(val))
                return defaultValue;
            Enum.TryParse(val, out ESafeEraseMethode retVal);
            return retVal;
        }

        #endregion ********************************************* Registry Settings, internal Methods


        #region ************************************************* Strings & Paths

        /// <summary>
        /// For example, with major version 4 this becomes HKEY_CURRENT_USER\Software\ followed by
        /// PublisherRegistryPath and \4.
        /// </summary>
        private static string HKCURegistryPath => $@"{Registry.CurrentUser}\Software\{Constants.PublisherRegistryPath}\{Constants.MajorAssemblyVersion}";

        private static string HKLMRegistryPath => $@"{HKLMRegistryPathWithoutMajorVersion}\{Constants.MajorAssemblyVersion}";

        /// <summary>
        /// Machine-wide root without a version segment; AffiliateId reads here, and
        /// HKLMRegistryPath appends the major version to it.
        /// </summary>
        public static string HKLMRegistryPathWithoutMajorVersion => $@"{Registry.LocalMachine}\{@"Software"}\{Constants.PublisherRegistryPath}";

        /// <summary>
        /// Adds ".0" after the major number plus a Settings subkey, e.g. major 4 gives
        /// ...\Policies\ followed by PublisherRegistryPath and \4.0\Settings, so its shape differs
        /// from the normal per-user key.
        /// </summary>
        private static string RegistryPoliciesPath => $@"{Registry.CurrentUser}\{@"Software"}\{"Policies"}\{Constants.PublisherRegistryPath}\{Constants.MajorAssemblyVersion}.0\{"Settings"}";


        #endregion ********************************************* Strings & Paths

    }
#pragma warning restore CS0612 // Typ oder Element ist veraltet 
}
