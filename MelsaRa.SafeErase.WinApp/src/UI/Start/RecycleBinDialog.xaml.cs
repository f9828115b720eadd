using System.Windows;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.Function.Core;
using static MelsaRa.SafeErase.Function.Utilities.Constants;
using MelsaRa.SafeErase.WinApp.UI.Operation;

namespace MelsaRa.SafeErase.WinApp.UI.Start
{
    /// <summary>
    /// The confirmation before the Recycle Bin is erased: shows its item count and size when
    /// known, and the erase method that will be used.
    /// </summary>
    public partial class RecycleBinDialog : Window
    {
        internal RecycleBinDialog((long Items, long Bytes)? content, EraseMethod method)
        {
            InitializeComponent();
            // A null content, an unknown count and size, falls back to the general description.
            ContentText.Text = content is { } items
                ? string.Format(Strings.Quick_RecycleBin_Content, items.Items.ToString("#,##0"), EraseJobInfo.FormatSize(items.Bytes))
                : Strings.Privacy_RecycleBin_Desc;
            HintText.Text = string.Format(Strings.Quick_RecycleBin_Hint, EraseJobInfo.PassesText(method), new TMethod(method).Name);
        }

        /// <summary>
        /// Only Erase sets true; Cancel or closing the window counts as declining.
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
