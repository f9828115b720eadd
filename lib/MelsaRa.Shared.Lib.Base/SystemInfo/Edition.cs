using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.SystemInfo;

/// <summary>
/// Which edition the running program was built as. A Blue-Con edition binary carries
/// <c>[assembly: AssemblyMetadata("Edition", "BlueCon")]</c> (MSBuild:
/// <c>&lt;AssemblyMetadata Include="Edition" Value="BlueCon" /&gt;</c>).
/// </summary>
public static class Edition
{
    private static readonly Lazy<bool> _isBlueCon = new(() =>
        Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Any(a => a.Key == "Edition" && string.Equals(a.Value, "BlueCon", StringComparison.OrdinalIgnoreCase)) == true);

    public static bool IsBlueCon => _isBlueCon.Value;
}
