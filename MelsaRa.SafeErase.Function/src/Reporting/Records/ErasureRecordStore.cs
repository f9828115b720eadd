using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// Keeps the erasure records as files in the program's machine-wide data folder. Each record
/// carries the hash of the one before and is signed with the key the signing status names; its
/// trusted time is asked of the configured timestamp authority (RFC 3161) and stays pending until
/// <see cref="StampPending"/> when the authority could not be reached.
/// </summary>
public sealed class ErasureRecordStore
{
    private const string RecordPattern = "*.record.json";
    private const string StateFileName = "records.json";
    private const string MachineKeyName = "MelsaRa.SafeErase.ErasureRecords";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private static ECDsa? _ephemeralKey;
    private static ErasureRecordStore? _default;

    private readonly object _lock = new();
    private readonly Dictionary<Guid, OpenRecord> _open = [];
    private Guid? _current;

    public ErasureRecordStore(string folder) => Folder = folder;

    /// <summary>The store in the program's machine-wide data, as executors and the agent serve it.</summary>
    public static ErasureRecordStore Default
    {
        get => _default ??= new ErasureRecordStore(Path.Combine(SharedConfig.CommonApplicationData, "ErasureRecords"));
        set => _default = value;
    }

    public string Folder { get; }

    // ──────── a run's record ────────

    public Guid Begin(ErasureRecordStart start)
    {
        lock (_lock)
        {
            var id = Guid.NewGuid();
            _open[id] = new OpenRecord(start);
            _current = id;
            return id;
        }
    }

    /// <summary>Names a task of the record begun last.</summary>
    public void SetTask(string task)
    {
        lock (_lock)
        {
            if (_current is { } id && _open.TryGetValue(id, out var open) && !string.IsNullOrEmpty(task))
                open.Tasks.Add(task);
        }
    }

    public ErasureRecordResult Complete(Guid recordId, ErasureRecordEnd end)
    {
        lock (_lock)
        {
            if (!_open.Remove(recordId, out var open))
                return new ErasureRecordResult { RecordId = recordId, Error = "No erasure record was begun under this id." };
            if (_current == recordId)
                _current = null;

            var state = ReadState();
            var body = new RecordBody
            {
                RecordId = recordId,
                Sequence = state.LastSequence + 1,
                PreviousHash = state.LastHash,
                Start = open.Start,
                Tasks = open.Tasks,
                End = end,
                CompletedUtc = DateTime.UtcNow
            };
            var file = new RecordFile { Body = JsonSerializer.Serialize(body, Json) };
            file.Hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.Body)));
            string? note = Sign(file, state);

            if (state.TimestampEnabled)
            {
                if (!Stamp(file, state.TimestampUrl, addedLater: false, out string? error))
                    note = Join(note, "The timestamp is pending: " + error);
            }
            else
            {
                file.Timestamp = new RecordTimestamp { State = RecordTimestampState.NotRequested };
            }

            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, $"{body.Sequence:D8}_{recordId:N}.record.json");
            File.WriteAllText(path, JsonSerializer.Serialize(file, Json));
            state.LastSequence = body.Sequence;
            state.LastHash = file.Hash;
            WriteState(state);
            return new ErasureRecordResult { RecordId = recordId, Path = path, Note = note };
        }
    }

    // ──────── the chain ────────

    /// <summary>Reads every record and checks its hash, its signature, its link to the one before
    /// and its timestamp; sequence numbers the folder no longer holds are gaps.</summary>
    public ErasureRecordChainReport GetChain()
    {
        lock (_lock)
        {
            var report = new ErasureRecordChainReport();
            var records = Load().OrderBy(r => r.Body?.Sequence ?? long.MaxValue).ToList();
            long expected = 1;
            (string Path, RecordFile File, RecordBody? Body)? previous = null;
            foreach (var record in records)
            {
                var body = record.Body;
                var check = new ErasureRecordCheck
                {
                    Path = record.Path,
                    SignerInfo = record.File.Signer,
                    Timestamp = CheckTimestamp(record.File)
                };
                report.Records.Add(check);
                if (body is null)
                {
                    check.State = RecordCheckState.Changed;
                    continue;
                }
                check.RecordId = body.RecordId;
                check.Sequence = body.Sequence;
                check.Tasks = body.Tasks;
                check.CompletedUtc = body.CompletedUtc;

                for (; expected < body.Sequence; expected++)
                    report.Gaps.Add(expected);
                expected = body.Sequence + 1;

                // A record follows the one before it by that one's hash; after a gap there is nothing to follow.
                bool linked = previous?.Body?.Sequence == body.Sequence - 1
                    ? body.PreviousHash == previous.Value.File.Hash
                    : body.Sequence != 1 || body.PreviousHash is null;
                check.State = record.File.Signature is null ? RecordCheckState.Unsigned
                    : HashMatches(record.File) && linked && VerifySignature(record.File) ? RecordCheckState.Valid
                    : RecordCheckState.Changed;
                previous = record;
            }

            // Records missing from the end of the chain are gaps as well.
            for (long last = ReadState().LastSequence; expected <= last; expected++)
                report.Gaps.Add(expected);
            return report;
        }
    }

    public string? Delete(Guid recordId)
    {
        lock (_lock)
        {
            var record = Load().Where(r => r.Body?.RecordId == recordId).Select(r => r.Path).FirstOrDefault();
            if (record is null)
                return "No erasure record has this id.";
            File.Delete(record);
            return null;
        }
    }

    // ──────── signing ────────

    public RecordSigningStatus GetSigning()
    {
        lock (_lock)
        {
            var state = ReadState();
            var status = new RecordSigningStatus
            {
                CompanyCertificate = state.CompanyCertificate ?? string.Empty,
                TimestampEnabled = state.TimestampEnabled,
                TimestampUrl = state.TimestampUrl ?? string.Empty
            };
            using var key = OpenKey(state, out var signer, out string? note, out _);
            status.Signer = signer;
            status.Note = note;
            return status;
        }
    }

    /// <summary>Sets the enterprise certificate the records are signed with; empty goes back to the
    /// machine's own key.</summary>
    public string? SetSigningCertificate(string thumbprint)
    {
        lock (_lock)
        {
            thumbprint = (thumbprint ?? string.Empty).Replace(" ", string.Empty).Trim();
            if (thumbprint.Length != 0)
            {
                using var certificate = FindCertificate(thumbprint);
                if (certificate is null)
                    return $"No certificate with a private key has the thumbprint {thumbprint}.";
            }
            var state = ReadState();
            state.CompanyCertificate = thumbprint.Length == 0 ? null : thumbprint;
            WriteState(state);
            return null;
        }
    }

    public string? SetTimestamping(bool enabled, string url)
    {
        lock (_lock)
        {
            url = (url ?? string.Empty).Trim();
            if (enabled && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"))
                return "The timestamp URL is not an http or https address.";
            var state = ReadState();
            state.TimestampEnabled = enabled;
            state.TimestampUrl = url;
            WriteState(state);
            return null;
        }
    }

    /// <summary>Asks the timestamp authority for the records still waiting; returns how many were stamped.</summary>
    public int StampPending()
    {
        lock (_lock)
        {
            var state = ReadState();
            if (!state.TimestampEnabled)
                return 0;
            int stamped = 0;
            foreach (var record in Load().Where(r => r.File.Timestamp?.State == RecordTimestampState.Pending))
            {
                // An authority that does not answer now will not answer for the next one either.
                if (!Stamp(record.File, state.TimestampUrl, addedLater: true, out _))
                    break;
                File.WriteAllText(record.Path, JsonSerializer.Serialize(record.File, Json));
                stamped++;
            }
            return stamped;
        }
    }

    private string? Sign(RecordFile file, StoreState state)
    {
        using var key = OpenKey(state, out var signer, out string? note, out var certificate);
        file.Signer = signer;
        byte[] hash = Convert.FromHexString(file.Hash!);
        if (certificate is not null)
        {
            file.Certificate = Convert.ToBase64String(certificate.RawData);
            using var rsa = certificate.GetRSAPrivateKey();
            using var ecdsa = rsa is null ? certificate.GetECDsaPrivateKey() : null;
            file.Signature = Convert.ToBase64String(rsa is not null
                ? rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                : ecdsa!.SignHash(hash));
            certificate.Dispose();
        }
        else if (key is not null)
        {
            file.PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
            file.Signature = Convert.ToBase64String(key.SignHash(hash));
        }
        return note;
    }

    private static bool HashMatches(RecordFile file) =>
        file.Body is not null && string.Equals(file.Hash,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.Body))), StringComparison.OrdinalIgnoreCase);

    private static bool VerifySignature(RecordFile file)
    {
        try
        {
            byte[] hash = Convert.FromHexString(file.Hash!);
            byte[] signature = Convert.FromBase64String(file.Signature!);
            if (file.Certificate is not null)
            {
                using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(file.Certificate));
                if (!string.Equals(certificate.Thumbprint, file.Signer?.Fingerprint, StringComparison.OrdinalIgnoreCase))
                    return false;
                using var rsa = certificate.GetRSAPublicKey();
                using var ecdsa = rsa is null ? certificate.GetECDsaPublicKey() : null;
                return rsa?.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                       ?? ecdsa?.VerifyHash(hash, signature) ?? false;
            }
            byte[] publicKey = Convert.FromBase64String(file.PublicKey!);
            if (!string.Equals(Fingerprint(publicKey), file.Signer?.Fingerprint, StringComparison.OrdinalIgnoreCase))
                return false;
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyHash(hash, signature);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The key the records are signed with: the enterprise certificate where one is set and found,
    /// else the machine's own key, else (rescue environment, or no right to keep a key) one made
    /// for this process.
    /// </summary>
    private ECDsa? OpenKey(StoreState state, out RecordSigningInfo signer, out string? note, out X509Certificate2? certificate)
    {
        note = null;
        certificate = null;
        if (!string.IsNullOrEmpty(state.CompanyCertificate))
        {
            certificate = FindCertificate(state.CompanyCertificate);
            if (certificate is not null)
            {
                signer = new RecordSigningInfo
                {
                    Storage = RecordSigningKeyStorage.EnterpriseCertificate,
                    Fingerprint = certificate.Thumbprint,
                    Subject = certificate.Subject
                };
                return null;
            }
            note = $"The certificate {state.CompanyCertificate} was not found; the machine's key signs instead.";
        }

        ECDsa? key = null;
        var reason = EphemeralKeyReason.RescueEnvironment;
        if (!SharedConfig.IsFortressMode)
        {
            try
            {
                key = OpenMachineKey();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or CryptographicException)
            {
                Helper.LogException(ex);
                reason = EphemeralKeyReason.ServiceUnavailable;
            }
        }
        if (key is not null)
        {
            signer = new RecordSigningInfo
            {
                Storage = RecordSigningKeyStorage.MachineKeyStore,
                Fingerprint = Fingerprint(key.ExportSubjectPublicKeyInfo())
            };
            return key;
        }

        var ephemeral = _ephemeralKey ??= ECDsa.Create(ECCurve.NamedCurves.nistP256);
        signer = new RecordSigningInfo
        {
            Storage = RecordSigningKeyStorage.Ephemeral,
            Fingerprint = Fingerprint(ephemeral.ExportSubjectPublicKeyInfo()),
            EphemeralReason = reason
        };
        // The caller disposes what it is given; the process key stays.
        var copy = ECDsa.Create();
        copy.ImportECPrivateKey(ephemeral.ExportECPrivateKey(), out _);
        return copy;
    }

    /// <summary>The machine's own key: in the machine key store on Windows, elsewhere a key file in
    /// the records folder that only its owner can read.</summary>
    private ECDsa OpenMachineKey()
    {
        if (OperatingSystem.IsWindows())
        {
            var parameters = new CngKeyCreationParameters { KeyCreationOptions = CngKeyCreationOptions.MachineKey };
            var key = CngKey.Exists(MachineKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey)
                ? CngKey.Open(MachineKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey)
                : CngKey.Create(CngAlgorithm.ECDsaP256, MachineKeyName, parameters);
            return new ECDsaCng(key);
        }

        string path = Path.Combine(Folder, "signing.key");
        var ecdsa = ECDsa.Create();
        if (File.Exists(path))
        {
            ecdsa.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _);
            return ecdsa;
        }
        ecdsa.GenerateKey(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(path, ecdsa.ExportPkcs8PrivateKey());
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return ecdsa;
    }

    private static X509Certificate2? FindCertificate(string thumbprint)
    {
        foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
                var certificate = found.FirstOrDefault(c => c.HasPrivateKey);
                if (certificate is not null)
                    return certificate;
            }
            catch (CryptographicException)
            {
                // A store that does not exist holds no certificate.
            }
        }
        return null;
    }

    private static string Fingerprint(byte[] subjectPublicKeyInfo) => Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo));

    // ──────── timestamping ────────

    /// <summary>Asks the authority for a token over the record's signature; on failure the record is pending.</summary>
    private static bool Stamp(RecordFile file, string? url, bool addedLater, out string? error)
    {
        error = null;
        try
        {
            byte[] signature = Convert.FromBase64String(file.Signature ?? string.Empty);
            var request = Rfc3161TimestampRequest.CreateFromData(signature, HashAlgorithmName.SHA256,
                nonce: RandomNumberGenerator.GetBytes(8), requestSignerCertificates: true);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var content = new ByteArrayContent(request.Encode());
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");
            using var response = http.PostAsync(url, content).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            var token = request.ProcessResponse(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult(), out _);
            file.TimestampToken = Convert.ToBase64String(token.AsSignedCms().Encode());
            file.Timestamp = new RecordTimestamp
            {
                State = RecordTimestampState.Verified,
                TimeUtc = token.TokenInfo.Timestamp.UtcDateTime,
                AddedLater = addedLater
            };
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or CryptographicException
                                       or InvalidOperationException or FormatException or UriFormatException)
        {
            error = ex.Message;
            file.Timestamp = new RecordTimestamp { State = RecordTimestampState.Pending };
            return false;
        }
    }

    /// <summary>The record's timestamp as it checks out now: a token that is not over this
    /// signature, or not signed by a timestamp authority, is unverified.</summary>
    private static RecordTimestamp? CheckTimestamp(RecordFile file)
    {
        if (file.Timestamp is not { State: RecordTimestampState.Verified } stated)
            return file.Timestamp;
        try
        {
            if (Rfc3161TimestampToken.TryDecode(Convert.FromBase64String(file.TimestampToken ?? string.Empty), out var token, out _)
                && token.VerifySignatureForData(Convert.FromBase64String(file.Signature ?? string.Empty), out _))
            {
                return new RecordTimestamp { State = RecordTimestampState.Verified, TimeUtc = token.TokenInfo.Timestamp.UtcDateTime, AddedLater = stated.AddedLater };
            }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
        }
        return new RecordTimestamp { State = RecordTimestampState.Unverified, TimeUtc = stated.TimeUtc, AddedLater = stated.AddedLater };
    }

    // ──────── files ────────

    private IEnumerable<(string Path, RecordFile File, RecordBody? Body)> Load()
    {
        if (!Directory.Exists(Folder))
            yield break;
        foreach (string path in Directory.EnumerateFiles(Folder, RecordPattern))
        {
            RecordFile? file;
            RecordBody? body = null;
            try
            {
                file = JsonSerializer.Deserialize<RecordFile>(File.ReadAllText(path), Json);
                if (file?.Body is not null)
                    body = JsonSerializer.Deserialize<RecordBody>(file.Body, Json);
            }
            catch (JsonException)
            {
                file = null;
            }
            yield return (path, file ?? new RecordFile(), body);
        }
    }

    private StoreState ReadState()
    {
        string path = Path.Combine(Folder, StateFileName);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<StoreState>(File.ReadAllText(path), Json) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    private void WriteState(StoreState state)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, StateFileName), JsonSerializer.Serialize(state, Json));
    }

    private static string? Join(string? first, string second) => first is null ? second : first + " " + second;

    private sealed class OpenRecord(ErasureRecordStart start)
    {
        public ErasureRecordStart Start { get; } = start;
        public List<string> Tasks { get; } = [];
    }

    /// <summary>What is signed and chained: the record itself.</summary>
    private sealed class RecordBody
    {
        public Guid RecordId { get; set; }
        public long Sequence { get; set; }
        public string? PreviousHash { get; set; }
        public ErasureRecordStart? Start { get; set; }
        public List<string> Tasks { get; set; } = [];
        public ErasureRecordEnd? End { get; set; }
        public DateTime CompletedUtc { get; set; }
    }

    /// <summary>A record file: the record's text, its hash and signature, and its timestamp, which may
    /// come later without touching what was signed.</summary>
    private sealed class RecordFile
    {
        public string? Body { get; set; }
        public string? Hash { get; set; }
        public RecordSigningInfo? Signer { get; set; }
        public string? PublicKey { get; set; }
        public string? Certificate { get; set; }
        public string? Signature { get; set; }
        public RecordTimestamp? Timestamp { get; set; }
        public string? TimestampToken { get; set; }
    }

    /// <summary>The store's settings and the head of the chain.</summary>
    private sealed class StoreState
    {
        public long LastSequence { get; set; }
        public string? LastHash { get; set; }
        public string? CompanyCertificate { get; set; }
        public bool TimestampEnabled { get; set; }
        public string? TimestampUrl { get; set; }
    }
}
