using System.Collections.ObjectModel;
using System.Windows;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.Shared.Lib.UI.Settings;

/// <summary>A page of the settings dialog, listed under its <see cref="Section"/>.</summary>
public class SettingsPage(string key, string title, string glyph)
{
    public string Key { get; } = key;

    public string Title { get; } = title;

    /// <summary>A Segoe MDL2 Assets character.</summary>
    public string Glyph { get; } = glyph;

    public string? Section { get; set; }

    public Func<bool>? VisibleWhen { get; set; }

    public Collection<SettingsBlock> Blocks { get; } = [];

    public SettingsPage Add(SettingsBlock block)
    {
        Blocks.Add(block);
        return this;
    }

    public SettingsPage AddParagraph(string text) => Add(new SettingsParagraph(text));

    public SettingsPage AddGroup(params SettingsItem[] items) => Add(new SettingsGroup(items));
}

/// <summary>Something on a page.</summary>
public abstract class SettingsBlock
{
    public string? Key { get; set; }

    public Func<bool>? VisibleWhen { get; set; }
}

public class SettingsParagraph(string text) : SettingsBlock
{
    public string Text { get; } = text;
}

/// <summary>Items in a frame, under an optional header.</summary>
public class SettingsGroup(params SettingsItem[] items) : SettingsBlock
{
    public string? Header { get; set; }

    public IReadOnlyList<SettingsItem> Items { get; } = items;
}

/// <summary>A control of the caller's own on the page.</summary>
public class SettingsContentBlock(FrameworkElement content, bool addBorder = true) : SettingsBlock
{
    public FrameworkElement Content { get; } = content;

    public bool AddBorder { get; } = addBorder;
}

/// <summary>What a <see cref="SettingsNote"/> shows; the default shows nothing.</summary>
public readonly record struct SettingsNoteState(string? Text, bool IsWarning)
{
    public static SettingsNoteState Note(string text) => new(text, false);

    public static SettingsNoteState Warn(string text) => new(text, true);
}

/// <summary>A hint or warning, read again on every change.</summary>
public class SettingsNote(Func<SettingsNoteState> state) : SettingsBlock
{
    public Func<SettingsNoteState> State { get; } = state;
}

/// <summary>A setting in a group: title, description, and the conditions that show and enable it.</summary>
public abstract class SettingsItem
{
    public string Key { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string? Description { get; set; }

    public Func<bool>? VisibleWhen { get; set; }

    public Func<bool>? EnabledWhen { get; set; }

    /// <summary>A line under the item (e.g. why it is disabled); none while it gives null.</summary>
    public Func<string?>? Explain { get; set; }
}

public class SettingsToggle : SettingsItem
{
    public Func<bool> Getter { get; set; } = () => false;

    public Action<bool> Setter { get; set; } = _ => { };
}

public class SettingsTextBox : SettingsItem
{
    public Func<string?> Getter { get; set; } = () => string.Empty;

    public Action<string> Setter { get; set; } = _ => { };

    public string? Placeholder { get; set; }

    public int MaxLength { get; set; }
}

/// <summary>One value out of a list; a value the getter gives that is not in the list shows <see cref="FallbackValue"/>.</summary>
public class SettingsChoice : SettingsItem
{
    public Func<object?> Getter { get; set; } = () => null;

    public Action<object?> Setter { get; set; } = _ => { };

    public object? FallbackValue { get; set; }

    public List<(object Value, string Text)> Options { get; } = [];

    public SettingsChoice Add(object value, string text)
    {
        Options.Add((value, text));
        return this;
    }
}

/// <summary>A button with a text describing the current state (e.g. a folder).</summary>
public class SettingsAction : SettingsItem
{
    public Func<string?>? Describe { get; set; }

    public string ButtonText { get; set; } = string.Empty;

    public Action<ISettingsDialogHost>? Invoke { get; set; }
}

/// <summary>A read-only value.</summary>
public class SettingsInfo : SettingsItem
{
    public Func<string?>? Describe { get; set; }
}
