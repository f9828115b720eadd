namespace MelsaRa.SafeErase.WinApp
{
    /// <summary>Target for the free-space page, pre-selecting the given volumes.</summary>
    public sealed record FreeSpacePreselection(IReadOnlyList<string> Volumes);

    /// <summary>Target for the privacy page, with the given tasks pre-checked.</summary>
    public sealed record PrivacyPreselection(IReadOnlyCollection<Guid> TaskIds);
}
