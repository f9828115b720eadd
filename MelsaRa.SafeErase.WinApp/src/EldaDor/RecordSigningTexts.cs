namespace MelsaRa.SafeErase.WinApp.EldaDor;

using System.Globalization;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Resources.Properties;

/// <summary>
/// Textos legibles para los estados de firma del registro oficial. Se comparten entre el pie del
/// informe (para el técnico) y los ajustes (para que quien gestiona la aplicación pueda diagnosticarla),
/// así que viven en un único sitio para que ambas vistas no se contradigan.
/// </summary>
internal static class RecordSigningTexts
{
    /// <summary>Nombre del tipo de almacenamiento de una clave de firma.</summary>
    public static string Storage(RecordSigningKeyStorage storage) => storage switch
    {
        RecordSigningKeyStorage.EnterpriseCertificate => Resources.Properties.Strings.RecordSigning_Storage_EnterpriseCertificate,
        RecordSigningKeyStorage.TpmKeyProtector => Resources.Properties.Strings.RecordSigning_Storage_Tpm,
        RecordSigningKeyStorage.MachineKeyStore => Resources.Properties.Strings.RecordSigning_Storage_MachineKeyStore,
        _ => Resources.Properties.Strings.RecordSigning_Storage_Ephemeral
    };

    /// <summary>
    /// Nombre del almacenamiento de un firmante. A diferencia del que devuelve su clave, distingue una
    /// clave efímera sin servicio de la que se genera en el entorno de recuperación, que son dos
    /// problemas distintos y merecen explicaciones distintas.
    /// </summary>
    public static string Storage(RecordSigningInfo signer) => signer.GetEphemeralReason() switch
    {
        EphemeralKeyReason.ServiceUnavailable => Resources.Properties.Strings.RecordSigning_Storage_EphemeralWithoutService,
        EphemeralKeyReason.RescueEnvironment => Resources.Properties.Strings.RecordSigning_Storage_EphemeralRescue,
        _ => Storage(signer.Storage)
    };

    /// <summary>
    /// Describe la firma: la huella y dónde está la clave con la que se ha firmado, también cuando la
    /// persiste el servicio y va en él, que es el caso normal. Una clave efímera se describe como tal,
    /// sin huella: la huella de una clave efímera no la puede reproducir nadie.
    /// </summary>
    public static string Describe(RecordSigningStatus? signing)
    {
        RecordSigningInfo? signer = signing?.Signer;
        if (signer == null)
        {
            // A missing signer is explained by the status note when there is one, otherwise by the
            // generic unavailable text.
            return signing?.Note ?? Resources.Properties.Strings.Settings_RecordSigning_Unavailable;
        }

        // An ephemeral key gets no fingerprint, only its storage name, capitalised to fit the
        // format. A persisted key shows fingerprint and storage separated by " · ".
        string line = signer.Storage == RecordSigningKeyStorage.Ephemeral
            ? string.Format(Resources.Properties.Strings.Settings_RecordSigning_Ephemeral, Capitalize(Storage(signer)))
            : string.Format(Resources.Properties.Strings.Settings_RecordSigning_Fingerprint, signer.Fingerprint) + " · " + Storage(signer);

        // Reaching here means signer was read from signing, so signing cannot be null at this
        // point. A non-empty Note is appended in parentheses to either form of the line.
        return string.IsNullOrEmpty(signing!.Note) ? line : line + " (" + signing.Note + ")";
    }

    /// <summary>
    /// Por qué la firma no se puede pasar a ser firmada por el equipo, o que quien lo gestiona ya ha
    /// dicho adiós. Una clave efímera por no haberse persistido —servicio caído o recuperación— la firma
    /// el propio equipo; solo tiene sentido ofrecer el perfil corporativo.
    /// </summary>
    public static string? WhyServiceSettingLocked(RecordSigningStatus? signing)
    {
        // A null status skips both checks and falls through to the needs-service text, because the
        // rescue test below is then false. An owner takes precedence over any key state.
        if (signing != null)
        {
            if (signing.Owner != null)
            {
                return string.Format(Resources.Properties.Strings.Settings_LicenceAdmin_Handover_Active, signing.Owner.Email);
            }

            // Una clave persistida, ya sea por el equipo o por el servicio, es justo lo que se le pide al
            // corporativo que deje de hacer: no hay nada que forzar.
            if (signing.Signer?.Storage != RecordSigningKeyStorage.Ephemeral)
            {
                // Null means nothing is locked. This also covers a status with no signer, since
                // its null storage is not Ephemeral.
                return null;
            }
        }

        // Recuperación y servicio caído pueden parecerse al ver la app, pero no se resuelven igual:
        // en el entorno de recuperación no hay nada que reinstalar, y decirlo allí solo confunde.
        return signing?.Signer?.GetEphemeralReason() == EphemeralKeyReason.RescueEnvironment
            ? Resources.Properties.Strings.Settings_RecordSigning_NotInRescue
            : Resources.Properties.Strings.Settings_RecordSigning_NeedsService;
    }

    /// <summary>Fecha del reloj de confianza, o una cláusula neutra cuando no se ha podido obtener.</summary>
    public static string Timestamp(RecordTimestamp? timestamp)
    {
        // A time that is present still counts as missing when the state is NotRequested or
        // Unavailable. In that case the text shows only the neutral clause, never a date.
        if (timestamp?.TimeUtc == null || timestamp.State is RecordTimestampState.NotRequested or RecordTimestampState.Unavailable)
        {
            return Resources.Properties.Strings.Report_Signature_WithoutTimestamp;
        }

        string at = timestamp.TimeUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        string line = timestamp.AddedLater
            ? string.Format(Resources.Properties.Strings.Report_Timestamp_AddedLater, at)
            : string.Format(Resources.Properties.Strings.Report_Timestamp, at);

        // An unverified timestamp still shows its time, with a warning appended. Only the states
        // above hide the time.
        return timestamp.State == RecordTimestampState.Unverified
            ? line + " (" + Resources.Properties.Strings.Report_Timestamp_Unverifiable + ")"
            : line;
    }

    /// <summary>
    /// Only the first character is uppercased, using the current culture. An empty string is
    /// returned unchanged.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
}
