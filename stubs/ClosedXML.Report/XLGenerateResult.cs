// Stand-in for XLGenerateResult of the ClosedXML.Report package, which no registry here serves.
// Only the members its callers use.
namespace ClosedXML.Report;

/// <summary>
/// Result of <see cref="XLTemplate.Generate"/>.
/// </summary>
public class XLGenerateResult
{
    public XLGenerateResult(IReadOnlyList<TemplateError> parsingErrors)
    {
        ParsingErrors = parsingErrors;
    }

    public bool HasErrors => ParsingErrors.Count > 0;

    public IReadOnlyList<TemplateError> ParsingErrors { get; }
}
