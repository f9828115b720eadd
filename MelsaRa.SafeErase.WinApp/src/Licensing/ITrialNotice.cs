namespace MelsaRa.SafeErase.WinApp.Licensing;

/// <summary>The trial "days left" notice.</summary>
internal interface ITrialNotice
{
    /// <summary>Launches the registration wizard.</summary>
    Action? LaunchRegWizardCallback { get; set; }

    /// <summary>
    /// Callers pick one of three states: days left, expired, or hidden.
    /// </summary>
    void ShowDaysLeft(int daysLeft);
    void ShowExpired();
    void HideNotice();
}
