// Stand-in for an RFC 3161 timestamp authority: answers timestamp queries (application/timestamp-query)
// posted to http://127.0.0.1:<port>/ with a token it signs with a timestamping test certificate made at start.
using System.Formats.Asn1;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace TimestampAuthority;

public sealed class TimestampServer : IDisposable
{
    private const string TstInfoContentType = "1.2.840.113549.1.9.16.1.4";
    private const string SigningCertificateV2 = "1.2.840.113549.1.9.16.2.47";
    private const string TimeStampingUsage = "1.3.6.1.5.5.7.3.8";
    private const string Policy = "1.3.6.1.4.1.99999.1";

    private readonly HttpListener _listener = new();
    private long _serial;

    private TimestampServer(int port)
    {
        Url = $"http://127.0.0.1:{port}/";
        Certificate = MakeCertificate();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>The test certificate the tokens are signed with (timestamping usage only, critical).</summary>
    public X509Certificate2 Certificate { get; }

    public static TimestampServer Start(int port) => new(port);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            byte[] answer;
            try
            {
                answer = Answer(body.ToArray());
                context.Response.ContentType = "application/timestamp-reply";
            }
            catch (Exception ex) when (ex is CryptographicException or AsnContentException)
            {
                context.Response.StatusCode = 400;
                answer = [];
            }
            await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
        }
    }

    /// <summary>TimeStampResp { status granted, timeStampToken } for a TimeStampReq.</summary>
    private byte[] Answer(byte[] query)
    {
        if (!Rfc3161TimestampRequest.TryDecode(query, out var request, out _))
            throw new CryptographicException("Not a timestamp request.");

        var info = new Rfc3161TimestampTokenInfo(
            request.RequestedPolicyId ?? new Oid(Policy), request.HashAlgorithmId, request.GetMessageHash(),
            Interlocked.Increment(ref _serial).ToByteArray(), DateTimeOffset.UtcNow, nonce: request.GetNonce());

        var cms = new SignedCms(new ContentInfo(new Oid(TstInfoContentType), info.Encode()));
        var signer = new CmsSigner(Certificate)
        {
            IncludeOption = request.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1")
        };
        signer.SignedAttributes.Add(new AsnEncodedData(SigningCertificateV2, EssCertIdV2()));
        cms.ComputeSignature(signer);

        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence())
                writer.WriteInteger(0); // granted
            writer.WriteEncodedValue(cms.Encode());
        }
        return writer.Encode();
    }

    /// <summary>SigningCertificateV2 { certs { ESSCertIDv2 { certHash (SHA-256, the default) } } }.</summary>
    private byte[] EssCertIdV2()
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        using (writer.PushSequence())
        using (writer.PushSequence())
            writer.WriteOctetString(SHA256.HashData(Certificate.RawData));
        return writer.Encode();
    }

    private static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Timestamp Authority Stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(TimeStampingUsage)], critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        Certificate.Dispose();
    }
}

internal static class SerialExtensions
{
    /// <summary>A positive serial number, big-endian as the token wants it.</summary>
    public static byte[] ToByteArray(this long value) => new BigInteger(value).ToByteArray(isUnsigned: true, isBigEndian: true);
}
