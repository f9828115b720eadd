/*
 * Represents one display row of a report section. A row is either an analyser entry, a deleted
 * object with its outcome message, or a sentinel that stands for lines not yet loaded. The factory
 * methods choose the constructor and set IsAnalysis, which decides whether ImgSource yields an
 * icon key. Filter switches IsShown so the view can hide rows that do not match a search.
 */
using System;
using System.Linq;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.EldaDor;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.SafeErase.WinApp.EldaDor
{
    public class DataItem : ObservableObject
    {
        private bool _IsAnalysis = false;
        private bool? _IsShown = true;

        public DataItem(DataGroup dataGroup, XmlReportDeletedObject item, bool failed = false, bool isanalysis = true)
        {
            DataGroup = dataGroup;
            DataValue = item.ObjectName;
            Failed = failed;
            IsAnalysis = isanalysis;
            Result = item.AdditionalMessage;
        }

        public DataItem(DataGroup dataGroup, string dataValue, string result = null, bool failed = false, bool isanalysis = true)
        {
            DataGroup = dataGroup;
            DataValue = dataValue;
            Failed = failed;
            IsAnalysis = isanalysis;
            Result = result;
        }

        /// <summary>
        /// Load-more sentinel: its text is the localized ClickToLoadMoreLines string, and
        /// BuildExportReport leaves out items with IsLoadMoreItems set.
        /// </summary>
        public DataItem(DataGroup dataGroup, bool isLoadMoreItem, string result = null, bool failed = false, bool isanalysis = true)
        {
            DataGroup = dataGroup;
            IsLoadMoreItems = isLoadMoreItem;
            DataValue = Strings.ClickToLoadMoreLines;
            Failed = failed;
            IsAnalysis = isanalysis;
            Result = result;
        }

        public static DataItem CreateAnalyserItem(DataGroup dataGroup, string dataValue) => new(dataGroup, dataValue);

        /// <summary>
        /// Deleted objects are never analysis rows, so they always get an "OK" or "Error" icon key;
        /// Failed comes from the message check below.
        /// </summary>
        public static DataItem CreateDeletedItem(DataGroup dataGroup, XmlReportDeletedObject item) => new(dataGroup, item, IsFailed(item), false);

        /// <summary>
        /// An item counts as failed only when its message is non-null, non-empty and equal to none
        /// of the listed success texts. A null or empty message therefore counts as success, and
        /// any message not in the list counts as failure.
        /// </summary>
        private static bool IsFailed(XmlReportDeletedObject item) => item.AdditionalMessage != Strings.SecurelyDeleted &&
            item.AdditionalMessage != Strings.DeletedCloudOnly &&
            item.AdditionalMessage != Strings.LinkRemoved &&
            item.AdditionalMessage != Strings.HardLinkNameRemoved &&
            item.AdditionalMessage != Strings.LinkFollowed &&
            item.AdditionalMessage != Strings.WebCache_EntriesDeleted &&
            item.AdditionalMessage != Strings.OverwrittenLocationNotGuaranteed &&
            item.AdditionalMessage != Strings.FsRecords_All &&
            item.AdditionalMessage != Strings.RegistryKeyDeleted &&
            item.AdditionalMessage != Strings.RegistryKeyNotFound &&
            item.AdditionalMessage != Strings.WebCache_EntriesErased &&
            item.AdditionalMessage != string.Empty &&
            item.AdditionalMessage is not null &&
            item.AdditionalMessage != Strings.Successful &&
            item.AdditionalMessage != Strings.FreeSpaceErased;

        public bool IsLoadMoreItems { get; set; }

        public DataGroup DataGroup { get; set; }

        public string DataValue { get; set; }
        public string Result { get; set; }
        public bool? IsShown
        {
            get => _IsShown;
            set
            {
                _IsShown = value;
                RaisePropertyChanged("IsShown");
            }
        }
        public bool IsAnalysis
        {
            get => _IsAnalysis;
            set
            {
                _IsAnalysis = value;
                RaisePropertyChanged("IsAnalysis");
            }
        }

        public bool Failed { get; set; }

        /// <summary>
        /// Analysis rows return null and get no icon key; every other row maps Failed to "Error" or
        /// "OK".
        /// </summary>
        public string ImgSource => IsAnalysis ? null : Failed ? "Error" : "OK";

        public override string ToString()
        {
            // With DataValue "C:\a.txt" and Result "done" this gives "C:\a.txt, done"; with no
            // Result it gives only the value, and it never returns null.
            return (!string.IsNullOrEmpty(Result)) ? $"{DataValue ?? string.Empty}, {Result}" : DataValue ?? string.Empty;
        }

        /// <summary>
        /// Filters the item based on search text.
        /// </summary>
        /// <param name="searchText">The text to search for.</param>
        public void Filter(string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                IsShown = true;
                return;
            }

            // Both fields are matched case-insensitively in the current culture, so a lower-cased
            // search text from the caller gives the same result; a null field counts as no match.
            bool matchesPath = DataValue?.Contains(searchText, StringComparison.CurrentCultureIgnoreCase) ?? false;
            bool matchesResult = Result?.Contains(searchText, StringComparison.CurrentCultureIgnoreCase) ?? false;

            IsShown = matchesPath || matchesResult;
        }
    }
}
