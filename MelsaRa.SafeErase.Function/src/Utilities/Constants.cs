/*
 * Collects static values used by the erasure front ends: method names, descriptions and cycle
 * counts per EraseMethod, version and path strings read from the resource assembly, and the limit
 * on concurrent actions. TMethod builds its description and cycle count from the dictionaries
 * here, and it builds its name from MethodTranslations unless it is flagged as the Solid method.
 * The translation and cycle tables are rebuilt on every read. The brief descriptions are built
 * once and cached in a settable static.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Utilities
{
    public class Constants
    {
        /// <summary>
        /// The sentinel is -1 and can be replaced through the public setter.
        /// </summary>
        public static int DISKID_NOT_DEFINED { get; set; } = -1;
        // The edition resource (004: Resources.DefaultValues) is not in the code; this build is the Professional edition.
        public static bool IsProfessionalEdition => true;
        #region actions

        /// <summary>
        /// Pairs an EraseMethod with its display strings and pass count. It is the unit the method
        /// pickers list.
        /// </summary>
        public class TMethod
        {
            public readonly string Description;
            public readonly EraseMethod Method;
            public readonly int HelpId;
            public readonly int Cycles;

            private bool _isSolidErase;
            /// <summary>
            /// A method missing from MethodBriefDescriptions or MethodCycles makes the dictionary
            /// indexer throw KeyNotFoundException here.
            /// </summary>
            public TMethod(EraseMethod method)
            {
                // Starts false. The Solid display name only appears after IsSolidErase is set.
                _isSolidErase = false;
                Description = MethodBriefDescriptions[method];
                Method = method;
                HelpId = 11;
                Cycles = MethodCycles[method];
            }

            public bool IsSolidErase
            {
                get { return _isSolidErase; }
                set { _isSolidErase = value; }
            }

            public string Name
            {
                get
                {
                    // For example, Nsa3 gives the legacy-wrapped Method_Dod name, unless
                    // IsSolidErase is set.
                    return IsSolidErase ? Strings.Method_SolidErase : MethodTranslations[Method];
                }
            }

            public string CyclesText { get { return Cycles.ToString(); } }

            public override string ToString()
            {
                // A single cycle uses the singular template. Gutmann uses the plural one
                // with 35.
                return Name + " " + string.Format(Cycles > 1 ? Strings.Cycles_Template_N : Strings.Cycles_Template_1, Cycles);
            }
        }
        #endregion

        #region Keys

        /// <summary>
        /// Cache for GetMaxActionPossibleOneTime. Assigning it from outside overrides the result.
        /// </summary>
        public static int? _maxActionPossibleOneTime { get; set; }
        /// <summary>
        /// Folder in ~/MyDocuments
        /// </summary>
        public static string PathToSafeErasesMyDocumentsFolder
        {
            // This is plain concatenation, so any path separator must already be part of
            // SharedGlobals.MyDocumentsSubfolder.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + SharedGlobals.MyDocumentsSubfolder; }
        }

        /// <summary>
        /// Used in MyDocument folder for benched logs
        /// </summary>
        public static string AssemblyFileVersion
        {
            get
            {
                // The fallback when the resource assembly has no file version attribute. It
                // formats as "1.0".
                var version = new Version(1, 0);
                object[] attributes = Assembly.GetAssembly(typeof(Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                AssemblyFileVersionAttribute attribute = null;
                if (attributes.Length > 0)
                {
                    attribute = attributes[0] as AssemblyFileVersionAttribute;
                }

                return attribute != null ? attribute.Version : version.ToString();
            }
        }

        public static string PublisherRegistryPath
        {
            get
            {
                // If the product attribute is missing, the ?. yields null, and string.Format
                // inserts an empty string in its place.
                return string.Format(SharedGlobals.PublisherRegistryPath, ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetAssembly(typeof(Strings)), typeof(AssemblyProductAttribute), false))?.Product);
            }
        }

        public static uint MajorAssemblyVersion
        {
            get
            {
                // Stays 1 when the attribute is missing or the version has no dot.
                uint ret = 1;

                object[] attributes = Assembly.GetAssembly(typeof(Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                AssemblyFileVersionAttribute attribute = null;
                if (attributes.Length > 0)
                {
                    attribute = attributes[0] as AssemblyFileVersionAttribute;
                }

                if (attribute != null)
                {
                    string[] verSplit = attribute.Version.Split('.');
                    if (verSplit.Length > 1)
                    {
                        ret = Convert.ToUInt16(verSplit[0]);
                    }
                }

                return ret;
            }
        }

        public static Dictionary<EraseMethod, string> MethodTranslations
        {
            get
            {
                // A new dictionary is built on every read, so each read picks up the resource
                // strings for the current culture.
                return new Dictionary<EraseMethod, string>
                {
                    { EraseMethod.Zeros, Strings.OverwriteWithZeros },
                    { EraseMethod.NistClear, Strings.Method_NistClear },
                    { EraseMethod.Nsa3, LegacyName(Strings.Method_Dod) },
                    { EraseMethod.Bsi, LegacyName(Strings.Method_BsiPrevious) },
                    { EraseMethod.Nsa7, LegacyName(Strings.Method_DodEce) },
                    { EraseMethod.Gutmann, LegacyName(Strings.Method_Gutmann) },
                    { EraseMethod.Solid, Strings.Method_SolidErase }
                };
            }
        }

        /// <summary>
        /// Wraps a method name in the Method_LegacyName format. Nsa3, Bsi, Nsa7 and Gutmann are
        /// shown this way.
        /// </summary>
        public static string LegacyName(string name)
        {
            return string.Format(Strings.Method_LegacyName, name);
        }

        public static string ProductName { get { return SharedGlobals.ApplicationName; } }

        public static Dictionary<EraseMethod, int> MethodCycles
        {
            get
            {
                // Each value is a pass count that TMethod.ToString uses. For example, Bsi gives 6
                // and the plural template, while Zeros gives 1 and the singular one.
                return new Dictionary<EraseMethod, int>
                {
                    { EraseMethod.Zeros, 1 },
                    { EraseMethod.NistClear, 1 },
                    { EraseMethod.Nsa3, 3 },
                    { EraseMethod.Bsi, 6 },
                    { EraseMethod.Nsa7, 7 },
                    { EraseMethod.Gutmann, 35 },
                    { EraseMethod.Solid, 1 }
                };
            }
        }

        /// <summary>
        /// Holds the lazily built descriptions. Setting it to null makes the next read rebuild
        /// them.
        /// </summary>
        public static Dictionary<EraseMethod, string> _methodBriefDescriptions { get; set; } = null;

        public static Dictionary<EraseMethod, string> MethodBriefDescriptions
        {
            get
            {
                // Built on the first read only, so the resource strings come from the culture
                // active at that moment.
                return _methodBriefDescriptions ??= new Dictionary<EraseMethod, string>
                {
                    { EraseMethod.Zeros, Strings.OverwriteWithZerosBriefDescription },
                    { EraseMethod.NistClear, Strings.Method_NistClear_Description },
                    { EraseMethod.Nsa3, Strings.Method_Dod_Description },
                    { EraseMethod.Bsi, Strings.Method_BsiPrevious_Description },
                    { EraseMethod.Nsa7, Strings.Method_DodEce_Description },
                    { EraseMethod.Gutmann, Strings.Method_Gutmann_Description },
                    { EraseMethod.Solid, Strings.UseSolidHint }
                };
            }
        }

        /// <summary>
        /// Returns the stored value if one is set. Otherwise it stores 1 and returns it.
        /// </summary>
        public static int GetMaxActionPossibleOneTime()
        {
            if (_maxActionPossibleOneTime.HasValue)
            {
                return _maxActionPossibleOneTime.Value;
            }

            try
            {
                _maxActionPossibleOneTime = 1; // 1 action at a time is just fine
            }
            catch (Exception ex)
            {
                _maxActionPossibleOneTime = 1;
                Helper.LogException(ex);
            }

            return _maxActionPossibleOneTime.Value;
        }
        #endregion
    }
}
