/*
 * Returns Solid, one random pass, when all targets are SSDs and solid erase is enabled; otherwise
 * returns the configured method.
 */
namespace MelsaRa.SafeErase.Function.Core;

public static class EraseMethodSelector
{
    public static EraseMethod ResolveMethod(
        EraseMethod configuredMethod,
        bool allTargetsAreSSD,
        bool solidEraseEnabled)
    {
        if (allTargetsAreSSD && solidEraseEnabled)
        {
            return EraseMethod.Solid;
        }

        return configuredMethod;
    }
}
