/*
 * Turns the program's argument list into static flags and a start command. SetArgs treats the
 * first element as the start command and every later element as a switch matched
 * case-insensitively; the first unknown switch sets Success to false and ends parsing. SetArgs
 * only ever sets flags to true, so values from an earlier call persist, and ResetArgs clears just
 * the silent and file-shredder flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.SafeErase.FunctionNano.Config
{
  public static class CommandLineArgs
  {
    #region PE Template Begin
    /// <summary>
    /// Of these public switches, SetArgs matches only /INSTALL, /UNINSTALL, /COMPAT and /STARTSVC;
    /// passing /REGWIZ, /PING, /ABOUT or /RESTART to SetArgs makes Success false.
    /// </summary>
    public const string RegWizardCommandLineArgument = "/REGWIZ";
    public const string PingCommandLineArgument = "/PING";
    public const string AboutCommandLineArgument = "/ABOUT";
    public const string RestartCommandLineArgument = "/RESTART";
    public const string InstallCommandLineArgument = "/INSTALL";
    public const string UninstallCommandLineArgument = "/UNINSTALL";
    public const string CompatCommandLineArgument = "/COMPAT";
    public const string StartServiceCommandLineArgument = "/STARTSVC";
    /// <summary>
    /// Private switches matched inside SetArgs: /FILE sets StartedFromFileShredder, and /EMPTYREC
    /// sets RecyclerWiping.
    /// </summary>
    private const string SilentModeCommandLineArgnument = "/SILENT";
    private const string SharedMemoryReadCommandLineArgnument = "/SHMEMARG";
    private const string FileShredderCommandLineArgument = "/FILE";
    private const string EmptyTrashCommandLineArgument = "/EMPTYREC";
    private const string DoAnalyseOnStartCommandLineArgument = "/DOANALYZEONSTART";
  #endregion PE Template End
    #region Public Properties

    /// <summary>
    /// True after SetArgs unless some switch was not recognized; false before the first SetArgs
    /// call.
    /// </summary>
    public static bool Success { get; private set; }

    public static bool ReadFromSharedMemory { get; private set; }

    public static string StartedFromThisFile { get; private set; }

    public static bool RecyclerWiping { get; private set; }

    public static bool StartInSilentMode { get; private set; }

    public static bool DoAnalyseOnStart { get; private set; }

    public static bool StartedFromFileShredder { get; private set; }

    public static bool CompatMode { get; private set; }

    public static bool StartService { get; private set; }

    public static string StartCmdLine { get; private set; }

    public static string WorkingDirectory { get; private set; }

    public static bool Install { get; private set; }

    public static bool Uninstall { get; private set; }

    #endregion

    #region Public Functions

    /// <summary>
    /// Joins with one space, so AddParameter("app.exe", "/SILENT") gives "app.exe /SILENT"; a null
    /// cmdline gives " /SILENT", because string.Format prints null as empty.
    /// </summary>
    public static string AddParameter(string cmdline, string param)
    {
      return string.Format("{0} {1}", cmdline, param);
    }

    /// <summary>
    /// Clears only these two flags; Install, CompatMode and the other switches keep their values.
    /// </summary>
    public static void ResetArgs()
    {
      StartedFromFileShredder = false;
      StartInSilentMode = false;
    }

    public static void SetArgs(IEnumerable<String> argList)
    {
      // Assumed true until an unknown switch is met.
      Success = true;

      // Count and ElementAt run on every pass, so argList is enumerated repeatedly and must yield
      // the same items each time.
      for (int i = 0; i < argList.Count(); i++)
      {
        var param = argList.ElementAt(i);

        // The first parameter must be the start command
        if (i == 0 && param != null)
        {
          // Lower-cases the command, then replaces every ".dll" with ".exe", so "C:\App\Tool.dll"
          // becomes "c:\app\tool.exe".
          var startCmd = param.ToLower();
          startCmd = startCmd.Replace(".dll", ".exe");
          StartCmdLine = startCmd;

          // Comes from the application base directory, not from the start command or the current
          // directory.
          WorkingDirectory = AppContext.BaseDirectory;

          continue;
        }

        // Null entries after the first are skipped, and a null first entry leaves StartCmdLine and
        // WorkingDirectory unset.
        if (param != null)
          if (param.Equals(SilentModeCommandLineArgnument, StringComparison.CurrentCultureIgnoreCase))
          {
            StartInSilentMode = true;
          }
          else if (param.Equals(SharedMemoryReadCommandLineArgnument, StringComparison.CurrentCultureIgnoreCase))
          {
            ReadFromSharedMemory = true;
          }
          else if (param.Equals(EmptyTrashCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
          {
            RecyclerWiping = true;
          }
          else if (param.Equals(DoAnalyseOnStartCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
          {
            DoAnalyseOnStart = true;
          }
          else if (param.Equals(FileShredderCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
          {
            StartedFromFileShredder = true;
          }
          else if (param.Equals(CompatCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
          {
            CompatMode = true;
          }
          else if (param.Equals(StartServiceCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
          {
            StartService = true;
          }
          else if (param.Equals(InstallCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
          {
            Install = true;
          }
          else if (param.Equals(UninstallCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
          {
            Uninstall = true;
          }
          else
          {
            // Parsing stops here, so switches after the unknown one are not applied, while flags
            // set earlier in the list stay set.
            Success = false;
            return;
          }
      }
    }

    #endregion
  }
}
