/*
 * Shows one saved erase report in a window: header fields, a signature verdict line, searchable
 * data grids that load their rows in batches, and export or print of the report. A ReportViewModel
 * built from the report path is the DataContext and supplies the header rows, the grid data,
 * filtering and the export content. Saving asks for a file name and then runs the export on a
 * BackgroundWorker, which dims the content, sends progress text to the UI thread and polls for
 * cancellation; the completion handler restores the view and reports errors. Each group shows only
 * part of its items, ending in a placeholder row that loads the next batch when it is scrolled
 * into view or selected. Search text waits for a pause in typing before it reaches the view model.
 */
using System;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Utilities.Common;
using System.Windows;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;

namespace MelsaRa.SafeErase.WinApp.EldaDor
{
    public partial class ReportWindow : Window
    {
        #region Variables

        /// <summary>
        /// Report file given to the constructor; it feeds the signature check and the default name
        /// offered when saving.
        /// </summary>
        private string _pathToReport;
        /// <summary>
        /// May be null, in which case the export falls back to ReportExport.TemplateFolder.
        /// </summary>
        private string _pathToTemplate;
        private readonly ReportViewModel _vm;
        /// <summary>
        /// Static reference to the most recently constructed window; each new ReportWindow
        /// overwrites it.
        /// </summary>
        public static ReportWindow reportwindow;
        private BackgroundWorker backgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Target file chosen in BtnSave_OnClick and read by the worker; an empty value sends
        /// DoWork to its error branch unless printing.
        /// </summary>
        private string Filename = string.Empty;

        private ScrollViewer scrollViewer;
        /// <summary>
        /// Guards LoadMoreItems, which both the scroll handler and the grid selection handler can
        /// call.
        /// </summary>
        private readonly object _scrolllock = new object();

        /// <summary>
        /// Picks the print path over the export path in backgroundWorker_DoWork; the completion
        /// handler resets it to false after every run.
        /// </summary>
        private bool printItNow;
        /// <summary>
        /// Delays the search so that typing several characters in a row triggers only one Find
        /// call.
        /// </summary>
        private DispatcherTimer _searchDebounceTimer;

        #endregion
      

        public ReportWindow(string pathToReport, string templatePath)
        {
            // Named controls such as TbFind and MainContent exist only after InitializeComponent,
            // so it has to run before anything touches them.
            InitializeComponent();
            WindowEx.CenterWindow(this);
            
            // The view model reads the report from this path and becomes the binding source for
            // the whole window.
            _vm = new ReportViewModel(pathToReport);
            DataContext = _vm;
            _pathToReport = pathToReport;
            _pathToTemplate = templatePath;
            printItNow = false;
            reportwindow = this;

            // Lets BtnCancel_OnClick raise CancellationPending, which DoWork and the export
            // callback poll; without it CancelAsync would throw.
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += backgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;

            //ctrl + f event for focusing search box can be triggered also by this Command so it doesn't need to be in main controll.
            FocusSearchBoxCommand = new RelayCommand(FocusSearchBox);

            // Restarted on every keystroke, so Find runs only once the text has stayed unchanged
            // for 300 ms.
            _searchDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
        }

        private void Mwnd_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded rather than in the constructor so the header text blocks and the
            // application's main window resources can be used.
            SetInfoRows();
            scrollViewer = MainContent;
            // Scroll events drive automatic loading of further rows; see
            // ScrollViewer_ScrollChanged.
            scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
        }

        private void SetInfoRows()
        {
            // Without a view model or info rows the header stays as declared in XAML, the
            // signature line included.
            if (_vm == null || _vm.InfoRows == null) return;

            AnonymizedHint.Text = Strings.ReportAnonymizedHint;
            AnonymizedHint.Visibility = _vm.IsAnonymized ? Visibility.Visible : Visibility.Collapsed;
            // Verifying the signature reads the report file again through ReportVerification, so
            // this line costs more than the other header fields.
            Signature.Text = DescribeSignature(_pathToReport);

            foreach (var infoRow in _vm.InfoRows)
            {
                // Labels are matched against XmlReport property names; a label that matches none
                // of them is ignored.
                switch (infoRow.Label)
                {
                    case nameof(XmlReport.ProductVersion):
                        Version.Text = infoRow.Data;
                        break;
                    case nameof(XmlReport.ComputerName):
                        PCName.Text = infoRow.Data;
                        break;
                    case nameof(XmlReport.Username):
                        User.Text = infoRow.Data;
                        break;
                    case nameof(XmlReport.DeleteMethod):
                        Method.Text = infoRow.Data;
                        break;
                    case nameof(XmlReport.StartTime):
                        StartTime.Text = infoRow.Data;
                        break;
                    case nameof(XmlReport.EndTime):
                        EndTime.Text = infoRow.Data;
                        break;
                    // StatusString supplies the visible status text, while the raw Status row
                    // below only decides its colour.
                    case nameof(XmlReport.StatusString):
                        Status.Text = infoRow.Data;
                        break;
                    case nameof(XmlReport.Status):
                        // Aborted, Error and Warning turn the status text to the warning brush;
                        // any other status keeps the default foreground.
                        if (infoRow.Data == XmlReportStatus.Aborted.ToString()
                            || infoRow.Data == XmlReportStatus.Error.ToString()
                            || infoRow.Data == XmlReportStatus.Warning.ToString())
                        {
                            // The brush is taken from the application's main window resources, not
                            // this window's, so that window has to define TextBlockWarningBrush.
                            Status.Foreground = (SolidColorBrush)Application.Current.MainWindow.FindResource("TextBlockWarningBrush");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Outcome-only textual signature line of the opened report.
        /// </summary>
        private static string DescribeSignature(string reportPath)
        {
            // Returns the no-signature text for a missing path without asking for verification at
            // all.
            if (string.IsNullOrEmpty(reportPath))
                return Strings.Report_Signature_None;

            ReportVerificationResult verification =
                ReportVerification.Evaluate(reportPath, MelsaRa.SafeErase.Function.ServiceInterface.GetErasureRecordChain());
            switch (verification.State)
            {
                // Valid and PartiallyVerified produce the same text: storage and fingerprint of
                // the signer, then " · " and the timestamp of the check; when there is no signer
                // info it falls back to the invalid text.
                case ReportSignatureState.Valid:
                case ReportSignatureState.PartiallyVerified:
                    RecordSigningInfo signer = verification.Check?.SignerInfo;
                    return signer == null
                        ? Strings.Report_Signature_Invalid
                        : string.Format(Strings.Report_Signature_Valid,
                                RecordSigningTexts.Storage(signer), signer.Fingerprint)
                            + " · " + RecordSigningTexts.Timestamp(verification.Check.Timestamp);
                case ReportSignatureState.RecordSetGap:
                    return Strings.Report_Signature_Gap;
                case ReportSignatureState.Unsigned:
                    return Strings.Report_Signature_Unsigned;
                case ReportSignatureState.NoSignature:
                    return Strings.Report_Signature_None;
                // Any state not listed above, including ones added later, is shown as invalid.
                default:
                    return Strings.Report_Signature_Invalid;
            }
        }

        #region search bar

        /// <summary>
        /// A dependency property, so a binding to the command sees the value that the constructor
        /// assigns after InitializeComponent.
        /// </summary>
        public static readonly DependencyProperty FocusSearchBoxCommandProperty =
            DependencyProperty.Register(nameof(FocusSearchBoxCommand), typeof(ICommand), typeof(ReportWindow));

        public ICommand FocusSearchBoxCommand
        {
            get => (ICommand)GetValue(FocusSearchBoxCommandProperty);
            set => SetValue(FocusSearchBoxCommandProperty, value);
        }

        private void FocusSearchBox()
        {
            TbFind.Focus();
            // Selecting the existing text lets the next keystroke replace the previous search.
            TbFind.SelectAll();
        }

        private void TbFind_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stop then Start restarts the interval: keystrokes at 0, 100 and 200 ms lead to a
            // single Find at about 500 ms.
            _searchDebounceTimer?.Stop();
            _searchDebounceTimer?.Start();
        }

        private void SearchDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the tick a one-shot, so Find runs once per pause in typing
            // rather than every 300 ms.
            _searchDebounceTimer?.Stop();
            _vm.Find(TbFind.Text);
        }

        private void BtnClearFilter_OnClick(object sender, RoutedEventArgs e)
        {
            _vm.ClearFilter();
            TbFind.Text = "";
        }

        private void DataGrid_OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.PropertyName == "IsShown")
                e.Cancel = true;
        }

        #endregion

        #region export file click events
        
        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // CancelAsync only sets CancellationPending; the export stops when its callback next
            // reads the flag.
            if (backgroundWorker.IsBusy)
            {
                backgroundWorker.CancelAsync();
            }
            // Re-enables the controls at once, without waiting for the worker to actually finish.
            _vm.IsNotProcessing = true;
        }
        
        private void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            Filename = ReportExport.AskFileName(_pathToReport);

            // A null or empty name means the dialog was dismissed, and nothing is started.
            if (string.IsNullOrEmpty(Filename)) return;
            // Only one export or print may run at a time; a second click while busy is ignored.
            if (backgroundWorker.IsBusy) return;

            // Turned back to true by the completion handler or by Cancel.
            _vm.IsNotProcessing = false;
            backgroundWorker.RunWorkerAsync();
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The BackgroundWorker was created on the UI thread, so this handler runs there; it
            // restores the opacity that DoWork lowered to 0.1.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () => { MainContent.Opacity = 1; });
            // An exception thrown in DoWork arrives here as e.Error; it is logged and reported in
            // an ErrorForm.
            if (e.Error != null)
            {
                CommonUtilities.LogException(e.Error);
                ErrorForm efor = new ErrorForm(Strings.ErrorOccured);
                efor.Show();
            }
            _vm.IsNotProcessing = true;
            printItNow = false;
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (backgroundWorker.CancellationPending) return; //user clicked cancel

            // Controls may only be touched on the UI thread, so the dimming is queued through the
            // Dispatcher.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () => { MainContent.Opacity = 0.1; });

            if (printItNow)
            {
                if (backgroundWorker.CancellationPending) return; //user clicked cancel
                // PrintDialog and the page visuals need the UI thread, so PrintFile is queued
                // there; BeginInvoke does not wait, so this DoWork call returns before printing
                // has run.
                Dispatcher.BeginInvoke(DispatcherPriority.Render, PrintFile);
            }
            else if (!printItNow && !string.IsNullOrEmpty(Filename))
            {
                // Export runs on the worker thread; progress text is marshalled back through the
                // Dispatcher, and the last delegate lets the export poll for cancellation.
                ReportExport.Export(_vm,
                    _pathToTemplate ?? ReportExport.TemplateFolder,
                    Filename,
                    text => { Dispatcher.BeginInvoke(DispatcherPriority.Render, () => { ProgressText.Text = text; }); },
                    () => { return backgroundWorker.CancellationPending; });
            }
            else
            {
                ErrorForm efor = new ErrorForm(Strings.ErrorOccured);
                efor.Show();
            }
        }

        private void PrintFile()
        {
            PrintDialog printDialog = new PrintDialog();
            // ShowDialog returns a nullable bool; both false and null mean the user did not
            // confirm, and nothing is printed.
            if (printDialog.ShowDialog() != true) return;

            try
            {
                FixedDocument fixedDocument = new FixedDocument();
                List<TextBlock> txtblocks = new List<TextBlock>();
                // Every page gets the printable area of the chosen printer; text blocks are 80
                // units narrower than that.
                fixedDocument.DocumentPaginator.PageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);

                TextBlock textblock = new TextBlock();
                var style = FindResource("TBPrintStyle") as Style;
                textblock.Style = style;
                textblock.Width = printDialog.PrintableAreaWidth - 80;

                if (_vm != null && _vm.InfoRows != null)
                {
                    foreach (var infoRow in _vm.InfoRows)
                    {
                        // Only these seven header fields are printed, with the raw Status value
                        // rather than the StatusString shown in the window.
                        if (infoRow.Label == nameof(XmlReport.ProductVersion)
                            || infoRow.Label == nameof(XmlReport.Username)
                            || infoRow.Label == nameof(XmlReport.ComputerName)
                            || infoRow.Label == nameof(XmlReport.StartTime)
                            || infoRow.Label == nameof(XmlReport.EndTime)
                            || infoRow.Label == nameof(XmlReport.DeleteMethod)
                            || infoRow.Label == nameof(XmlReport.Status))
                        {
                            // Each header row adds two inlines, label and value, which count
                            // towards the 55-inline page limit below.
                            textblock.Inlines.Add(infoRow.Label + "   ");
                            textblock.Inlines.Add(infoRow.Data + Environment.NewLine);
                        }
                    }
                }

                if (_vm?.IsAnonymized == true)
                {
                    textblock.Inlines.Add(Strings.ReportAnonymizedHint + Environment.NewLine);
                }
                textblock.Inlines.Add(Environment.NewLine);

                // Printed content comes from the export report the view model builds, not from the
                // rows the grids currently show.
                List<DataGroup> dataGroups = _vm?.BuildExportReport()?.DataGroups;
                if (dataGroups != null)
                {
                    foreach (var dataGroup in dataGroups)
                    {
                        var title = Environment.NewLine + dataGroup.Title;
                        textblock.Inlines.Add(new Run(title) { FontWeight = FontWeights.Regular });
                        textblock.Inlines.Add(Environment.NewLine);

                        if (dataGroup?.DataItems != null)
                        {
                            foreach (var item in dataGroup.DataItems)
                            {
                                textblock.Inlines.Add(item.DataValue + Environment.NewLine);
                                // A non-empty result adds a second, starred inline under the
                                // item's value, so an item takes one or two inlines.
                                if (item.Result != null && item.Result != "")
                                {
                                    textblock.Inlines.Add("******************* " + item.Result + " *******************" + Environment.NewLine);
                                }

                                // Pages break by inline count, not by measured height, and only
                                // after a whole item, so a page can hold 56 inlines. With 14
                                // header inlines plus blank lines, items of two inlines each fill
                                // the first page after about 20 items.
                                if (textblock.Inlines.Count >= 55)
                                {
                                    var newpage = new FixedPage();
                                    txtblocks.Add(textblock);
                                    newpage.Children.Add(txtblocks[txtblocks.Count - 1]);
                                    newpage.Width = fixedDocument.DocumentPaginator.PageSize.Width;
                                    newpage.Height = fixedDocument.DocumentPaginator.PageSize.Height;
                                    var pageContent = new PageContent();
                                    ((System.Windows.Markup.IAddChild)pageContent).AddChild(newpage);
                                    fixedDocument.Pages.Add(pageContent);
                                    var textBlock = new TextBlock();
                                    textBlock.Style = style;
                                    textBlock.Width = printDialog.PrintableAreaWidth - 80;
                                    // Rows that follow go into this fresh block, which becomes the
                                    // next page.
                                    textblock = textBlock;
                                }
                            }
                        }
                    }
                }

                // Adds the last, partly filled block as a final page; an empty block adds no page.
                if (textblock.Text != "" && textblock.Text != null)
                {
                    var page2 = new FixedPage { Width = fixedDocument.DocumentPaginator.PageSize.Width, Height = fixedDocument.DocumentPaginator.PageSize.Height };
                    page2.Children.Add(textblock);
                    var p2 = new PageContent();
                    ((System.Windows.Markup.IAddChild)p2).AddChild(page2);
                    fixedDocument.Pages.Add(p2);
                }

                printDialog.PrintDocument(fixedDocument.DocumentPaginator, "test");
            }
            catch (Exception ex) { CommonUtilities.LogException(ex); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public static List<Visual> GetDescendantByType(Visual element, Type type)
        {
            List<Visual> children = new List<Visual>();

            // A null element returns null instead of an empty list; callers check for null.
            if (element == null)
                return null;

            // Only an exact type match counts, so subclasses are not found, and the search stops
            // at a match without descending into it.
            if (element.GetType() == type)
            {
                children.Add(element);
                return children;
            }

            // Applying the template first creates templated children that would otherwise not yet
            // be in the visual tree.
            if ((element != null) && (element is FrameworkElement)) (element as FrameworkElement)?.ApplyTemplate();

                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                {
                    Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                    if (visual != null)
                    {
                        List<Visual> gdChildren = GetDescendantByType(visual, type);
                        if (gdChildren != null)
                        {
                            children.AddRange(gdChildren);
                        }
                    }
                }
            return children;
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Automatic loading runs only when the checkbox is checked or indeterminate; unchecked
            // leaves loading to row selection.
            if (chkAutomaticLoading.IsChecked == false)
                return;

            var grids = GetDescendantByType(MainContent, typeof(DataGrid));
            if (grids != null)
            {
                foreach (var dataGrid in grids.Cast<DataGrid>())
                {
                    // Materialising the visible rows into a list first lets LoadMoreItems change
                    // the group's items without disturbing this query.
                    var itemsList = dataGrid.Items.Cast<DataItem>().Where(item => IsRowVisible(dataGrid, item)).ToList();
                    foreach (var item in itemsList)
                    {
                        if(item.IsLoadMoreItems)
                            LoadMoreItems(item);
                    }
                    
                }
            }
        }

        private void LoadMoreItems(DataItem dataItem)
        {
            // Monitor locks are reentrant, so a nested call on the same UI thread would not block
            // here.
            lock (_scrolllock)
            {
                using (new WaitCursor())
                {
                    DataGroup li = dataItem.DataGroup;
                    // The placeholder row is removed first, so that new items and possibly a new
                    // placeholder are appended after the rows already shown.
                    li.DataItems?.Remove(dataItem);

                    if (li != null && li.CurrentItemsCount < li.ItemCount)
                    {
                        // LinesToLoadInAdvance caps the batch; a value of 0 keeps the loop going
                        // until the break below, loading every remaining item. Example: ItemCount
                        // 250, CurrentItemsCount 100 and a setting of 50 load items 100 to 149 and
                        // leave the count at 150.
                        for (int i = 0; i < Function.Configuration.SharedConfig.UserSettings.LinesToLoadInAdvance || Function.Configuration.SharedConfig.UserSettings.LinesToLoadInAdvance == 0; i++)
                        {
                            if (li.CurrentItemsCount >= li.ItemCount) break;
                            // Analyser groups store strings in AllItems, other groups
                            // XmlReportDeletedObject; null entries are skipped but still advance
                            // the count.
                            if (li.AllItems?[li.CurrentItemsCount] != null)
                            {
                                li.AddData(li.Type == DataGroup.DataGroupType.XmlAnalyserReportTask ? DataItem.CreateAnalyserItem(li, (string)li.AllItems[li.CurrentItemsCount])
                                                                                  : DataItem.CreateDeletedItem(li, (XmlReportDeletedObject)li.AllItems[li.CurrentItemsCount]));
                            }
                            li.CurrentItemsCount++;
                        }
                        // Items remain (150 of 250 in the example), so a new placeholder row is
                        // appended for the next batch.
                        if (li.CurrentItemsCount < li.ItemCount)
                        {
                            li.AddData(new DataItem(li, true));
                        }
                    }
                }
            }
        }

        private bool IsRowVisible(DataGrid grid, object item)
        {
            // A row that is virtualised away has no container and counts as not visible.
            if (grid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow rowContainer)
            {
                // Row bounds are converted into the scroll viewer's coordinates so they can be
                // compared with its viewport.
                Rect rect = rowContainer.TransformToAncestor(scrollViewer)
                    .TransformBounds(new Rect(new Point(0.0, 0.0), rowContainer.RenderSize));
                // Visible means overlapping the viewport: the bottom is not above its top and the
                // top is not below ViewportHeight. A row spanning 380 to 410 in a 400-high
                // viewport counts as visible.
                if (rect.Bottom >= 0.0)
                    return rect.Top <= scrollViewer?.ViewportHeight;
                return false;
            }
            return false;
        }

        private void dg_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting a placeholder row loads the next batch by hand, which also works with
            // automatic loading switched off.
            if ((sender as DataGrid)?.SelectedItem is DataItem { IsLoadMoreItems: true } item)
            {
                LoadMoreItems(item);
            }
        }

        #endregion
    }
}
