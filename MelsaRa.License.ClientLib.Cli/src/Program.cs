using System;
using MelsaRa.License.ClientLib.Cli.Cli;

namespace MelsaRa.License.ClientLib.Cli;

/// <summary>
/// Start of the licence command line: runs the command word through <see cref="LicenseCliService"/>
/// and returns its exit code.
/// </summary>
public static class Program
{
    private static readonly string[] Commands =
    {
        "activate --serial <serial>",
        "validate",
        "revoke",
        "register --serial <serial> --email <email>",
        "status"
    };

    public static int Main(string[] args)
    {
        var parser = CommandParser.Parse(args);
        var output = new CliOutput();
        // The command line names no product, so the licence is asked for under an empty product ID.
        var service = new LicenseCliService(new ClientLicenseOperations(new ClientLicense(Guid.Empty, false, false)));

        var result = parser.Command switch
        {
            "activate" => service.Activate(parser.GetOption("serial")),
            "validate" => service.Validate(),
            "revoke" => service.Revoke(),
            "register" => service.Register(parser.GetOption("serial"), parser.GetOption("email")),
            "status" => service.Status(),
            _ => null
        };

        if (result == null)
        {
            output.WriteUsage("MelsaRa.License.ClientLib.Cli", Commands);
            return 1;
        }

        output.WriteResult(result);
        return result.ExitCode;
    }
}
