using System.Text;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// The support information a program hands its users to copy (About, "copy support text"): a
/// heading with the program and its version, then "name: value" lines, separators and the
/// contents of files such as the settings.
/// </summary>
public class SupportText
{
    private readonly StringBuilder _text = new();

    public SupportText(string applicationName, string version)
    {
        _text.AppendLine($"{applicationName} {version}");
        _text.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        AddSeparator();
    }

    public string Text => _text.ToString();

    /// <summary>A heading line.</summary>
    public void AddText(string text) => _text.AppendLine(text);

    public void AddText(string name, string? value) => _text.AppendLine($"{name}: {value}");

    public void AddSeparator() => _text.AppendLine(new string('-', 40));

    /// <summary>The file's name and its content; a missing or unreadable file says so.</summary>
    public void AddFile(string name, string path)
    {
        AddText(name, path);
        try
        {
            _text.AppendLine(File.Exists(path) ? File.ReadAllText(path) : "(not found)");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _text.AppendLine($"({ex.Message})");
        }
    }
}
