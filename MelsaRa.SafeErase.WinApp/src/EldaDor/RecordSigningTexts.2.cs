using System.Globalization;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.EldaDor;

/// <summary>
/// Formats record signing data for display in the current culture.
/// </summary>
internal static class RecordSigningTexts
{
    /// <summary>
    /// Where a signing key is kept, as text.
    /// </summary>
    public static string Storage(RecordSigningKeyStorage storage) => storage switch
    {
        RecordSigningKeyStorage.Tpm => Strings.RecordSigning_Storage_Tpm,
        RecordSigningKeyStorage.MachineKeyStore => Strings.RecordSigning_Storage_MachineKeyStore,
        RecordSigningKeyStorage.EnterpriseCertificate => Strings.RecordSigning_Storage_EnterpriseCertificate,
        _ => Strings.RecordSigning_Storage_Ephemeral,
    };

    /// <summary>
    /// Key fingerprint and storage, the ephemeral-key text, or the note explaining a missing signer.
    /// </summary>
    public static string Describe(RecordSigningStatus? signing)
    {
        // A null status and a status without a signer both end here; the note is preferred so the
        // reason for the missing signer is shown.
        RecordSigningInfo? signer = signing?.Signer;
        if (signer is null)
        {
            return signing?.Note ?? Strings.Settings_RecordSigning_Unavailable;
        }

        // An ephemeral key has no fingerprint worth showing, so only its storage text is used,
        // capitalized because it stands at the start of the line.
        string description = signer.Storage == RecordSigningKeyStorage.Ephemeral
            ? Capitalize(Storage(signer.Storage))
            : string.Format(Strings.Settings_RecordSigning_Fingerprint, signer.Fingerprint) + " · " + Storage(signer.Storage);

        // signing cannot be null here because signer was read from it; a non-empty note is
        // appended in parentheses.
        return string.IsNullOrEmpty(signing!.Note) ? description : $"{description} ({signing.Note})";
    }

    /// <summary>
    /// One localized sentence describing the timestamp of a signature.
    /// </summary>
    public static string Timestamp(RecordTimestamp? timestamp)
    {
        // A timestamp with no time, or in state None or Ignored, reads the same as having no
        // timestamp at all.
        if (timestamp?.TimeUtc is not { } time || timestamp.State is RecordTimestampState.None or RecordTimestampState.Ignored)
        {
            return Strings.Report_Signature_WithoutTimestamp;
        }

        // The UTC time is shown in local time with the culture's short date and time pattern.
        string local = time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        string text = timestamp.AddedLater
            ? string.Format(Strings.Report_Timestamp_AddedLater, local)
            : string.Format(Strings.Report_Timestamp, local);

        // An unverifiable timestamp keeps its time but gets a qualifier appended.
        if (timestamp.State == RecordTimestampState.Unverifiable)
        {
            return text + " (" + Strings.Report_Timestamp_Unverifiable + ")";
        }

        return text;
    }

    /// <summary>
    /// An empty string is returned unchanged so that text[0] is never read.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
}
