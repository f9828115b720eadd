namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// What the network log target's fields start with: no share, and the signed-in user as
/// DOMAIN\user when the computer is in a domain.
/// </summary>
public sealed record NetworkLogDefaults(string? Share, string? User)
{
    public static NetworkLogDefaults ForThisComputer() =>
        new(null, string.Equals(Environment.UserDomainName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            ? null
            : $@"{Environment.UserDomainName}\{Environment.UserName}");
}
