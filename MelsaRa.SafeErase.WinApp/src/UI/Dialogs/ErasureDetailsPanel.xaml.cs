using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Con = System.Windows.Controls;

using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Dialogs;

/// <summary>
/// Erfasst Asset-Tag und Verbleib je Datenträger sowie die Klassifizierung der Löschung.
/// </summary>
public partial class ErasureDetailsPanel : Con.UserControl
    {
    private readonly List<ErasureDetailsRow> _rows;

    /// <summary>
    /// Shared by every panel. The first entry with a null Value must stay at index 0 for the
    /// constructor's default.
    /// </summary>
    private static readonly List<ChoiceOption<RecordClassification>> ClassificationOptions =
        [new(null, Strings.ErasureDetails_NotSpecified),
         new(RecordClassification.Normal, Strings.ErasureDetails_Classification_Normal),
         new(RecordClassification.High, Strings.ErasureDetails_Classification_High),
         new(RecordClassification.VeryHigh, Strings.ErasureDetails_Classification_VeryHigh)];

    /// <summary>
    /// Initialisiert das Panel mit den für das Protokoll vorgesehenen Datenträgern.
    /// </summary>
    public ErasureDetailsPanel(
        IEnumerable<DiskTarget> disks,
        Func<DiskTarget, string> nameOf)
        {
        InitializeComponent();
        _rows = [.. from disk in disks
                   select new ErasureDetailsRow(disk, nameOf(disk))];
        DiskRows.ItemsSource = _rows;
        ClassificationBox.ItemsSource = ClassificationOptions;
        // Index 0 is the null "not specified" entry, so no classification is preselected.
        ClassificationBox.SelectedIndex = 0;
        }

    /// <summary>
    /// Liegen überhaupt Datenträger vor?
    /// </summary>
    public bool HasDisks => _rows.Count > 0;

    /// <summary>
    /// Übernimmt Asset-Tag, Verbleib und Klassifizierung in den Löschauftrag.
    /// </summary>
    public void Apply(DiskEraseTask? task)
        {
        foreach (var row in _rows)
            {
            // Blank or whitespace-only tags are stored as null, and other tags are stored trimmed.
            // The disk objects are changed even when task is null.
            row.Disk.AssetTag = string.IsNullOrWhiteSpace(row.AssetTag) ? null : row.AssetTag.Trim();
            // The "not specified" entry writes null, which clears any disposition the disk had
            // before.
            row.Disk.Disposition = row.Disposition?.Value;
            }

        if (task is not null)
            task.ErasureClassification =
                (ClassificationBox.SelectedItem as ChoiceOption<RecordClassification>)?.Value;
        }
    }

/// <summary>
/// Eine Auswahlzeile; <c>Value</c> null bedeutet „nicht angegeben".
/// </summary>
public sealed record ChoiceOption<T>(T? Value, string Text) where T : struct, Enum
    {
    /// <summary>
    /// The ComboBox shows this text, since no item template is set.
    /// </summary>
    public override string ToString() => Text;
    }

/// <summary>
/// Ein Datenträger mit seinem Asset-Tag und seinem Verbleib.
/// Die Auswahlliste ist für alle Zeilen gemeinsam.
/// </summary>
public sealed class ErasureDetailsRow
    {
    /// <summary>
    /// One list shared by all rows, so ComboBox selection works by reference: Disposition must hold
    /// one of these instances.
    /// </summary>
    internal static readonly List<ChoiceOption<RecordDisposition>> DispositionOptions =
        [new(null, Strings.ErasureDetails_NotSpecified),
         new(RecordDisposition.InternalReuse, Strings.ErasureDetails_Disposition_InternalReuse),
         new(RecordDisposition.ExternalReuse, Strings.ErasureDetails_Disposition_ExternalReuse),
         new(RecordDisposition.Recycling, Strings.ErasureDetails_Disposition_Recycling),
         new(RecordDisposition.Manufacturer, Strings.ErasureDetails_Disposition_Manufacturer),
         new(RecordDisposition.Other, Strings.ErasureDetails_Disposition_Other)];

    /// <summary>
    /// Füllt die Zeile mit den Werten des Datenträgers vor; fehlt ein Asset-Tag,
    /// wird der Standard-Tag des Systems vorgeschlagen.
    /// </summary>
    public ErasureDetailsRow(DiskTarget disk, string name)
        {
        Disk = disk;
        Name = name;
        // A tag already on the disk wins, then the system default. Empty text stands for "no tag"
        // so the text box has something to bind.
        AssetTag = disk.AssetTag ?? SystemAssetTag.DefaultFor(disk) ?? string.Empty;
        // Any disposition that has no entry in the list, including null, falls back to the "not
        // specified" entry.
        Disposition = DispositionOptions.FirstOrDefault(option => option.Value == disk.Disposition)
            ?? DispositionOptions[0];
        }

    /// <summary>
    /// Der Datenträger, in den die Angaben übernommen werden.
    /// </summary>
    public DiskTarget Disk { get; }

    /// <summary>
    /// Der Anzeigename der Zeile.
    /// </summary>
    public string Name { get; }

    public string? AssetTag { get; set; }

    /// <summary>
    /// <c>Value</c> null (der Eintrag „Nicht angegeben") lässt den Verbleib offen.
    /// </summary>
    public ChoiceOption<RecordDisposition>? Disposition { get; set; }

    public IReadOnlyList<ChoiceOption<RecordDisposition>> Options => DispositionOptions;

    /// <summary>
    /// The disk name is added so a screen reader can tell the rows' same-named fields apart.
    /// </summary>
    public string AssetTagAccessibleName => Strings.ErasureDetails_AssetTag + ", " + Name;

    public string DispositionAccessibleName => Strings.ErasureDetails_Disposition + ", " + Name;
    }
