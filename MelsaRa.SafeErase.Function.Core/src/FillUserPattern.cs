/*
 * Fill pass that repeats a non-empty byte pattern across the requested range. The constructor
 * rejects a null or empty pattern and keeps the array as given.
 */
namespace MelsaRa.SafeErase.Function.Core;

public class FillUserPattern : IFillMethod
{
    private readonly byte[] _pattern;

    public FillUserPattern(byte[] pattern)
    {
        if (pattern == null || pattern.Length == 0)
        {
            throw new System.ArgumentException("Pattern cannot be null or empty.", nameof(pattern));
        }
        _pattern = pattern;
    }

    public void Fill(byte[] buffer, int offset, int length)
    {
        // The index restarts at zero on each call, so a three-byte pattern p0 p1 p2 over length 5
        // writes p0 p1 p2 p0 p1.
        var patternIndex = 0;
        for (var i = 0; i < length; i++)
        {
            buffer[offset + i] = _pattern[patternIndex];
            patternIndex = (patternIndex + 1) % _pattern.Length;
        }
    }

    public bool IsConstantBetweenRuns => true;
}
