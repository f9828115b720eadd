/*
 * Confirmation window for the combined clean: it turns a plan into display lines, one per
 * non-empty part, names the erase method, and returns true only when the user confirms.
 */
using System.Windows;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Operation;

namespace MelsaRa.SafeErase.WinApp.UI.Start
{
    /// <summary>
    /// The confirmation for the combined clean: lists what the operation covers and the
    /// erase method it uses.
    /// </summary>
    public partial class CleanAllDialog : Window
    {
        internal CleanAllDialog(CleanAllPlan plan, string methodName)
        {
            InitializeComponent();

            // Empty parts are skipped, so a plan with only volumes shows a single line.
            var sections = new List<Section>();
            if (plan.BrowserCategories.Count > 0)
            {
                sections.Add(new Section(Strings.CleanAll_Browser, string.Join(", ", plan.BrowserCategories)));
            }
            if (plan.WindowsCategories.Count > 0)
            {
                sections.Add(new Section(Strings.CleanAll_Windows, string.Join(", ", plan.WindowsCategories)));
            }
            if (plan.FreeSpaceVolumes.Count > 0)
            {
                // The volume list is folded into the title and the detail is left empty, so the
                // line renders as the title alone.
                sections.Add(new Section(string.Format(Strings.CleanAll_FreeSpace, string.Join(", ", plan.FreeSpaceVolumes)), string.Empty));
            }
            Sections.ItemsSource = sections;
            MethodText.Text = string.Format(Strings.CleanAll_Method, methodName);
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private sealed record Section(string Title, string Detail)
        {
            /// <summary>
            /// A title Browser with detail Cache, Cookies reads Browser: Cache, Cookies.
            /// </summary>
            public override string ToString() => string.IsNullOrEmpty(Detail) ? Title : Title + ": " + Detail;
        }
    }
}
