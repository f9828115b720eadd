/*
 * Holds application-wide constants and derived values: folder paths built from the Documents
 * folder, version strings read from the file-version attribute of the assembly that contains the
 * resource Strings type, the registry publisher segment, and per-erase-method tables of display
 * names, pass counts and brief descriptions. TMethod takes its description and cycle count from
 * those tables, so an enum member added to ESafeEraseMethode needs entries in MethodCycles,
 * MethodBriefDescriptions and MethodTranslations before a TMethod can be built or named for it.
 * GetMaxActionPossibleOneTime and MethodBriefDescriptions compute once and keep the result in
 * public static fields, while the other members recompute on every access.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelsaRa.SafeErase.FunctionNative;
using static MelsaRa.SafeErase.FunctionNative.NativeMethods;
using MelsaRa.SafeErase.FunctionNano.Configuration;

namespace MelsaRa.SafeErase.FunctionNano
{
    public class Constants
    {
        /// <summary>
        /// Distinct bit values, so both edition flags can be held in one int and tested with a
        /// mask.
        /// </summary>
        public const int QUALERIO_PRO_EDITION = 0x1, QUALERIO_SRV_EDITION = 0x2;
        /// <summary>
        /// Negative sentinel marking a disk id that has not been set.
        /// </summary>
        public const int DISKID_NOT_DEFINED = -1;

        #region ************************************************* Paths
        /// <summary>
        /// Built by plain string concatenation, not Path.Combine, so MyDocumentsSubfolder must
        /// carry its own leading separator for the result to sit inside the Documents folder.
        /// </summary>
        public static string PathToSafeErasesMyDocumentsFolder => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + SharedGlobals.MyDocumentsSubfolder;


        /// <summary>
        /// Same rule applies here: LogsFolder is appended directly to the Documents subfolder path,
        /// so it must supply its own separator.
        /// </summary>
        public static string PathToSafeErasesDefaultLogFolder => PathToSafeErasesMyDocumentsFolder + SharedGlobals.LogsFolder;
        #endregion ********************************************* Paths




        #region ************************************************* Version

        /// <summary>
        /// Returns the attribute string unchanged, or "1.0" when the resource assembly carries no
        /// AssemblyFileVersionAttribute.
        /// </summary>
        public static string AssemblyFileVersion
        {
            get
            {
                object[] attributes = Assembly.GetAssembly(typeof(MelsaRa.SafeErase.Resources.Properties.Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), inherit: false);
                AssemblyFileVersionAttribute attribute = null;
                if (attributes.Length != 0)
                    attribute = attributes[0] as AssemblyFileVersionAttribute;
                if (attribute != null)
                    return attribute.Version;
                return new Version(1, 0).ToString();
            }
        }


        public static string MajorVersion
        {
            get
            {
                object[] attributes = Assembly.GetAssembly(typeof(MelsaRa.SafeErase.Resources.Properties.Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), inherit: false);
                AssemblyFileVersionAttribute attribute = null;
                if (attributes.Length != 0)
                    attribute = attributes[0] as AssemblyFileVersionAttribute;
                if (attribute != null)
                    return new Version(attribute.Version).Major.ToString();
                return new Version(1, 0).Major.ToString();
            }
        }
        #endregion ********************************************* Version

        #region ************************************************* Deletelist
        /// <summary>
        /// The extension includes the leading dot, so it can be compared directly with what
        /// Path.GetExtension returns.
        /// </summary>
        public static string DeleteListExtention()
        {
          return ".oosedl";
        }
        #endregion ********************************************* Deletelist

        #region ************************************************* Registry Settings


        public static string PublisherRegistryPath
        {
            get
            {
                // If the assembly has no AssemblyProductAttribute, the null-conditional yields
                // null, the interpolation inserts nothing, and the path ends in a backslash with
                // an empty product segment.
                AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetAssembly(typeof(MelsaRa.SafeErase.Resources.Properties.Strings)), typeof(AssemblyProductAttribute), false);
                return $@"ExampleSoft\{productAttribute?.Product}";
            }
        }

        public static uint MajorAssemblyVersion
        {
            get
            {
                object[] attributes = Assembly.GetAssembly(typeof(MelsaRa.SafeErase.Resources.Properties.Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), inherit: false);
                AssemblyFileVersionAttribute attribute = null;
                if (attributes.Length != 0)
                    attribute = attributes[0] as AssemblyFileVersionAttribute;

                if (attribute != null)
                {
                    var splitVersion = attribute.Version.Split('.');
                    if (splitVersion.Length > 1)
                    {
                        return Convert.ToUInt16(splitVersion[0]);
                    }
                }
               
                return 1;
            }
        }
        #endregion ********************************************* Registry Settings

        #region ************************************************* SafeErase


        //Giving methods of the NET-DLL a user readable name
        public static Dictionary<NativeMethods.ESafeEraseMethode, string> MethodTranslations => new Dictionary<NativeMethods.ESafeEraseMethode, string>
                                                                                         {
                                                                                             { NativeMethods.ESafeEraseMethode.SEM_IO1, Resources.Properties.Strings.OverwriteWithZeros },
                                                                                             { NativeMethods.ESafeEraseMethode.SEM_IO7, Resources.Properties.Strings.LowestSecurity },
                                                                                             { NativeMethods.ESafeEraseMethode.SEM_Simple, Resources.Properties.Strings.LowSecurity },
                                                                                             { NativeMethods.ESafeEraseMethode.SEM_German, Resources.Properties.Strings.MediumSecurity },
                                                                                             { NativeMethods.ESafeEraseMethode.SEM_Peter, Resources.Properties.Strings.HighSecurity },
                                                                                             { NativeMethods.ESafeEraseMethode.SEM_Gutmann, Resources.Properties.Strings.HighestSecurity },
                                                                                         };
        #endregion ********************************************* SafeErase


        public static string ProductName => Resources.DefaultValues.ProductName;

        public static bool IsProfessionalEdition => Resources.DefaultValues.IsProfessionalEdition;


        /// <summary>
        /// Cache for GetMaxActionPossibleOneTime; null means not yet computed, and since the field
        /// is public, setting it back to null forces a recompute on the next call.
        /// </summary>
        public static int? _maxActionPossibleOneTime;
        /// <summary>
        /// Resolution order: the professional edition always gets 1; otherwise the configured value
        /// is used. Any exception sets 1, is logged, and that 1 is cached like a normal result, so
        /// it stays for the rest of the process.
        /// </summary>
        public static int GetMaxActionPossibleOneTime()
        {
            if (_maxActionPossibleOneTime.HasValue)
                return _maxActionPossibleOneTime.Value;
            try
            {
                if (IsProfessionalEdition)
                {
                    _maxActionPossibleOneTime = 1;
                }
                else
                {
                    _maxActionPossibleOneTime = SharedConfig.GlobalSettings.MaxActionPossibleOneTime;
                    // A configured -1 means the limit is taken from
                    // ServiceInterface.GetMaxActionsPossible instead of the configuration.
                    if (_maxActionPossibleOneTime == -1)
                    {
                        _maxActionPossibleOneTime = ServiceInterface.GetMaxActionsPossible();
                    }
                }
                
            }
            catch (Exception ex)
            {
                _maxActionPossibleOneTime = 1;
                Helper.LogException(ex);
            }
            return _maxActionPossibleOneTime.Value;
        }



        /// <summary>
        /// Overwrite pass counts per method, e.g. SEM_Gutmann maps to 35 and SEM_IO1 to 1; a new
        /// dictionary is allocated on every access.
        /// </summary>
        public static Dictionary<NativeMethods.ESafeEraseMethode, int> MethodCycles => new Dictionary<NativeMethods.ESafeEraseMethode, int>
                                                                             {
                                                                                 { NativeMethods.ESafeEraseMethode.SEM_IO1, 1 },
                                                                                 {NativeMethods.ESafeEraseMethode.SEM_IO7, 1},
                                                                                 { NativeMethods.ESafeEraseMethode.SEM_Simple, 3 },
                                                                                 { NativeMethods.ESafeEraseMethode.SEM_German, 6 },
                                                                                 { NativeMethods.ESafeEraseMethode.SEM_Peter, 7 },
                                                                                 { NativeMethods.ESafeEraseMethode.SEM_Gutmann, 35},
                                                                             };


        /// <summary>
        /// Backing cache, filled on the first read of MethodBriefDescriptions. The resource strings
        /// are therefore captured once, in whatever culture is active at that moment, whereas
        /// MethodTranslations is rebuilt on each access.
        /// </summary>
        public static Dictionary<ESafeEraseMethode, string> _methodBriefDescriptions;
        public static Dictionary<NativeMethods.ESafeEraseMethode, string> MethodBriefDescriptions
        {
            get
            {
                if (_methodBriefDescriptions != null)
                    return _methodBriefDescriptions;

                _methodBriefDescriptions = new Dictionary<ESafeEraseMethode, string>
                                                                                  {
                                                                                      { NativeMethods.ESafeEraseMethode.SEM_IO1, Resources.Properties.Strings.OverwriteWithZerosBriefDescription },
                                                                                      { NativeMethods.ESafeEraseMethode.SEM_IO7, Resources.Properties.Strings.LowestSecurityBriefDescription},
                                                                                      { NativeMethods.ESafeEraseMethode.SEM_Simple, Resources.Properties.Strings.LowSecurityBriefDescription },
                                                                                      { NativeMethods.ESafeEraseMethode.SEM_German, Resources.Properties.Strings.MediumSecurityBriefDescription },
                                                                                      { NativeMethods.ESafeEraseMethode.SEM_Peter, Resources.Properties.Strings.HighSecurityBriefDescription },
                                                                                      { NativeMethods.ESafeEraseMethode.SEM_Gutmann, Resources.Properties.Strings.HighestSecurityBriefDescription },
                                                                                  };
                return _methodBriefDescriptions;
            }
            
        }

        /// <summary>
        /// Display record for one erase method. Description and Cycles are copied from the lookup
        /// tables when the struct is constructed, while Name is looked up each time it is read.
        /// Constructing it for a method missing from MethodBriefDescriptions or MethodCycles throws
        /// KeyNotFoundException.
        /// </summary>
        public struct TMethod
        {
            /// <summary>
            /// When true, Name shows the solid-erase label instead of the method's translated name;
            /// Method and Cycles are left as they are.
            /// </summary>
            public bool IsSolidErase { get; set; }
            public readonly int Cycles;

            public readonly string Description;
            public readonly NativeMethods.ESafeEraseMethode Method;
            public readonly int HelpId;

            public TMethod(NativeMethods.ESafeEraseMethode method)
            {
                IsSolidErase = false;
                Cycles = 0;
                Method = method;
                Description = MethodBriefDescriptions[method];
                HelpId = 11;
                Cycles = MethodCycles[method];
            }

            public string Name
            {
                get
                {
                    return IsSolidErase ? Resources.Properties.Strings.Method_SolidErase : MethodTranslations[Method];
                }
            }

            public string CyclesText => Cycles.ToString();

            /// <summary>
            /// The plural template is used only when Cycles is above 1. For example SEM_Gutmann
            /// gives Name, a space, and Cycles_Template_N filled with 35, while SEM_IO1 gets
            /// Cycles_Template_1 filled with 1.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0} {1}", Name, string.Format(Cycles > 1 ? Resources.Properties.Strings.Cycles_Template_N : Resources.Properties.Strings.Cycles_Template_1, Cycles));
            }
        }


        public static Nullable<ESafeEraseMethode> QuickMethod;
    }
}
