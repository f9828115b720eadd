/*
 * Contract for one overwrite pass: fill buffer from offset for length bytes.
 */
namespace MelsaRa.SafeErase.Function.Core;

public interface IFillMethod
{
    void Fill(byte[] buffer, int offset, int length);
    bool IsConstantBetweenRuns { get; }
}
