namespace MelsaRa.SafeErase.WinApp.UI.Start
{
    /// <summary>
    /// What the combined clean covers: the browser and Windows data categories and the
    /// volumes whose free space is cleaned.
    /// </summary>
    internal sealed class CleanAllPlan
    {
        /// <summary>
        /// Filled by the caller before the dialog is built; an empty list hides its section.
        /// </summary>
        public List<string> BrowserCategories { get; } = [];
        public List<string> WindowsCategories { get; } = [];
        public List<string> FreeSpaceVolumes { get; } = [];
    }
}
