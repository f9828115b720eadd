/*
 * Joins an explanation with extra parts: null parts are skipped and the extra parts are appended
 * without separators.
 */
using System.Runtime.CompilerServices;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support
{
    public static class StringHelper
    {
        public static string CreateExplanation(string? explanation, params string?[] additionalExplanations)
        {
            explanation ??= string.Empty;

            // A single space is added only when the base text is non-empty, does not already end
            // in a space and at least one extra part was passed, even if all parts are null.
            if (explanation.Length > 0 && !explanation.EndsWith(' ') && additionalExplanations.Length > 0)
            {
                explanation += " ";
            }

            foreach (var additionalExplanation in additionalExplanations)
            {
                if (additionalExplanation != null)
                {
                    explanation += additionalExplanation;
                }
            }

            return explanation;
        }
    }
}
