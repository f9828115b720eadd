/*
 * A window that shows operation log rows. The constructor hands the rows and the problems-only
 * filter to LogPanel, and ProblemsOnly reads and writes that filter directly on the panel.
 */
using System.Windows;

using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

public partial class OperationLogWindow : Window
{
	public OperationLogWindow(Window owner, System.Collections.IList rows, bool problemsOnly)
	{
		Icon = ImageConvert.PathToBitmapFrame("pack://application:,,,/;component/Resources/appicon.ico");
		InitializeComponent();

		Owner = owner;
		// Reads owner.Title, so owner must not be null.
		Title = Strings.Op_LogTitle + " – " + owner.Title;
		LogPanel.Attach(rows);
		LogPanel.ProblemsOnly = problemsOnly;
	}

	public bool ProblemsOnly
	{
		get => LogPanel.ProblemsOnly;
		set => LogPanel.ProblemsOnly = value;
	}

	private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
