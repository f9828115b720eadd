//------------------------------------------------------------------------------
// Strongly typed access to Resources.resx.
//------------------------------------------------------------------------------
#nullable enable
using System.Globalization;
using System.Resources;

namespace MelsaRa.Shared.FortressMode.Properties;

/// <summary>
/// Localized texts of Fortress Mode.
/// </summary>
public class Resources
{
    private static ResourceManager? _resourceManager;

    internal Resources()
    {
    }

    public static ResourceManager ResourceManager
        => _resourceManager ??= new ResourceManager("MelsaRa.Shared.FortressMode.Properties.Resources", typeof(Resources).Assembly);

    /// <summary>
    /// The culture the texts are looked up in; null for the current UI culture.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// Restart system now
    /// </summary>
    public static string RestartSystemNow => ResourceManager.GetString("RestartSystemNow", Culture)!;

    /// <summary>
    /// Shut down system now
    /// </summary>
    public static string ShutDownSystemNow => ResourceManager.GetString("ShutDownSystemNow", Culture)!;

    /// <summary>
    /// Cancel
    /// </summary>
    public static string Cancel => ResourceManager.GetString("Cancel", Culture)!;

    /// <summary>
    /// Close
    /// </summary>
    public static string Close => ResourceManager.GetString("Close", Culture)!;

    /// <summary>
    /// The program runs in Fortress Mode. To leave it, restart or shut down the computer.
    /// </summary>
    public static string Exit_Text => ResourceManager.GetString("Exit_Text", Culture)!;

    /// <summary>
    /// {0} - {1}
    /// </summary>
    public static string Dialog_Title => ResourceManager.GetString("Dialog_Title", Culture)!;

    /// <summary>
    /// {1} starts {0} before Windows, from a copy of the Windows Recovery Environment on this computer, so that drives can be erased while Windows is not running.
    /// </summary>
    public static string Dialog_Text => ResourceManager.GetString("Dialog_Text", Culture)!;

    /// <summary>
    /// {0} is not set up on this computer.
    /// </summary>
    public static string Dialog_State_NotConfigured => ResourceManager.GetString("Dialog_State_NotConfigured", Culture)!;

    /// <summary>
    /// {0} is set up (version {1}).
    /// </summary>
    public static string Dialog_State_Ready => ResourceManager.GetString("Dialog_State_Ready", Culture)!;

    /// <summary>
    /// {0} is registered, but its files are missing. Set it up again.
    /// </summary>
    public static string Dialog_State_PayloadMissing => ResourceManager.GetString("Dialog_State_PayloadMissing", Culture)!;

    /// <summary>
    /// Set up
    /// </summary>
    public static string Dialog_SetUp => ResourceManager.GetString("Dialog_SetUp", Culture)!;

    /// <summary>
    /// Rebuild
    /// </summary>
    public static string Dialog_Rebuild => ResourceManager.GetString("Dialog_Rebuild", Culture)!;

    /// <summary>
    /// Revert changes
    /// </summary>
    public static string Dialog_Revert => ResourceManager.GetString("Dialog_Revert", Culture)!;

    /// <summary>
    /// Setting up {0}. This can take several minutes...
    /// </summary>
    public static string Dialog_Building => ResourceManager.GetString("Dialog_Building", Culture)!;

    /// <summary>
    /// {0} could not be set up: {1}
    /// </summary>
    public static string Dialog_BuildFailed => ResourceManager.GetString("Dialog_BuildFailed", Culture)!;

    /// <summary>
    /// {0} was removed from this computer.
    /// </summary>
    public static string Dialog_Removed => ResourceManager.GetString("Dialog_Removed", Culture)!;

    /// <summary>
    /// {0} could not be removed completely.
    /// </summary>
    public static string Dialog_RemoveFailed => ResourceManager.GetString("Dialog_RemoveFailed", Culture)!;

    /// <summary>
    /// The computer restarts into {0} now. Save your work in other programs first. Continue?
    /// </summary>
    public static string Restart_Confirm => ResourceManager.GetString("Restart_Confirm", Culture)!;

    /// <summary>
    /// {0} could not be armed for the next start.
    /// </summary>
    public static string Restart_ArmFailed => ResourceManager.GetString("Restart_ArmFailed", Culture)!;

    /// <summary>
    /// The computer could not be restarted.
    /// </summary>
    public static string Restart_Failed => ResourceManager.GetString("Restart_Failed", Culture)!;

    /// <summary>
    /// BitLocker protection of the system drive could not be suspended for the restart.
    /// </summary>
    public static string Restart_BitLocker => ResourceManager.GetString("Restart_BitLocker", Culture)!;

    /// <summary>
    /// The files of {0} have changed since it was set up. Set it up again.
    /// </summary>
    public static string Restart_PayloadChanged => ResourceManager.GetString("Restart_PayloadChanged", Culture)!;

    /// <summary>
    /// Restart into {0}
    /// </summary>
    public static string Restart_Reason => ResourceManager.GetString("Restart_Reason", Culture)!;

    /// <summary>
    /// The Windows Recovery Environment image could not be found.
    /// </summary>
    public static string Error_NoWindowsRE => ResourceManager.GetString("Error_NoWindowsRE", Culture)!;

    /// <summary>
    /// &quot;{0}&quot; returned {1}.
    /// </summary>
    public static string Error_Tool => ResourceManager.GetString("Error_Tool", Culture)!;

}
