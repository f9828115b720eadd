/*
 * Gathers the product's fixed names, file names, registry value names, help IDs and keys in one
 * static class, and picks edition-specific values through Constants.IsProfessionalEdition. Static
 * field initializers run first, in textual order, and then the static constructor passes the
 * edition's base ID to GoID, so every GoID wrapper below relies on that having happened. Init is
 * empty because calling it is enough to run that initialization; reading a const does not trigger
 * it. The edition-dependent string fields are fixed once at type initialization, while PK,
 * ProductID and BaseGoID re-read the flag on each access.
 */
using MelsaRa.Shared.Lib.Base.Online;
using System;
using System.Collections.Generic;

using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Configuration
{
  public class SharedGlobals
	{
		//////////////////////////////////////////////////////////////////////
		// Shared Setup Project
		//////////////////////////////////////////////////////////////////////
		public static Guid WinAppSingleInstanceGuid = new Guid("D7184AAD-8E27-4756-A3ED-140456E0FBC5");

    /// <summary>
    ///   This is just the edition name.
    /// </summary>
    public static string BaseApplicationEdition = (Constants.IsProfessionalEdition ? "Professional" : "Server");

    /// <summary>
    /// The recovery-environment paths below repeat this text as a literal rather than building on
    /// this constant, so changing it here does not reach them.
    /// </summary>
    public const string ProductShort = "QUALERIO";
    // One service name for the whole program: the UAC helper restarts this service.
    public const string AgentName = "VelmeLioAgent";
    /// <summary>
    /// Display names of three separate programs, compiled into callers as constants.
    /// </summary>
    public const string RegWizardName = "O&O RegWizard";
    public const string BlueConName = "O&O BlueCon";
    public const string TotalErase = "O&O TotalErase";

    /// <summary>
    ///   This is just the product name
    /// </summary>
    public const string BaseApplicationName = "SafeErase";

    /// <summary>
    /// Built once at type initialization from the shared library's major version and
    /// BaseApplicationEdition, so with the Professional edition it ends in "Professional Edition".
    /// It depends on BaseApplicationEdition being declared above it: static initializers run in
    /// textual order, and a later declaration would still be null here, leaving only " Edition".
    /// </summary>
    public static string ApplicationNameFull = "O&O SafeErase " + MelsaRa.Shared.Lib.Base.Config.Product.MajorString + " "
      + BaseApplicationEdition + " Edition";

    /// <summary>
    /// Has the same declaration-order dependency as ApplicationNameFull, but appends only the
    /// edition word.
    /// </summary>
    public static string InstallDisplayName = "O&O SafeErase " + BaseApplicationEdition;

    /// <summary>
    /// Constants like these are copied into every assembly that reads them, so changing one
    /// requires rebuilding those callers; the static string fields beside them are read at run time
    /// instead.
    /// </summary>
    public const string ApplicationName = "O&O SafeErase";
    public const string AppBaseName = "OOSafeErase";
    public const string AppConfigBaseName = "OOSafeErase";
    public const string AppConfigFilename = "OOSafeErase.cfg";
    public const string LogFilename = "OOSafeErase.log";
    /// <summary>
    /// Constant-folded from AppBaseName, so this is "OOSafeEraseAgent.log", and AgentShortName
    /// below is "OOSafeEraseAgent".
    /// </summary>
    public const string AgentLogFilename = AppBaseName + "Agent.log";
    public const string AgentShortName = AppBaseName + "Agent";
    public static string LiveUpdateWindowCaption = "O&O LiveUpdate";
    /// <summary>
    /// The same literal edition words that BaseApplicationEdition chooses between.
    /// </summary>
    public static string ProfessionalEdition = "Professional";
    public static string ServerEdition = "Server";

    public static string InstanceProperty = "InstanceProperty";

    /// <summary>
    /// English and German versions of the same caption text.
    /// </summary>
    public static string DeleteBrowsingHistoryWindowCaptionEN = "Delete Browsing History";
    public static string DeleteBrowsingHistoryWindowCaptionDE = "Verlauf löschen";

    /// <summary>
    /// Bare folder names with no parent path.
    /// </summary>
    public static string ReportsFolder = "Reports";
    public static string LogsFolderName = "Logs";
    public const string FolderApplicationName = "OO SafeErase";

		//////////////////////////////////////////////////////////////////////
		// Globals
		//////////////////////////////////////////////////////////////////////
		public const string REProductStartPath = @"x:\QUALERIO\OOSafeErase.EXE";
		// The agent's log in the recovery environment, in the logs folder beside the program.
		public static string REAgentLogPath => @"x:\QUALERIO\" + LogsFolderName + @"\" + AgentLogFilename;

		/// <summary>
		/// A relative path with no leading separator. MyDocumentsSubfolder below starts with a
		/// backslash instead, so plain concatenation onto a folder path yields one separator, while
		/// passing it to Path.Combine as the second part would discard the first part, because it
		/// counts as rooted.
		/// </summary>
		public const string ProductGlobalDataDirectory = @"OO Software\OO SafeErase";
    public static string MyDocumentsSubfolder = @"\OO Software\OO SafeErase";
    public const string PortableDataFolder = "Data";
    public const string SafeEraseRegistryPath = @"O&O\O&O SafeErase";
    /// <summary>
    /// Composite format string; string.Format fills {0} with a name placed under the publisher key.
    /// </summary>
    public const string PublisherRegistryPath = @"O&O\{0}";
    public const string AffiliateIDRegKeyName = "AffiliateID";
    public const string MaxActionPossibleOneTimeRegKey = "MaxActionPossibleOneTime"; 
		public const string LanguageRegKeyname = "Language";
		public const string LogGuiRegKeyname = "LogGui";

		/// <summary>
		/// Policy value names, one each for volume erase, total erase, free-space wiping and drive
		/// erase.
		/// </summary>
		public const string Policy_Allow_VolumeEraseRegKeyName = "AllowVolumeErase";
		public const string Policy_Allow_TotalEraseRegKeyName = "AllowTotalErase";
		public const string Policy_Allow_FreeSpaceWipingRegKeyName = "AllowFreeSpaceWiping";
		public const string Policy_Allow_DriveEraseRegKeyName = "AllowDriveErase";


		/// <summary>
		/// Thresholds for the 5 Levels of Danger for the Analyser
		/// </summary>
		public static string AnalyserStatusLimits = @"<?xml version=""1.0"" encoding=""utf-8""?>
<AnalyserStatusLimits xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns=""http://www.melsara.com/AnalyserStatusLimits.xsd"" xmlns:ProgramType=""http://www.melsara.com/ProgramType"" xmlns:Version=""http://www.melsara.com/Version"">
	<WarningLevelZero>
		<FoundInternetFilesThreshold>0</FoundInternetFilesThreshold>
		<FoundWindowsFilesThreshold>0</FoundWindowsFilesThreshold>
		<FoundNotProperlyDeletedFilesThreshold>0</FoundNotProperlyDeletedFilesThreshold>
		<TimeThreshold>1</TimeThreshold>
	</WarningLevelZero>
	<WarningLevelOne>
		<FoundInternetFilesThreshold>25</FoundInternetFilesThreshold>
		<FoundWindowsFilesThreshold>25</FoundWindowsFilesThreshold>
		<FoundNotProperlyDeletedFilesThreshold>500</FoundNotProperlyDeletedFilesThreshold>
		<TimeThreshold>4</TimeThreshold>
	</WarningLevelOne>
	<WarningLevelTwo>
		<FoundInternetFilesThreshold>50</FoundInternetFilesThreshold>
		<FoundWindowsFilesThreshold>50</FoundWindowsFilesThreshold>
		<FoundNotProperlyDeletedFilesThreshold>1000</FoundNotProperlyDeletedFilesThreshold>
		<TimeThreshold>7</TimeThreshold>
	</WarningLevelTwo>
	<WarningLevelThree>
		<FoundInternetFilesThreshold>100</FoundInternetFilesThreshold>
		<FoundWindowsFilesThreshold>100</FoundWindowsFilesThreshold>
		<FoundNotProperlyDeletedFilesThreshold>10000</FoundNotProperlyDeletedFilesThreshold>
		<TimeThreshold>14</TimeThreshold>
	</WarningLevelThree>
	<WarningLevelFour>
		<!-- -1 = unendlich -->
		<FoundInternetFilesThreshold>-1</FoundInternetFilesThreshold>
		<FoundWindowsFilesThreshold>-1</FoundWindowsFilesThreshold>
		<FoundNotProperlyDeletedFilesThreshold>-1</FoundNotProperlyDeletedFilesThreshold>
		<TimeThreshold>-1</TimeThreshold>
	</WarningLevelFour>
</AnalyserStatusLimits>";
		//////////////////////////////////////////////////////////////////////
		// Languages in which QUALERIO should be offered
		//////////////////////////////////////////////////////////////////////
		public static readonly List<string> Localizations = new List<string>
		{
			"en",
			"de",
			"fr",
			"es",
			"it",
			"ru",
			"ja",
			"zh",
		};

		//////////////////////////////////////////////////////////////////////
		// ContextSensitiveHelpIDs
		//////////////////////////////////////////////////////////////////////
		public const int HelpID_Help = 100;
		/// <summary>
		/// In the 100 range are help and about entries; the 200 range runs consecutively from
		/// StartPage at 200 to PEStartPage at 214.
		/// </summary>
		public const int HelpID_Help_About = 101;
		public const int HelpID_Settings_About = 102;
		public const int HelpID_StartPage = 200;
		public const int HelpID_DelFilesPage = 201;
		public const int HelpID_DelBrowserDataPage = 202;
		public const int HelpID_DelDrivesPage = 203;
		public const int HelpID_DelWinProgDataPage = 204;
		public const int HelpID_MethodChooserPage = 205;
		public const int HelpID_DelFreeSpacePage = 206;
		public const int HelpID_SettingsDialog = 207;
		public const int HelpID_ReportPage = 208;
		public const int HelpID_ScanPage = 209;
		public const int HelpID_ToolsPage = 210;
		public const int HelpID_LastPage = 211;
		public const int HelpID_TotalErasePage = 212;
		public const int HelpID_FortressMode = 213;
    public const int HelpID_PEStartPage = 214;

		//////////////////////////////////////////////////////////////////////
		// Product globals
		//////////////////////////////////////////////////////////////////////
		public const bool IsOEMVersion = false;

		//////////////////////////////////////////////////////////////////////
		// Publisher globals
		//////////////////////////////////////////////////////////////////////
		public const string CompanyShortName = "O&O";
		/// <summary>
		/// Forms of the publisher name for folder paths, written without the ampersand of the
		/// display form.
		/// </summary>
		public const string FolderCompanyName = "OO Software";
		public const string FolderCompanyShortName = "OO";

		public const string SafeEraseFunctionDll = "oosefunction.dll";
		public const string OOSExecutableName = "OOSafeErase.exe";
    public const string OOSEAExecutableName = "OOSafeEraseUAC.exe";
    // The UAC helper (001) as its project builds it; the main program starts it under this name.
    public const string DALRIVIKExecutableName = "MelsaRa.SafeErase.UAC.exe";
    /// <summary>
    /// Includes the leading dot, so it compares directly with what Path.GetExtension returns.
    /// </summary>
    public const string DeleteListExtension = ".oosedl";

		#region PublicKeyToken

		/// <summary>
		/// An RSA key in the .NET RSAKeyValue XML form, holding only modulus and exponent, which
		/// makes it a public key; there is one per edition, and PK returns the key for the running
		/// edition.
		/// </summary>
		private const string _PK_ProfessionalEdition =
  @"<RSAKeyValue><Modulus>xvGKgg5Dwd7zbR9E1B64SS3Rc+3AEKdPIdwr5sIsO2lLoP3lC2EiJe/32an2+8ISe10N/Sg2xoLedMYcj9m6QQNNQ7nrqOMsdQQ+sIROhKxsrqlpr/RPQmk8tKXGgytXrh0IpUboI5NNKqMb0KhpPSBmJ75TvdVGVNS0GJrt9NDJiGMsLc6GwOvgmz46jQ3SW5QaIup763GzuWlY2jKYoSNF8oi48LzNQVLafGzeApgvwpPUsxZwTKQeSgA4pd6DuMGj/0K/aKWyAVQsjkqswd73q5vyLNHSL9a2JVH6ew7wQpSfHO7GWg0FHusaFLOO5q6e3o20yuLoAqAN77qDVVbxu20vL8UhcPJLBa2/dt+JWJuVvzXnkmuPA5W+hnL5tZJO7hAHgpRNmEAgd4mp3MYpMf9JQztFrkkvoTI3++nmu8janGPa/kI7jFf5a3n+AnjAPXUTz4Uu2fFFUadxOKqX/zJc4kj/U5J/eqjdYdiNQfRahCGcKqgZzOC7A+aPiE64qZiOdgi3Ba9kuNg1NyZbJM3vjkP+rQS9WpGIkuzdRS9nV8A95nVHvHE9AFoeA66TfJYBndJVYvtqfPtNCqcYXFCjyjpt+izjYjP4gCTCPVlPnWDV16267K3/0hINOhCrfmD9aDqg7oztMJTw2TMY2K6FaSJ6SXRHHAy08lE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		private const string _PK_ServerEdition = 
  @"<RSAKeyValue><Modulus>8ZiHtK7NWVIAaOrpXvg1zRVyzvYIktSCjU5Qmv2+16ePUEEaKDpNrBOEOYYugTjGz4MNcwpswmn/GfqlNQzTSRzEiKbYy02ZKIa31pKdwAOnjyBOSn2JDdnRa8eYWYXk+ZQNlwnDIdqFc8DjgO21huLkeR3uHoDPcVkry1itGJwTIvix2MbN2LJEAab0V3xwyduXfydltZw6/G8UCX56qjoXqBjhC0tWR7EzDweHyD7P1Pw4D05cFKsLXweVJADOtIqQAbWOOxzEdQgFppfS9SmXDpAFRBIUJf+Hc9oq6/hhDvsOpMbOCxayA48l7JXk258qv7BltrSYaN+s4TVC6XicGXSOrS7U35FZVI2GuWq/GVteYrKyt5LHHAi+vKreN3LkGRb0gy2Got5xfXC2Q5WNAj3l6PKKJZzC0qQhQCUoKdSEBXEm9JsKV6UMO5sDwQ2hJxJOb4lrYK2k6gNJD8qAfxCFpMAj1GxVLvE7pCDmQ9oPr2UZixrGz5ZhttunMUw9uutGOYodfXCvEwZyxHVOkeikHj+SumlU0Qt7fUwhWL44boYKQHgq6VLxpDEUVKZwD6H1+nBUN3rPcy/Sie7ufj4j/yXxX8xnVB7DMyfwn4f7PlKqCoKWEW5xSHlMhWCGfxJS8zdtXr4gTWVDhB/LqHvznBkXXQMAdKIzipU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		/// <summary>
		/// Re-evaluates the edition flag on every read, unlike BaseApplicationEdition, which is
		/// fixed at type initialization.
		/// </summary>
		public static string PK
		{
			get { return (Constants.IsProfessionalEdition ? _PK_ProfessionalEdition : _PK_ServerEdition); }
		}

		#endregion
		#region ProductIDs

    /// <summary>
    /// Fixed product GUIDs, one per edition; ProductID selects between them the same way PK selects
    /// a key.
    /// </summary>
    private static Guid _ProductID_ProfessionalEdition = new Guid ("8b746dd2-99f4-4749-a1a3-32068def991f");
    private static Guid _ProductID_ServerEdition = new Guid("563ff6a6-f93c-468c-b098-704c6f169cf6");

    public static Guid ProductID
    {
      get { return (Constants.IsProfessionalEdition ? _ProductID_ProfessionalEdition : _ProductID_ServerEdition); }
    }
		#endregion
		#region GoID

    /// <summary>
    /// Runs after all static field initializers and before the first use of any non-const member,
    /// so GoID has its base ID before OpenBuyNow and the other openers run. BaseGoID is read here
    /// only once, so GoID keeps the edition seen at that moment.
    /// </summary>
    static SharedGlobals()
    {
      GoID.SetBaseID(BaseGoID);
    }

    /// <summary>
    /// Called first at start, so the static constructor above has run before anything else.
    /// </summary>
    public static void Init()
    {
    }

    public static void OpenBuyNow()
    {
      GoID.Open(GoID.Page.BuyNow);
    }

    public static void OpenHomePage()
    {
        GoID.Open(GoID.Page.HomePage);
    }

    /// <summary>
    /// Unlike the other openers, this one passes a fixed numeric ID straight to GoID.OpenGoID
    /// instead of a value from GoID.Page.
    /// </summary>
    public static void OpenDiskRecoveryPage()
    {
      GoID.OpenGoID(91580);
    }

    /// <summary>
    /// Only forwards newVersion; nothing here checks it for null.
    /// </summary>
    public static void OpenLiveUpdateMoreInfo(Version newVersion)
    {
        GoID.OpenLiveUpdateMoreInfoID(newVersion);
    }
    #endregion
    #region BaseGoID

    /// <summary>
    /// Returns the BaseGoID depending on Professional / Server Edition
    /// </summary>
    public static int BaseGoID
    {
      // Professional resolves to 91652 and Server to 91666, both hard-coded in the properties
      // below.
      get { return (Constants.IsProfessionalEdition ? _BaseGoID_ProfessionalEdition : _BaseGoID_ServerEdition); }
    }

    /// <summary>
    /// Returns the GoID for Professional Edition
    /// </summary>
    private static int _BaseGoID_ProfessionalEdition
    {
      get { return 91652; }
    }

    /// <summary>
    /// Returns the GoID for Server Edition
    /// </summary>
    private static int _BaseGoID_ServerEdition
    {
      get { return 91666; }
    }
		#endregion

		#region Homepage URI
		/// <summary>
		/// Returns one fixed address whatever the edition, unlike the GoID-based openers.
		/// </summary>
		public static string HomePageURI
		{
			get
			{
				return "https://www.melsara.com/";
			}
		}
		#endregion
	}
}
