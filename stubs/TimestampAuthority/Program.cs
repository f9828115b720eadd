// Stand-in for an RFC 3161 timestamp authority: starts the loopback timestamp server
// (`dotnet run --project stubs/TimestampAuthority -- --port 8318`) and serves until Enter or Ctrl+C.
namespace TimestampAuthority;

public static class Program
{
    public static void Main(string[] args)
    {
        int index = Array.IndexOf(args, "--port");
        int port = index >= 0 && index + 1 < args.Length ? int.Parse(args[index + 1])
            : int.TryParse(Environment.GetEnvironmentVariable("TIMESTAMP_AUTHORITY_PORT"), out int fromSetting) ? fromSetting : 8318;
        using var server = TimestampServer.Start(port);
        Console.WriteLine($"Timestamp authority stand-in at {server.Url} (certificate {server.Certificate.Thumbprint}); Enter stops it.");
        Console.ReadLine();
    }
}
