/*
 * Maps each erase method to a fixed estimated duration in milliseconds for one gigabyte; methods
 * not listed fall back to 30000, the same rate as Nsa3.
 */
using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Utilities.Common
{
    public static class EraseTimeEstimator
    {
        // Bestimmt Losch-Geschwindigkeit in Millisekunden pro GB.
        public static long GetMillisecondsForGigabyteDeletion(EraseMethod method)
        {
            // Gutmann at 350000 is estimated 35 times slower than Zeros at 10000.
            return method switch
            {
                EraseMethod.Zeros => 10000,
                EraseMethod.Nsa3 => 30000,
                EraseMethod.Nsa7 => 70000,
                EraseMethod.Bsi => 60000,
                EraseMethod.Gutmann => 350000,
                EraseMethod.Random => 35000,
                _ => 30000,
            };
        }

    }
}
