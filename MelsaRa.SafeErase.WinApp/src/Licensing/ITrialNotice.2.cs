namespace MelsaRa.SafeErase.WinApp.Licensing;

/// <summary>
/// What the expiring-trial notice can say.
/// </summary>
internal interface ITrialNotice
{
    /// <summary>Fired by the purchase click.</summary>
    System.Action? LaunchRegWizardCallback { get; set; }

    /// <summary>The trial has days left: show that.</summary>
    void ShowDaysLeft(int daysLeft);

    /// <summary>The trial period has ended: show that instead.</summary>
    void ShowExpired();

    /// <summary>
    /// Removes the notice, whether it was showing the days left or the expired text.
    /// </summary>
    void HideNotice();
}
