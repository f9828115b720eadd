using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Shows the wait cursor over the application until disposed; nests.</summary>
public sealed class WaitCursor : IDisposable
{
    private readonly Cursor? _previous;
    private bool _disposed;

    public WaitCursor()
    {
        _previous = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Mouse.OverrideCursor = _previous;
    }
}
