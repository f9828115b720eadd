// Stand-in for TemplateError of the ClosedXML.Report package, which no registry here serves.
// Only the members its callers use.
using ClosedXML.Excel;

namespace ClosedXML.Report;

/// <summary>
/// An expression of the template that could not be evaluated.
/// </summary>
public class TemplateError
{
    public TemplateError(string message, IXLRangeAddress? range)
    {
        Message = message;
        Range = range;
    }

    public string Message { get; }

    /// <summary>
    /// The cell that holds the expression.
    /// </summary>
    public IXLRangeAddress? Range { get; }
}
