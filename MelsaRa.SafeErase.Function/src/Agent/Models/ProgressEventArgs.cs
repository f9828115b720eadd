using System;

namespace MelsaRa.SafeErase.Function.Agent.Models;

/// <summary>
/// Event arguments for progress updates during operation execution.
/// </summary>
public class ProgressEventArgs : EventArgs
{
    /// <summary>
    /// Gets the progress update containing operation status.
    /// </summary>
    public ProgressUpdate Progress { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ProgressEventArgs"/> class.
    /// </summary>
    /// <param name="progress">The progress update.</param>
    public ProgressEventArgs(ProgressUpdate progress)
    {
        // A null update is rejected here, so handlers can read Progress without checking it.
        Progress = progress ?? throw new ArgumentNullException(nameof(progress));
    }
}
