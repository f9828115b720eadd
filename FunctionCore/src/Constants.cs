/*
 * Holds program-wide static state and lookup data: the registration data, the erase-method tables,
 * product and version strings read from assembly attributes, the per-run action limit and the
 * parsed command-line flags. Setting RegistrationData pushes the change to every task in
 * BaseTask.AllTasks and then raises RegistrationData_Changed. The four method dictionaries share
 * the same six erase methods, and TMethod and MethodClass combine them into display items. Some
 * lookups are cached in static fields after first use, while others build a new dictionary on
 * every read.
 */
namespace FunctionCore
{
  using System.Collections.Generic;
  using System.Reflection;
  using MelsaRa.SafeErase.FunctionNative;
  using Properties;
  using StringResources;
  using System;

  public class Constants
  {
    /// <summary>
    /// Cache for MethodBriefDescriptions, filled on the first read and kept afterwards.
    /// </summary>
    private static Dictionary<NativeMethods.ESafeEraseMethode, string> _methodBriefDescriptions;
    private static string _programDataFolder;
    /// <summary>
    /// Cache for WorkResultStrings, filled on the first read and kept afterwards.
    /// </summary>
    private static Dictionary<WorkResult, string> _workResultStrings;
    private static NativeTypes.REGISTRATIONDATA _registrationData;
    public static NativeMethods.ESafeEraseMethode? QuickMethod = null;
    /// <summary>
    /// Cache for GetMaxActionPossibleOneTime; 0 means the limit has not been determined yet.
    /// </summary>
    private static int _maxActionPossibleOneTime;
    /// <summary>
    /// Edition codes compared with GetInstalledProductEdition; the pro value also serves as the
    /// action limit for that edition.
    /// </summary>
    public const int QUALERIO_PRO_EDITION = 1;
    public const int QUALERIO_SRV_EDITION = 2;
    public const int DISKID_NOT_DEFINED = -1;

    public static NativeTypes.REGISTRATIONDATA RegistrationData
    {
      get
      {
        return _registrationData;
      }
      // The value is stored before the tasks are updated, so each UpdateEnabledState override and
      // each event handler that reads RegistrationData already sees the new data;
      // BaseTask.ReasonForNotAvailible reads its trial flag this way.
      set
      {
        _registrationData = value;

        foreach (var task in BaseTask.AllTasks)
        {
          task.Value.UpdateEnabledState();
        }
        if ( RegistrationData_Changed != null )
        {
          // Raised with a null sender; handlers read the new value back from RegistrationData.
          RegistrationData_Changed(null, EventArgs.Empty);
        }
      }
    }
    public static event EventHandler<EventArgs> RegistrationData_Changed;

    public static string AssemblyFileVersion
    {
      get
      {
        // Reads the file version of the assembly that holds Strings, not the entry assembly; if
        // the attribute is missing the result falls back to "1.0".
        var assemblyFileVersions = Assembly.GetAssembly(typeof(Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
        AssemblyFileVersionAttribute assemblyFileVersion = null;
        if (assemblyFileVersions.Length > 0)
        {
          assemblyFileVersion = assemblyFileVersions[0] as AssemblyFileVersionAttribute;
        }

        if (assemblyFileVersion != null)
          return assemblyFileVersion.Version;

        return new Version(1, 0).ToString();
      }
    }

    public static string MajorVersion
    {
      get
      {
        var assemblyFileVersions = Assembly.GetAssembly(typeof(Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
        AssemblyFileVersionAttribute assemblyFileVersion = null;
        if (assemblyFileVersions.Length > 0)
        {
          assemblyFileVersion = assemblyFileVersions[0] as AssemblyFileVersionAttribute;
        }

        if (assemblyFileVersion != null)
          return new Version(assemblyFileVersion.Version).Major.ToString();

        return new Version(1, 0).Major.ToString();
      }
    }

    public static uint BuildAssemblyVersion
    {
      get
      {
        var assemblyFileVersions = Assembly.GetAssembly(typeof(Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
        AssemblyFileVersionAttribute assemblyFileVersion = null;
        if (assemblyFileVersions.Length > 0)
        {
          assemblyFileVersion = assemblyFileVersions[0] as AssemblyFileVersionAttribute;
        }

        if (assemblyFileVersion != null)
        {
          var versionParts = assemblyFileVersion.Version.Split('.');
          if (versionParts.Length > 2) //Version is a string like 0.0.0.no else it should interpreted as a int                  
            return Convert.ToUInt16(versionParts[2]);
        }

        return 0;
      }
    }

    public static string DeleteListExtention()
    {
      return Properties.Resources.DeleteListExtention;
    }

    public static string PublisherRegistryPath
    {
      get
      {
        // Uses the entry assembly's title, unlike the version properties, which read the assembly
        // that holds Strings.
        var titleAttribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyTitleAttribute), false);
        return string.Format(Properties.Resources.PublisherRegistryPath, titleAttribute.Title); // %AppPublisher%/%AppName%
      }

    }

    public static uint MajorAssemblyVersion
    {
      get
      {
        var assemblyFileVersions = Assembly.GetAssembly(typeof(Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
        AssemblyFileVersionAttribute assemblyFileVersion = null;
        if (assemblyFileVersions.Length > 0)
        {
          assemblyFileVersion = assemblyFileVersions[0] as AssemblyFileVersionAttribute;
        }

        if (assemblyFileVersion != null)
        {
          var versionParts = assemblyFileVersion.Version.Split('.');
          if (versionParts.Length > 1) //Version is a string like 0.0.0.no else it should interpreted as a int
            return Convert.ToUInt16(versionParts[0]);
        }

        return 1;
      }
    }

    public static Dictionary<NativeMethods.ESafeEraseMethode, int> MethodHelpIds
    {
      get
      {
        // Built anew on each read, and every method maps to the same help id.
        return new Dictionary<NativeMethods.ESafeEraseMethode, int>
          {
            {NativeMethods.ESafeEraseMethode.overwrite_with_zeros, 11},
            {NativeMethods.ESafeEraseMethode.quick, 11},
            {NativeMethods.ESafeEraseMethode.dod, 11},
            {NativeMethods.ESafeEraseMethode.vsitr, 11},
            {NativeMethods.ESafeEraseMethode.gutmann, 11},
            {NativeMethods.ESafeEraseMethode.trueclear, 11}
          };
      }
    }

    public static string GetMethodTranslationSafe(NativeMethods.ESafeEraseMethode methodToTranslate)
    {
      // MethodTranslations builds a new dictionary on each access, so this lookup builds two; an
      // unknown method yields an empty string instead of a KeyNotFoundException.
      if (MethodTranslations.ContainsKey(methodToTranslate))
      {
        return MethodTranslations[methodToTranslate];
      }
      return string.Empty;

    }

    public static Dictionary<NativeMethods.ESafeEraseMethode, string> MethodTranslations
    {
      get
      {
        return new Dictionary<NativeMethods.ESafeEraseMethode, string>
          {
            { NativeMethods.ESafeEraseMethode.overwrite_with_zeros, Strings.OverwriteWithZeros },
            { NativeMethods.ESafeEraseMethode.quick, Strings.LowestSecurity },
            { NativeMethods.ESafeEraseMethode.dod, Strings.LowSecurity },
            { NativeMethods.ESafeEraseMethode.vsitr, Strings.MediumSecurity },
            { NativeMethods.ESafeEraseMethode.gutmann, Strings.HighSecurity },
            { NativeMethods.ESafeEraseMethode.trueclear, Strings.HighestSecurity }
          };
      }
    }


    public static uint MinorAssemblyVersion
    {
      get
      {
        var assemblyFileVersions = Assembly.GetAssembly(typeof(Strings)).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
        AssemblyFileVersionAttribute assemblyFileVersion = null;
        if (assemblyFileVersions.Length > 0)
        {
          assemblyFileVersion = assemblyFileVersions[0] as AssemblyFileVersionAttribute;
        }

        if (assemblyFileVersion != null)
        {
          var versionParts = assemblyFileVersion.Version.Split('.');
          if (versionParts.Length > 1) //Version is a string like 0.0.0.no else it should interpreted as a int          
            return Convert.ToUInt16(versionParts[1]);
        }

        return 0;
      }
    }

    public static string PathToSafeErasesMyDocumentsFolder
    {
      get
      {
        // A fixed product subfolder under the user's Documents folder, ending in a backslash so
        // the log folder name can be appended directly.
        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\OO Software\\OO SafeErase\\";

        return myDocuments;
      }
    }

    public static string PathToSafeErasesDefaultLogFolder
    {
      get
      {
        // Gives that Documents subfolder plus "Logs", without a trailing separator.
        var defaultLogFolder =string.Format( PathToSafeErasesMyDocumentsFolder + "Logs");
        return defaultLogFolder;

      }
    }

    public static string Product
    {
      get
      {
        // Empty when there is no entry assembly, because RetrieveProduct checks for null.
        return RetrieveProduct(Assembly.GetEntryAssembly());
      }
    }

    public static string ProductName
    {
      get
      {
        return Resources.ProductName;
      }
    }

    public static string ProductNameForMnemonicLabels
    {
      get
      {
        var productName = ProductName;

        // Doubles only the first ampersand: "A&B" becomes "A&&B", which mnemonic-aware labels show
        // as a literal ampersand rather than an access key.
        var mnemonicPosition = productName.IndexOf("&", StringComparison.Ordinal);
        if (mnemonicPosition > -1)
          productName = productName.Insert(mnemonicPosition, "&");
        return productName;
      }
    }

    public static string ProductNameWithEdition
    {
      get
      {
        string productName;
        // Any edition code other than the pro value, including the server code, gets the server
        // label.
        if (NativeMethods.GetInstalledProductEdition() == Constants.QUALERIO_PRO_EDITION)
          productName = Resources.ProfessionalEdition;
        else
          productName = Resources.ServerEdition;
        var titleAttribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyTitleAttribute), false);
        return string.Format("{0} {1}", titleAttribute.Title, productName);
      }
    }

    public static Dictionary<NativeMethods.ESafeEraseMethode, string> MethodCycles
    {
      get
      {
        // Built anew on each read; its keys match MethodTranslations, so TMethod can index both
        // with the same method.
        return new Dictionary<NativeMethods.ESafeEraseMethode, string>
          {
            { NativeMethods.ESafeEraseMethode.overwrite_with_zeros, Strings.OneCycle },
            { NativeMethods.ESafeEraseMethode.quick, Strings.OneCycle },
            { NativeMethods.ESafeEraseMethode.dod, Strings.ThreeCycles },
            { NativeMethods.ESafeEraseMethode.vsitr, Strings.SixCycles },
            { NativeMethods.ESafeEraseMethode.gutmann, Strings.SevenCycles },
            { NativeMethods.ESafeEraseMethode.trueclear, Strings.ThirtyFiveCycles },
          };
      }
    }

    public static string ProductNameForDoubleMnemonicLabels
    {
      get
      {
        var productName = ProductName;

        // Inserts two more ampersands before the first one: "A&B" becomes "A&&&B"; later
        // ampersands stay as they are.
        var mnemonicPosition = productName.IndexOf("&", StringComparison.Ordinal);
        if (mnemonicPosition > -1)
          productName = productName.Insert(mnemonicPosition, "&&");
        return productName;
      }
    }
    public static string ProductNameStripped
    {
      get
      {
        var productName = new System.Text.StringBuilder(ProductName);
        // Removes every ampersand, so "A&B" becomes "AB".
        productName.Replace("&", string.Empty);
        return productName.ToString();
      }
    }

    internal static Dictionary<WorkResult, string> WorkResultStrings
    {
      get
      {
        // Built once; the resource strings are read at first access and kept, so a later culture
        // change does not alter them.
        if (_workResultStrings != null)
          return _workResultStrings;

        _workResultStrings = new Dictionary<WorkResult, string>
          {
            {WorkResult.NONE, string.Empty},
            {WorkResult.SUCCESS, "OK"},
            {WorkResult.WARNING, Strings.Warning},
            {WorkResult.ERROR, Strings.Error}
          };

        return _workResultStrings;
      }
    }

    public static Dictionary<NativeMethods.ESafeEraseMethode, string> MethodBriefDescriptions
    {
      get
      {
        // Cached like WorkResultStrings, unlike MethodTranslations and MethodCycles, which are
        // rebuilt on every read.
        if (_methodBriefDescriptions != null)
          return _methodBriefDescriptions;
        _methodBriefDescriptions = new Dictionary<NativeMethods.ESafeEraseMethode, string>
          {
            { NativeMethods.ESafeEraseMethode.overwrite_with_zeros, Strings.OverwriteWithZerosBriefDescription },
            { NativeMethods.ESafeEraseMethode.quick, Strings.LowestSecurityBriefDescription },
            { NativeMethods.ESafeEraseMethode.dod, Strings.LowSecurityBriefDescription },
            { NativeMethods.ESafeEraseMethode.vsitr, Strings.MediumSecurityBriefDescription },
            { NativeMethods.ESafeEraseMethode.gutmann, Strings.HighSecurityBriefDescription },
            { NativeMethods.ESafeEraseMethode.trueclear, Strings.HighestSecurityBriefDescription }
          };

        return _methodBriefDescriptions;
      }
    }

    #region Nested type: MethodClass

    public class MethodClass
    {
      public MethodClass(string methodName, NativeMethods.ESafeEraseMethode method)
      {
        MethodDisplayname = methodName;
        MethodValuename = method;
      }

      public string MethodDisplayname { get; set; }

      public NativeMethods.ESafeEraseMethode MethodValuename { get; set; }

      /// <summary>
      /// Adds one item per entry of MethodTranslations, in that dictionary's enumeration order,
      /// pairing the display text with the enum value.
      /// </summary>
      public static System.Collections.ArrayList CreateDataSource() //only for display in combobox
      {
        var methods = new System.Collections.ArrayList();
        foreach (var methodTranslation in Constants.MethodTranslations)
        {
          methods.Add(new MethodClass(methodTranslation.Value, methodTranslation.Key));
        }

        return methods;
      }
    }


    #endregion

    #region Nested type: TMethod

    public struct TMethod
    {
      public string Name;
      public readonly string Description;
      public readonly NativeMethods.ESafeEraseMethode Method;
      public readonly int HelpId;
      public readonly string Cycles;


      /// <summary>
      /// All four lookups use the indexer, so a method missing from any table throws
      /// KeyNotFoundException; the six listed methods appear in every table.
      /// </summary>
      public TMethod(NativeMethods.ESafeEraseMethode method)
      {
        Method = method;
        Name = Constants.MethodTranslations[method];
        Description = Constants.MethodBriefDescriptions[method];
        HelpId = Constants.MethodHelpIds[method];
        Cycles = Constants.MethodCycles[method];
      }

      /// <summary>
      /// List controls that display items through ToString show the translated name.
      /// </summary>
      public override string ToString()
      {
        return Name;
      }
    }

    #endregion

    #region Nested type: WorkResult

    /// <summary>
    /// Keys of WorkResultStrings; NONE maps to an empty string and SUCCESS to a fixed "OK".
    /// </summary>
    internal enum WorkResult
    {
      NONE,
      SUCCESS,
      WARNING,
      ERROR
    }
    #endregion

    #region "Constants"

    public static string RetrieveProduct(Assembly assemblyToCheck)
    {
      // Covers GetEntryAssembly returning null, as happens when the process was started from
      // unmanaged code.
      if (assemblyToCheck == null)
        return string.Empty;
      var attribute = Attribute.GetCustomAttribute(assemblyToCheck, typeof(AssemblyProductAttribute));
      return ((AssemblyProductAttribute)attribute).Product;
    }


    public static int GetMaxActionPossibleOneTime()
    {
      // A cached 0 counts as unknown, so a computed limit of 0 is looked up again on the next
      // call.
      if (_maxActionPossibleOneTime != 0)
        return _maxActionPossibleOneTime;

      try
      {
        // For the professional edition, the limit is the value of QUALERIO_PRO_EDITION, which is 1.
        if (NativeMethods.GetInstalledProductEdition() == Constants.QUALERIO_PRO_EDITION)
          _maxActionPossibleOneTime = Constants.QUALERIO_PRO_EDITION;
        else
        {
          // A value of -1 from the settings defers to the limit reported by the service.
          _maxActionPossibleOneTime = SettingsClass.MaxActionPossibleOneTime;
          if (_maxActionPossibleOneTime == -1)
            _maxActionPossibleOneTime = ServiceInterface.GetMaxActionsPossible();
        }
      }
      catch (Exception ex)
      {
        // Any failure, whether from the edition query, the settings or the service, falls back to
        // one action and is logged; that fallback is then cached.
        _maxActionPossibleOneTime = 1;
        Helper.LogException(ex);
      }
         
      return _maxActionPossibleOneTime;
    }

    #endregion

    public static class CommandLineArgs
    {
      public static bool ReadFromSharedMemory { get; set; }

      public static string StartedFromThisFile { get; set; }

      public static bool RecyclerWiping { get; set; }

      public static bool StartInSilentMode { get; set; }

      public static bool DoAnalyseOnStart { get; set; }

      public static bool StartedFromFileShredder { get; set; }

      public static void FillCommandLineArguments(IEnumerable<string> args)
      {
        // Flags are only ever set to true and never cleared, so calling this again adds to earlier
        // results. Unrecognised arguments are ignored, matching uses a current-culture
        // case-insensitive comparison, and StartedFromThisFile is not set here.
        foreach (var arg in args)
        {
          if (arg.Equals(Properties.Resources.SilentModeCommandLineArgnument, StringComparison.CurrentCultureIgnoreCase))
            StartInSilentMode = true;

          if (arg.Equals(Properties.Resources.SharedMemoryReadCommandLineArgnument, StringComparison.CurrentCultureIgnoreCase))
            ReadFromSharedMemory = true;

          if (arg.Equals(Properties.Resources.EmptyTrashCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
            RecyclerWiping = true;

          if (arg.Equals(Properties.Resources.DoAnalyseOnStartCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
            DoAnalyseOnStart = true;

          if (arg.Equals(Properties.Resources.FileShredderCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
            StartedFromFileShredder = true;
        }
      }
    }
    
  }
}
