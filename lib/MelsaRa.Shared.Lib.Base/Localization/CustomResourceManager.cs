using System.Globalization;

namespace MelsaRa.Shared.Lib.Base.Localization;

/// <summary>The language the program's own texts are shown in, once the program has chosen one.</summary>
public static class CustomResourceManager
{
    public static CultureInfo? UILanguage { get; set; }
}
