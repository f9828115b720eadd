/*
 * Writes one byte value everywhere. Without an argument, the constructor picks a random byte once,
 * and every Fill call reuses it.
 */
namespace MelsaRa.SafeErase.Function.Core;

public class FillChar : IFillMethod
{
    private readonly byte _fillByte;

    public FillChar(byte? fillByte = null)
    {
        _fillByte = fillByte ?? (byte)System.Random.Shared.Next(256);
    }

    public void Fill(byte[] buffer, int offset, int length)
    {
        System.Array.Fill(buffer, _fillByte, offset, length);
    }

    public bool IsConstantBetweenRuns => true;
}
