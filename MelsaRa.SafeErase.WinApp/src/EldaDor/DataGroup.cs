/*
 * Holds one collapsible section of a parsed report: its title, the raw source array, the display
 * rows built from it and flags that steer how the section is drawn. ReportViewModel creates and
 * fills these groups. AddData keeps Count in step with DataItems. IsCollapsed is the only property
 * that raises PropertyChanged, so later changes to the others are not pushed to a bound view.
 */
using MelsaRa.SafeErase.WinApp.EldaDor;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace MelsaRa.SafeErase.WinApp.EldaDor
{
    public class DataGroup : INotifyPropertyChanged
    {
        private bool _isCollapsed;

        public DataGroup()
        {
            Title = "";
            ItemCount = 0;
            IsCollapsed = false;
        }

        public DataGroupType Type { get; set; }

        public string Title { get; set; }
        public int ItemCount { get; set; }
        /// <summary>
        /// ReportViewModel sets this to the full item count, or lowers it to the configured line
        /// limit when loading stops early.
        /// </summary>
        public int CurrentItemsCount { get; set; }
        public object[] AllItems { get; set; }
        public List<string> DataHeaders { get; set; }
        public ObservableCollection<DataItem> DataItems { get; set; }
        public int? Count { get; private set; }

        public bool IsBold { get; set; }
        public bool ShowHint { get; set; }

        public bool IsCollapsed
        {
            get => _isCollapsed;
            set
            {
                _isCollapsed = value;
                OnPropertyChanged("IsCollapsed");
            }
        }

        public bool IsCollapsable { get; set; }

        public override string ToString()
        {
            return Title;
        }

        public enum DataGroupType
        {
            XmlAnalyserReportTask, XmlReportTask
        }

        #region Event Handler

        public event PropertyChangedEventHandler PropertyChanged;

        public void AddData(DataItem item)
        {
            // When DataItems is null nothing is added and Count becomes null; otherwise Count
            // equals the collection size after the add.
            DataItems?.Add(item);
            Count = DataItems?.Count;
        }
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Event Handler
    }
}
