#region

using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

#endregion

namespace MelsaRa.SafeErase.Function.Utilities;
/// <summary>
///     The submodule define all global used constants for SafeErase.
/// </summary>
public class Constants
{
    /// <summary>
    ///     The value used when no disk id is defined.
    /// </summary>
    public static int DISKID_NOT_DEFINED { get; set; } = -1;

    /// <summary>
    ///     A dictionary that contains EraseMethod and the cached translated brief descriptions.
    /// </summary>
    public static Dictionary<EraseMethod, string> _methodBriefDescriptions { get; set; } = null;

    /// <summary>
    ///     A dictionary that contains EraseMethod and the number erase cycles.
    /// </summary>
    /// <value>The method cycles.</value>
    public static Dictionary<EraseMethod, int> MethodCycles
    {
        get
        {
            // A new dictionary is built on every read, so callers may modify the result without
            // affecting other callers. Each key here must also exist in MethodBriefDescriptions,
            // because TMethod indexes both with the same method.
            Dictionary<EraseMethod, int> r = new()
            {
                { EraseMethod.OneZeroPass, 1 },
                { EraseMethod.SolidErase_BASIC_Security, 1 },
                { EraseMethod.LowSecurity, 3 },
                { EraseMethod.MediumSecurity, 6 },
                { EraseMethod.HighSecurity, 7 },
                { EraseMethod.HighestSecurity, 35 },
                { EraseMethod.SolidErase_PATCHED, 1 },
            };

            return r;
        }
    }

    /// <summary>
    ///     A Dictionary that contains EraseMethod and the translated descriptions.
    /// </summary>
    /// <value>The method brief descriptions.</value>
    public static Dictionary<EraseMethod, string> MethodBriefDescriptions
    {
        get
        {
            // The descriptions are cached after the first read, so the strings keep the culture
            // that was active at that moment. Changing the UI language later does not refresh them
            // unless _methodBriefDescriptions is reset to null.
            if (_methodBriefDescriptions != null)
            {
                return _methodBriefDescriptions;
            }

            // Every EraseMethod that is passed to TMethod must have an entry here, otherwise the
            // indexer in its constructor throws KeyNotFoundException.
            _methodBriefDescriptions = new()
            {
                { EraseMethod.OneZeroPass, Strings.OverwriteWithZerosBriefDescription },
                { EraseMethod.SolidErase_BASIC_Security, Strings.LowestSecurityBriefDescription },
                { EraseMethod.LowSecurity, Strings.LowSecurityBriefDescription },
                { EraseMethod.MediumSecurity, Strings.MediumSecurityBriefDescription },
                { EraseMethod.HighSecurity, Strings.HighSecurityBriefDescription },
                { EraseMethod.HighestSecurity, Strings.HighestSecurityBriefDescription },
                { EraseMethod.SolidErase_PATCHED, Strings.UseSolidHint },
            };
            return _methodBriefDescriptions;
        }
    }

    public static string ProductName => SharedGlobals.ApplicationName;

    /// <summary>
    ///     A Dictionary that contains EraseMethod and the translated description.
    /// </summary>
    /// <value>The method identifiers and translations.</value>
    public static Dictionary<EraseMethod, string> MethodTranslations => new()
    {
        { EraseMethod.OneZeroPass, Strings.OverwriteWithZeros },
        { EraseMethod.SolidErase_BASIC_Security, Strings.LowestSecurity },
        { EraseMethod.LowSecurity, Strings.LowSecurity },
        { EraseMethod.MediumSecurity, Strings.MediumSecurity },
        { EraseMethod.HighSecurity, Strings.HighSecurity },
        { EraseMethod.HighestSecurity, Strings.HighestSecurity },
        { EraseMethod.SolidErase_PATCHED, Strings.Method_SolidErase },
    };

    /// <summary>
    /// This is plain concatenation, so SharedGlobals.MyDocumentsSubfolder must begin with its own
    /// separator to form a valid path.
    /// </summary>
    public static string PathToSafeErasesMyDocumentsFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + SharedGlobals.MyDocumentsSubfolder;

    /// <summary>
    ///     Get the assembly file version.
    /// </summary>
    public static string AssemblyFileVersion
    {
        get
        {
            // The version is read from the assembly that holds Strings, not from the calling
            // assembly.
            Assembly executingAssembly = Assembly.GetAssembly(typeof(Strings));

            object[] computerAttributes = executingAssembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);

            AssemblyFileVersionAttribute assemblyFileVersionAttribute = null;

            if (computerAttributes.Length > 0)
            {
                assemblyFileVersionAttribute = computerAttributes[0] as AssemblyFileVersionAttribute;
            }

            // When the attribute is absent, the result is "1.0".
            return assemblyFileVersionAttribute != null ? assemblyFileVersionAttribute.Version :
                // If no assembly version was set, we use the default
                new Version(1, 0).ToString();
        }
    }

    public static string PublisherRegistryPath
    {
        get
        {
            AssemblyProductAttribute productAttr =
                (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetAssembly(typeof(Strings)),
                    typeof(AssemblyProductAttribute));
            // If the product attribute is missing, the placeholder is filled with an empty string,
            // not with null text.
            return string.Format(SharedGlobals.PublisherRegistryPath, productAttr?.Product);
        }
    }

    public static uint MajorAssemblyVersion
    {
        get
        {
            Assembly executingAssembly = Assembly.GetAssembly(typeof(Strings));

            object[] computerAttributes = executingAssembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);

            AssemblyFileVersionAttribute assemblyFileVersionAttribute = null;

            if (computerAttributes.Length > 0)
            {
                assemblyFileVersionAttribute = computerAttributes[0] as AssemblyFileVersionAttribute;
            }

            // The fallback matches the 1.0 default used by AssemblyFileVersion.
            if (assemblyFileVersionAttribute == null)
            {
                return 1;
            }

            string version = assemblyFileVersionAttribute.Version;
            string[] versionArray = version.Split('.');
            // Only versions with at least two parts are parsed, so "5.2" gives 5 and a bare "5"
            // gives 1. Convert.ToUInt16 throws on a non-numeric or negative first part, and on a
            // part above 65535.
            return versionArray.Length > 1 ? Convert.ToUInt16(versionArray[0]) : 1u;
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static int? maxActionPossibleOneTimeValue;

    /// <summary>
    ///     Gets the maximum action possible.
    /// </summary>
    /// <returns>System.UInt64.</returns>
    public static int GetMaxActionPossibleOneTime()
    {
        // The value is computed once and cached, and a failure is cached as 1 as well. Later
        // settings changes are not seen until _maxActionPossibleOneTime is reset to null.
        if (_maxActionPossibleOneTime.HasValue)
        {
            return _maxActionPossibleOneTime.Value;
        }

        try
        {
            _maxActionPossibleOneTime = SharedConfig.GlobalSettings.MaxActionPossibleOneTime;
            // A setting of -1 means the limit is asked from the service instead.
            _maxActionPossibleOneTime = _maxActionPossibleOneTime == -1 ? (int)ServiceInterface.GetMaxActionsPossible() :
                _maxActionPossibleOneTime;
        }
        catch (Exception exception)
        {
            // This fallback allows one action at a time, so the process keeps working when the
            // settings or the service fail.
            _maxActionPossibleOneTime = 1;
            Helper.LogException(exception);
        }

        return _maxActionPossibleOneTime.Value;
    }

    public static int? _maxActionPossibleOneTime
    {
        get => maxActionPossibleOneTimeValue;
        set => maxActionPossibleOneTimeValue = value;
    }

    /// <summary>
    ///     Struct TMethod
    /// </summary>
    public struct TMethod
    {
        /// <summary>
        ///     A brief description of the erase method
        /// </summary>
        public readonly string Description;

        /// <summary>
        ///     Indicates if the method is a solid erase method
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isSolidErase;

        /// <summary>
        ///     The EraseMethod
        /// </summary>
        public readonly EraseMethod Method;

        /// <summary>
        ///     The help identifier that can be used do determine which help information to use
        /// </summary>
        public readonly int HelpId;

        /// <summary>
        ///     The used erase cycles of the erase method
        /// </summary>
        public readonly int Cycles;

        /// <summary>
        ///     Initializes a new instance of the <see cref="TMethod" /> struct.
        /// </summary>
        /// <param name="method">The erase method to transform.</param>
        public TMethod(EraseMethod method)
        {
            isSolidErase = false;
            // This throws KeyNotFoundException for a method that is missing from either
            // dictionary.
            Description = MethodBriefDescriptions[method];
            Method = method;
            // Every method gets the same help id.
            HelpId = 11;
            Cycles = MethodCycles[method];
        }

        public bool IsSolidErase
        {
            readonly get => isSolidErase;
            set => isSolidErase = value;
        }

        /// <summary>
        ///     Gets the name of the erase method.
        /// </summary>
        /// <value>The name.</value>
        public readonly string Name =>
            IsSolidErase ? Strings.Method_SolidErase : MethodTranslations[Method];

        /// <summary>
        ///     Gets the erase cycles of the erase method as text
        /// </summary>
        public readonly string CyclesText => Cycles.ToString();

        public override readonly string ToString()
        {
            // The singular template is used for 0 or 1 cycles and the plural one above 1. For
            // example, 35 cycles uses Cycles_Template_N.
            return $"{Name} {string.Format(Cycles > 1 ? Strings.Cycles_Template_N : Strings.Cycles_Template_1, Cycles)}";
        }
    }
}
