/*
 * Fill pass writing fresh cryptographically secure random bytes on every call, so no two passes
 * match.
 */
using System;
using System.Security.Cryptography;

namespace MelsaRa.SafeErase.Function.Core;

public class FillRandom : IFillMethod
{
    public void Fill(byte[] buffer, int offset, int length)
    {
        var span = buffer.AsSpan(offset, length);
        RandomNumberGenerator.Fill(span);
    }

    public bool IsConstantBetweenRuns => false;
}
