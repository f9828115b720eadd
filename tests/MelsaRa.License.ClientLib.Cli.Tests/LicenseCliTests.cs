namespace MelsaRa.License.ClientLib.Cli.Tests;

/// <summary>
/// The licence command line as a user runs it, against the refusing licence client stand-in.
/// </summary>
public class LicenseCliTests
{
    private static (int ExitCode, string Out, string Err) Run(params string[] args)
    {
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        using var stdout = new StringWriter();
        using var stderr = new StringWriter();
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            return (Program.Main(args), stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    [Fact]
    public void Status_without_a_licence_says_so_and_succeeds()
    {
        var (code, stdout, _) = Run("status");

        Assert.Equal(0, code);
        Assert.Equal("No license installed.", stdout.Trim());
    }

    [Fact]
    public void Activate_is_refused()
    {
        var (code, stdout, stderr) = Run("activate", "--serial", "ABCD-1234");

        Assert.Equal(1, code);
        Assert.Empty(stdout);
        Assert.StartsWith("Error: License activation failed.", stderr);
    }

    [Fact]
    public void Register_is_refused()
    {
        var (code, stdout, stderr) = Run("register", "--serial", "ABCD-1234", "--email=user@example.com");

        Assert.Equal(1, code);
        Assert.DoesNotContain("successfully", stdout);
        Assert.StartsWith("Error: License registration error:", stderr);
    }

    [Fact]
    public void Validate_fails_without_a_valid_licence()
    {
        var (code, _, stderr) = Run("validate");

        Assert.Equal(1, code);
        Assert.Equal("Error: License validation failed. No valid license found.", stderr.Trim());
    }

    [Fact]
    public void Revoke_without_a_licence_says_there_is_none()
    {
        var (code, _, stderr) = Run("revoke");

        Assert.Equal(1, code);
        Assert.Equal("Error: No license to revoke.", stderr.Trim());
    }

    [Fact]
    public void Usage_errors_name_what_is_missing()
    {
        var (code, stdout, stderr) = Run("activate");
        Assert.Equal(1, code);
        Assert.Equal("Error: Serial number is required.", stderr.Trim());
        Assert.Empty(stdout);

        (code, _, stderr) = Run("register", "--serial", "ABCD-1234");
        Assert.Equal(1, code);
        Assert.Equal("Error: Email address is required.", stderr.Trim());

        (code, stdout, _) = Run("--serial", "ABCD-1234");
        Assert.Equal(1, code);
        Assert.StartsWith("Usage: ", stdout);

        (code, stdout, _) = Run("deactivate");
        Assert.Equal(1, code);
        Assert.Contains("register --serial <serial> --email <email>", stdout);
    }
}
