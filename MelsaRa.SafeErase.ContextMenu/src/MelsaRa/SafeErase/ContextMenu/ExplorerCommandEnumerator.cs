/*
 * Hands Explorer a list of subcommands through the COM enumeration interface, one at a time. A
 * cursor index into the list is advanced by Next, moved by Skip and rewound by Reset.
 */
namespace MelsaRa.SafeErase.ContextMenu;

using MelsaRa.SafeErase.FunctionNative.Vanara;
using System;
using System.Collections.Generic;

class ExplorerCommandEnumerator : IEnumExplorerCommand, ICOMEnum<IExplorerCommand>
{
    private const uint S_OK = 0;
    private const uint S_FALSE = 1;

    private readonly List<IExplorerCommand> _commands;
    private int _current;

    public ExplorerCommandEnumerator(List<IExplorerCommand> commands)
    {
        this._commands = commands;
        _current = 0;
    }

    /// <summary>
    /// Copies at most one command into rgelt[0] per call, whatever celt asks for; once the cursor
    /// passes the end, S_FALSE with zero fetched marks the finish.
    /// </summary>
    public uint Next(uint celt, IExplorerCommand[] rgelt, out uint pceltFetched)
    {
        pceltFetched = 0;

        if (_current >= _commands.Count)
        {
            return S_FALSE; // no more items
        }

        rgelt[0] = _commands[_current++];
        pceltFetched = 1;
        return S_OK;
    }

    public uint Skip(uint celt)
    {
        _current += (int)celt;
        return S_OK;
    }

    public void Reset()
    {
        _current = 0;
    }

    /// <summary>
    /// The copy shares the same list but starts its own cursor at zero.
    /// </summary>
    public IEnumExplorerCommand Clone()
    {
        return new ExplorerCommandEnumerator(_commands);
    }
}
