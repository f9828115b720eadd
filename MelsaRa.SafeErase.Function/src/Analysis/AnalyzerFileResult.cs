using System;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Analysis;

/// <summary>
/// Represents a single file or data item found during analysis.
/// </summary>
public class AnalyzerFileResult
{
    /// <summary>
    /// Gets or sets the file name or identifier.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the erase target region where this file was found (for recoverable files).
    /// </summary>
    public EraseTarget? FoundOnRegion { get; set; }

    /// <summary>
    /// Gets or sets the size of the file in bytes (optional).
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Gets or sets when the file was last modified (optional).
    /// </summary>
    public DateTime? LastModified { get; set; }

    /// <summary>
    /// Initializes a new instance of <see cref="AnalyzerFileResult"/>.
    /// </summary>
    /// <param name="fileName">The file name.</param>
    /// <param name="foundOnRegion">The region where the file was found (optional).</param>
    public AnalyzerFileResult(string fileName, EraseTarget? foundOnRegion = null)
    {
        // A null name is stored as an empty string, so FileName is never null after this
        // constructor.
        FileName = fileName ?? string.Empty;
        FoundOnRegion = foundOnRegion;
    }

    /// <summary>
    /// Initializes a new instance of <see cref="AnalyzerFileResult"/>.
    /// </summary>
    public AnalyzerFileResult()
    {
    }
}
