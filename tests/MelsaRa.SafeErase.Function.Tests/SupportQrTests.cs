using MelsaRa.SafeErase.Function.Reporting;
using QRCoder;

namespace MelsaRa.SafeErase.Function.Tests;

public class SupportQrTests
{
    [Fact]
    public void A_large_run_is_cut_to_the_byte_limit_and_encodes_into_a_QR_code()
    {
        var info = new SupportRunInfo
        {
            Product = "SafeErase", Version = "1.0", Method = "Gutmann", Status = SupportRunStatus.Errors, ErrorCount = 40,
            Disks = Enumerable.Range(0, 12).Select(i => new SupportDisk(i, "Very Long Drive Model Name Number " + i, 1L << 40, 11, i % 2 == 0, SupportDiskResult.Failed, 5)).ToArray(),
            Errors = Enumerable.Range(0, 20).Select(i => new SupportError(i % 12, (uint)i, "Access to sector " + i + " was denied by the device")).ToArray(),
        };

        string payload = SupportQrPayload.Build(info, pageUri: "https://example.invalid/support");

        Assert.StartsWith("https://example.invalid/support#", payload);
        Assert.True(System.Text.Encoding.UTF8.GetByteCount(payload) <= SupportQrPayload.DefaultMaxBytes);
        using QRCodeData data = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        Assert.True(data.ModuleMatrix.Count > 21);
    }
}
