/*
 * Carries what CommandLineInitializer.ParseArguments found, starting with Success true and
 * FilePaths empty.
 */
namespace MelsaRa.SafeErase.Function.Configuration;

public class CommandLineParseResult
{
    public bool Success { get; set; }
    public bool WipeRecycler { get; set; }
    public bool FileShredder { get; set; }

    public string[] FilePaths { get; set; } = [];

    public string FileListPath { get; set; }

    public bool IsSilentMode { get; set; }
    public bool DoAnalyseOnStart { get; set; }
    public bool CompatMode { get; set; }

    public string ErrorMessage { get; set; }

    public string OriginalCommandLine { get; set; }

    public CommandLineParseResult()
    {
        // ParseArguments sets it again at the end, or sets it false with ErrorMessage when parsing
        // throws.
        Success = true;
    }
}
