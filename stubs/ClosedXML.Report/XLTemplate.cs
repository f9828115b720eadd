// Stand-in for XLTemplate of the ClosedXML.Report package, which no registry here serves. It does
// the package's work through the served ClosedXML package: cells holding {{expression}} are filled
// from the variables, and a named range whose name is a collection variable is repeated once per
// element (its last row is the service row, deleted when empty; nested ranges are named
// Outer_Inner). Expressions are variable names and property paths, with item, index and items
// inside ranges. Only the members its callers use.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace ClosedXML.Report;

/// <summary>
/// An XLSX template filled with variables.
/// </summary>
public partial class XLTemplate : IDisposable
{
    private readonly Dictionary<string, object?> _variables = new();
    private readonly List<TemplateError> _errors = new();

    /// <param name="fileName">Path of the XLSX template.</param>
    public XLTemplate(string fileName)
    {
        Workbook = new XLWorkbook(fileName);
    }

    public IXLWorkbook Workbook { get; }

    /// <summary>
    /// Adds a variable under a name.
    /// </summary>
    public void AddVariable(string alias, object? value) => _variables[alias] = value;

    /// <summary>
    /// Adds each public property of <paramref name="value"/> as a variable of its own name.
    /// </summary>
    public void AddVariable(object? value)
    {
        if (value is null)
            return;

        foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length == 0)
                _variables[property.Name] = property.GetValue(value);
        }
    }

    /// <summary>
    /// Fills the workbook from the variables.
    /// </summary>
    public XLGenerateResult Generate()
    {
        _errors.Clear();
        var ranges = CollectRanges();
        var global = new Scope(_variables, null, null, null);

        foreach (var range in ranges.Where(r => !r.Name.Contains('_')))
        {
            if (_variables.TryGetValue(range.Name, out var value) && value is IEnumerable items and not string)
                Expand(range, items, global);
        }

        foreach (var worksheet in Workbook.Worksheets)
        {
            foreach (var cell in worksheet.CellsUsed())
                Evaluate(cell, global);
        }

        return new XLGenerateResult(_errors.ToArray());
    }

    public void SaveAs(string fileName) => Workbook.SaveAs(fileName);

    public void Dispose() => Workbook.Dispose();

    /// <summary>
    /// The template's named ranges, each with the ranges nested in it; the names are removed from
    /// the workbook, since the rows they cover change.
    /// </summary>
    private List<TemplateRange> CollectRanges()
    {
        var names = Workbook.DefinedNames.Concat(Workbook.Worksheets.SelectMany(w => w.DefinedNames)).ToList();
        var ranges = new List<TemplateRange>();
        foreach (var name in names)
        {
            var range = name.Ranges.FirstOrDefault();
            if (range is not null)
                ranges.Add(new TemplateRange(name.Name, range.Worksheet, range.RangeAddress.FirstAddress.RowNumber, range.RangeAddress.LastAddress.RowNumber,
                    range.RangeAddress.FirstAddress.ColumnNumber, range.RangeAddress.LastAddress.ColumnNumber));
            name.Delete();
        }

        foreach (var range in ranges)
        {
            range.Nested.AddRange(ranges
                .Where(r => r.Name.StartsWith(range.Name + "_", StringComparison.Ordinal) && !r.Name[(range.Name.Length + 1)..].Contains('_'))
                .OrderBy(r => r.Top));
        }

        return ranges;
    }

    /// <summary>
    /// Repeats the range's rows once per element and fills them.
    /// </summary>
    /// <returns>How many rows the range grew by (negative when it shrank).</returns>
    private int Expand(TemplateRange range, IEnumerable items, Scope parent)
    {
        var worksheet = range.Worksheet;
        var list = items.Cast<object?>().ToList();
        var height = range.Bottom - range.Top; // without the service row
        var body = worksheet.Range(range.Top, range.Left, range.Bottom - 1, range.Right);
        var growth = 0;

        if (list.Count == 0)
        {
            if (height > 0)
                worksheet.Rows(range.Top, range.Bottom - 1).Delete();
            growth -= height;
        }
        else
        {
            // Every copy is taken from the untouched rows before any of them is filled.
            for (var i = 1; i < list.Count; i++)
            {
                worksheet.Row(range.Top + i * height - 1).InsertRowsBelow(height);
                body.CopyTo(worksheet.Cell(range.Top + i * height, range.Left));
            }

            var cursor = range.Top;
            for (var i = 0; i < list.Count; i++)
            {
                var scope = new Scope(parent.Variables, list[i], i, list);
                var blockGrowth = 0;
                foreach (var nested in range.Nested)
                {
                    var nestedRange = nested.MovedTo(cursor + nested.Origin - range.Origin + blockGrowth);
                    var value = Resolve(nested.Name[(range.Name.Length + 1)..], list[i]);
                    blockGrowth += Expand(nestedRange, value as IEnumerable ?? Array.Empty<object>(), scope);
                }

                foreach (var cell in worksheet.Range(cursor, range.Left, cursor + height + blockGrowth - 1, range.Right).CellsUsed())
                    Evaluate(cell, scope);

                cursor += height + blockGrowth;
                growth += blockGrowth;
            }

            growth += (list.Count - 1) * height;
        }

        // The service row is deleted when it holds nothing.
        var serviceRow = range.Bottom + growth;
        if (worksheet.Range(serviceRow, range.Left, serviceRow, range.Right).CellsUsed().All(c => c.IsEmpty()))
        {
            worksheet.Row(serviceRow).Delete();
            growth--;
        }

        return growth;
    }

    [GeneratedRegex(@"\{\{\s*(.*?)\s*\}\}")]
    private static partial Regex ExpressionPattern();

    private void Evaluate(IXLCell cell, Scope scope)
    {
        if (cell.HasFormula || !cell.Value.IsText)
            return;

        var text = cell.GetText();
        var matches = ExpressionPattern().Matches(text);
        if (matches.Count == 0)
            return;

        var values = new List<(Match Match, object? Value)>();
        foreach (Match match in matches)
        {
            if (!scope.TryGet(match.Groups[1].Value, out var value))
            {
                _errors.Add(new TemplateError($"Unknown expression '{match.Groups[1].Value}' in {cell.Address}.", cell.AsRange().RangeAddress));
                return;
            }

            values.Add((match, value));
        }

        // A cell that holds one expression and nothing else takes the value's own type.
        if (values.Count == 1 && values[0].Match.Value == text)
        {
            cell.Value = ToCellValue(values[0].Value);
            return;
        }

        cell.Value = ExpressionPattern().Replace(text, m => Convert.ToString(values.First(v => v.Match.Index == m.Index).Value, CultureInfo.CurrentCulture) ?? string.Empty);
    }

    private static XLCellValue ToCellValue(object? value) => value switch
    {
        null => Blank.Value,
        string s => s,
        bool b => b,
        DateTime d => d,
        TimeSpan t => t,
        Enum e => e.ToString(),
        IConvertible c when value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
            => c.ToDouble(CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Follows a property path (A.B.C) from <paramref name="target"/>.
    /// </summary>
    private static object? Resolve(string path, object? target)
    {
        foreach (var part in path.Split('.'))
        {
            if (target is null)
                return null;
            if (target is IDictionary dictionary)
            {
                target = dictionary[part];
                continue;
            }

            var property = target.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingMemberException(target.GetType().Name, part);
            target = property.GetValue(target);
        }

        return target;
    }

    /// <summary>
    /// The names an expression can use: the variables, and inside a range item, index and items.
    /// </summary>
    private sealed record Scope(IReadOnlyDictionary<string, object?> Variables, object? Item, int? Index, IList? Items)
    {
        public bool TryGet(string expression, out object? value)
        {
            value = null;
            var dot = expression.IndexOf('.');
            var head = dot < 0 ? expression : expression[..dot];
            object? root;
            if (Index is not null && head == "item") root = Item;
            else if (Index is not null && head == "index") root = Index;
            else if (Index is not null && head == "items") root = Items;
            else if (!Variables.TryGetValue(head, out root)) return false;

            try
            {
                value = dot < 0 ? root : Resolve(expression[(dot + 1)..], root);
                return true;
            }
            catch (MissingMemberException)
            {
                return false;
            }
        }
    }

    private sealed record TemplateRange(string Name, IXLWorksheet Worksheet, int Top, int Bottom, int Left, int Right)
    {
        public List<TemplateRange> Nested { get; init; } = new();

        /// <summary>
        /// The first row in the template, where the nested ranges' offsets are counted from.
        /// </summary>
        public int Origin { get; init; } = Top;

        public TemplateRange MovedTo(int top) => this with { Top = top, Bottom = Bottom - Top + top };
    }
}
