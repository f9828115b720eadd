using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Fills a TextBlock from a text with simple markup: &lt;b&gt;bold&lt;/b&gt; and line breaks.</summary>
public static partial class TextBlockHelper
{
    [GeneratedRegex("(<b>|</b>|\r\n|\n)")]
    private static partial Regex Tokens();

    public static void SetFormattedText(TextBlock textBlock, string? text)
    {
        textBlock.Inlines.Clear();
        bool bold = false;
        foreach (string part in Tokens().Split(text ?? string.Empty))
        {
            switch (part)
            {
                case "<b>": bold = true; break;
                case "</b>": bold = false; break;
                case "\r\n":
                case "\n": textBlock.Inlines.Add(new LineBreak()); break;
                case "": break;
                default: textBlock.Inlines.Add(new Run(part) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal }); break;
            }
        }
    }
}
