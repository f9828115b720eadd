/*
 * Loads a saved report file and turns it into bindable rows: scalar report properties become
 * InfoRows and each task array becomes a DataGroup of DataItems. The constructor reads the file
 * first, so the lists exist before the view binds. ReadXml picks the analyser model or the
 * erase-report model by root element name and passes the result to ParseXmlObject. Large tasks are
 * loaded only up to a configured line limit, followed by a load-more row. Find and ClearFilter
 * walk Groups to set item visibility, and BuildExportReport rebuilds full groups from the raw
 * arrays kept in AllItems.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Xml.Linq;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.SafeErase.WinApp.EldaDor
{
    public class ReportViewModel : INotifyPropertyChanged
    {
        private bool _isProcessing;
        private string _filterText = string.Empty;

        /// <summary>
        /// A null path leaves InfoRows, Groups and CurrentReport null. A missing file or malformed
        /// XML makes ReadXml throw, and the view model is then not created.
        /// </summary>
        public ReportViewModel(string pathToReport)
        {
            ReadXml(pathToReport);
            IsNotProcessing = true;
            // Flips the collapsed flag of the group passed as the command parameter; a null
            // parameter does nothing.
            ToggleDataGroup = new RelayCommand<DataGroup>(dataGroup =>
            {
                if (dataGroup != null)
                    dataGroup.IsCollapsed = !dataGroup.IsCollapsed;
            });
        }

        public List<InfoRow> InfoRows { get; set; }
        public List<DataGroup> Groups { get; set; }
        public Report CurrentReport { get; set; }

        /// <summary>
        /// Indicates whether the report contains only hashed/anonymous values.
        /// </summary>
        public bool IsAnonymized { get; private set; }

        public bool IsNotProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                OnPropertyChanged(nameof(IsNotProcessing));
            }
        }

        public ICommand ToggleDataGroup { get; set; }

        public string FilterText
        {
            get => _filterText;
            set
            {
                _filterText = value;
                OnPropertyChanged(nameof(FilterText));
                // HasActiveFilter is derived from the same text, so its change is raised here as
                // well to keep bindings on both in step.
                OnPropertyChanged(nameof(HasActiveFilter));
            }
        }

        public bool HasActiveFilter => !string.IsNullOrWhiteSpace(_filterText);

        /// <summary>
        /// Sets each item's visibility against the text; whitespace-only text clears the filter
        /// instead. FilterText keeps the raw input while matching uses a trimmed copy, so "  log "
        /// matches rows that contain "log".
        /// </summary>
        public void Find(string text)
        {
            FilterText = text;

            if (string.IsNullOrWhiteSpace(text))
            {
                ClearFilter();
                return;
            }

            var searchText = text.Trim().ToLower();
            if (Groups is null) return;

            foreach (var dataGroup in Groups)
            {
                if (dataGroup?.DataItems is null) continue;

                bool hasShownItems = false;
                // Only rows already loaded are searched; lines past the load-more limit are not in
                // DataItems and cannot match.
                foreach (var item in dataGroup.DataItems)
                {
                    item.Filter(searchText);
                    if (item.IsShown == true)
                        hasShownItems = true;
                }

                // A group with at least one visible item gets IsCollapsed set to true. Groups
                // without matches keep their current state, and all of their items are hidden.
                if (hasShownItems && !dataGroup.IsCollapsed)
                    dataGroup.IsCollapsed = true;
            }
        }

        /// <summary>
        /// Makes every loaded item visible again and empties FilterText, which also clears
        /// HasActiveFilter; collapse states set by Find are left as they are.
        /// </summary>
        public void ClearFilter()
        {
            FilterText = string.Empty;

            if (Groups is null) return;

            foreach (var dataGroup in Groups)
            {
                if (dataGroup?.DataItems is null) continue;
                foreach (var item in dataGroup.DataItems)
                    item.IsShown = true;
            }
        }

        #region Event Handler

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Event Handler

        public void ReadXml(string xmlFilePath)
        {
            if (xmlFilePath is null)
            {
                return;
            }

            using StreamReader sr = new(xmlFilePath, true);
            // The reader detects the encoding from a byte order mark. The whole document is loaded
            // once so the root name can be checked before a serializer is chosen.
            var doc = XDocument.Load(sr);
            // Only a root named XmlAnalyserReport selects the analyser model. Any other root is
            // deserialized as an erase report, and the serializer throws if the document does not
            // fit that model.
            if (doc.Root is not null && doc.Root.Name.LocalName == "XmlAnalyserReport")
            {
                XmlSerializer serializer = new(typeof(XmlAnalyserReport));
                using StringReader sr2 = new(doc.ToString());
                // The loaded document is written back to text and deserialized from a string
                // reader, so the file itself is read only once.
                XmlAnalyserReport report = (XmlAnalyserReport)serializer.Deserialize(sr2);
                // nameof gives the bare type name, which ParseXmlObject compares with the element
                // type name of each array property.
                ParseXmlObject(report, nameof(XmlAnalyserReportTask));
            }
            else
            {
                XmlSerializer serializer = new(typeof(XmlReport));

                using StringReader sr2 = new(doc.ToString());
                // Deserialization and check for anonymization
                XmlReport xmlReport = (XmlReport)serializer.Deserialize(sr2);

                // Check if the report contains anonymized (hashed) values
                IsAnonymized = ReportAnonymizer.IsAnonymized(xmlReport);

                // Parse and show the data
                ParseXmlObject(xmlReport, nameof(XmlReportTask));
            }
        }
        #region Private Methods

        /// <summary>
        /// Rebuilds InfoRows, Groups and CurrentReport from scratch by reflecting over the public
        /// properties of the deserialized report. Scalar values become label/value rows that use
        /// the property name as the label. An array property becomes groups only when its element
        /// type's simple name equals elementType; other arrays are ignored. If no such array
        /// exists, CurrentReport stays an empty Report with null DataGroups.
        /// </summary>
        private void ParseXmlObject(object obj, string elementType)
        {
            var properties = obj.GetType()
                .GetProperties()
                .ToList();

            InfoRows = new List<InfoRow>();
            Groups = new List<DataGroup>();
            CurrentReport = new Report();

            foreach (var property in properties)
            {
                var value = property.GetValue(obj, null);
                if (value == null) continue;

                var type = value.GetType();
                if (!type.IsArray)
                {
                    var val = value.ToString();
                    // Values whose text form is empty produce no row; null values were already
                    // skipped above.
                    if (val == "")
                        continue;

                    InfoRows.Add(new InfoRow
                    {
                        Label = property.Name,
                        Data = val ?? "",
                        Separator = false
                    });
                }
                else
                {
                    var valueType = type.GetElementType();
                    if (valueType?.Name != elementType) continue;

                    if (elementType == nameof(XmlAnalyserReportTask))
                    {
                        var reportTasks = (XmlAnalyserReportTask[])value;

                        foreach (var reportTask in reportTasks)
                        {
                            // Title, ItemCount and CurrentItemsCount all start from the full
                            // object count, and only CurrentItemsCount is lowered later if the
                            // line limit cuts loading short. Additional-errors tasks are drawn
                            // bold and show a hint.
                            DataGroup group = new()
                            {
                                Type = DataGroup.DataGroupType.XmlAnalyserReportTask,
                                Title = reportTask.Name + " (" + reportTask.XMLAnalyserReportObject.Length + ")",
                                ItemCount = reportTask.XMLAnalyserReportObject.Length,
                                AllItems = reportTask.XMLAnalyserReportObject,
                                CurrentItemsCount = reportTask.XMLAnalyserReportObject.Length,
                                DataHeaders = new List<string>(),
                                DataItems = new System.Collections.ObjectModel.ObservableCollection<DataItem>(),
                                IsCollapsed = true,
                                IsCollapsable = true,
                                IsBold = reportTask.XmlAnalyserReportTaskType == XmlAnalyserReportTaskType.AdditionalErrors,
                                ShowHint = reportTask.XmlAnalyserReportTaskType ==
                                           XmlAnalyserReportTaskType.AdditionalErrors
                            };
                            var currentGroup = group;
                            Groups.Add(currentGroup);

                            var i = 0;
                            foreach (var item in reportTask.XMLAnalyserReportObject)
                            {
                                // A limit of zero loads every line. Otherwise loading stops once
                                // the counter reaches the limit. CurrentItemsCount is then set to
                                // the limit, and a load-more entry is appended. With a limit of
                                // 100, entries 0 to 99 are added first; "load more" goes on at 100.
                                if (i >= SharedConfig.UserSettings.LinesToLoadInAdvance &&
                                    SharedConfig.UserSettings.LinesToLoadInAdvance != 0)
                                {
                                    currentGroup.CurrentItemsCount = SharedConfig.UserSettings.LinesToLoadInAdvance;
                                    currentGroup.AddData(new DataItem(currentGroup, true));
                                    break;
                                }

                                currentGroup.AddData(DataItem.CreateAnalyserItem(currentGroup, item));
                                i++;
                            }
                        }
                    }
                    else
                    {
                        foreach (XmlReportTask reportTask in (XmlReportTask[])value)
                        {
                            var itemCount = reportTask.XmlReportDeletedObject == null
                                ? 0
                                : reportTask.XmlReportDeletedObject.Length;

                            // ItemCount keeps the raw array length, while the local itemCount is
                            // lowered below for each entry with an empty name. For example, 5
                            // objects, 2 of them unnamed and no limit reached, give ItemCount 5
                            // and a title ending in "(3)".
                            DataGroup group = new()
                            {
                                Type = DataGroup.DataGroupType.XmlReportTask,
                                ItemCount = itemCount,
                                AllItems = reportTask.XmlReportDeletedObject,
                                DataHeaders = new List<string>(),
                                DataItems = new System.Collections.ObjectModel.ObservableCollection<DataItem>(),
                                IsCollapsed = true,
                                IsBold = itemCount != 0,
                                IsCollapsable = itemCount != 0,
                                ShowHint = false
                            };
                            var currentGroup = group;

                            if (reportTask.XmlReportDeletedObject != null)
                            {
                                var i = 0;
                                foreach (var item in reportTask.XmlReportDeletedObject)
                                {
                                    // Same limit rule as for analyser tasks, but i counts only
                                    // named objects, so unnamed objects neither use up the limit
                                    // nor appear as rows.
                                    if (i >= SharedConfig.UserSettings.LinesToLoadInAdvance && SharedConfig.UserSettings.LinesToLoadInAdvance != 0)
                                    {
                                        currentGroup.CurrentItemsCount = SharedConfig.UserSettings.LinesToLoadInAdvance;
                                        currentGroup.AddData(new DataItem(currentGroup, true));
                                        break;
                                    }

                                    if (item.ObjectName != "")
                                    {
                                        currentGroup.AddData(DataItem.CreateDeletedItem(currentGroup, item));
                                        i++;
                                    }
                                    else
                                    {
                                        // Entries past the load-more break are never inspected, so
                                        // any unnamed entries there still count toward the title.
                                        itemCount--;
                                    }
                                }
                            }

                            // A task with nothing left to show still gets one non-analysis row
                            // with the no-itemized-entries text, whose ImgSource is "OK" because
                            // it is not failed. The group is made bold and collapsible, and its
                            // title carries no count.
                            if (itemCount == 0)
                            {
                                currentGroup.IsBold = true;
                                currentGroup.IsCollapsable = true;
                                currentGroup.AddData(new DataItem(currentGroup, Strings.ReportTaskHasNoItemizedEntries, null, false, false));
                                currentGroup.Title = reportTask.Name;
                            }
                            else
                            {
                                currentGroup.Title = reportTask.Name + " (" + itemCount + ")";
                            }

                            Groups.Add(currentGroup);
                        }
                    }

                    // Reassigned after each matching array property. DataGroups refers to the same
                    // Groups list, not a copy.
                    CurrentReport = new Report
                    {
                        Type = elementType,
                        DataGroups = Groups
                    };
                }
            }
        }

        /// <summary>
        /// Builds an exportable Report from the current report state.
        /// Uses all original items of each group, not only the loaded ones.
        /// </summary>
        public Report BuildExportReport()
        {
            // Returns CurrentReport itself when there is nothing to rebuild; it is null when no
            // file was read.
            if (CurrentReport?.DataGroups is null)
            {
                return CurrentReport;
            }

            var exportGroups = new List<DataGroup>();

            foreach (var originalGroup in CurrentReport.DataGroups)
            {
                // Each copy keeps the original's title and flags, but CurrentItemsCount equals
                // ItemCount because every item is rebuilt with no line limit. DataHeaders and
                // AllItems are shared with the original group, not copied.
                var exportGroup = new DataGroup
                {
                    Type = originalGroup.Type,
                    Title = originalGroup.Title,
                    ItemCount = originalGroup.ItemCount,
                    CurrentItemsCount = originalGroup.ItemCount,
                    AllItems = originalGroup.AllItems,
                    DataHeaders = originalGroup.DataHeaders,
                    DataItems = new System.Collections.ObjectModel.ObservableCollection<DataItem>(),
                    IsCollapsed = originalGroup.IsCollapsed,
                    IsBold = originalGroup.IsBold,
                    IsCollapsable = originalGroup.IsCollapsable,
                    ShowHint = originalGroup.ShowHint
                };

                // Build export data from the original AllItems (raw XML objects)
                if (originalGroup.AllItems is { Length: > 0 })
                {
                    // Analyser entries are taken only when they are strings; elements of any other
                    // type are skipped.
                    if (originalGroup.Type == DataGroup.DataGroupType.XmlAnalyserReportTask)
                    {
                        foreach (var item in originalGroup.AllItems)
                        {
                            if (item is string stringItem)
                            {
                                exportGroup.AddData(DataItem.CreateAnalyserItem(exportGroup, stringItem));
                            }
                        }
                    }
                    else
                    {
                        foreach (var item in originalGroup.AllItems)
                        {
                            // Unnamed objects are skipped as they are during parsing, so the
                            // export holds the complete set of rows the view would show.
                            if (item is XmlReportDeletedObject deletedObject && deletedObject.ObjectName != "")
                            {
                                exportGroup.AddData(DataItem.CreateDeletedItem(exportGroup, deletedObject));
                            }
                        }
                    }
                }
                // Fallback: if nothing was taken from AllItems,
                // use DataItems but filter out sentinel "load more" items
                if ((exportGroup.DataItems?.Count ?? 0) == 0 && originalGroup.DataItems is not null)
                {
                    // Reused items still point to the original group through DataGroup. A typical
                    // case is a task with no named objects, whose single no-entries row is copied
                    // over.
                    foreach (var dataItem in originalGroup.DataItems)
                    {
                        if (!dataItem.IsLoadMoreItems)
                        {
                            exportGroup.AddData(dataItem);
                        }
                    }
                }

                exportGroups.Add(exportGroup);
            }

            return new Report
            {
                Type = CurrentReport.Type,
                DataGroups = exportGroups
            };
        }

        #endregion Private Methods
    }
}
