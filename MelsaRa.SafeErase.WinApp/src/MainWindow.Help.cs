using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support.Help;

namespace MelsaRa.SafeErase.WinApp;

public partial class MainWindow
{
	/// <summary>Registered window message by which other windows ask for the online help.</summary>
	private const string ShowHelpMessageName = "MelsaRa.ShowHelp";

	/// <summary>
	/// F1 and the registered help message open the online help at the shown page's topic; the
	/// session-end hook sees a vetoed restart.
	/// </summary>
	private void HelpInitialize()
	{
		HelpProviderBase.ShowOnlineHelpCallback = ShowOnlineHelp;
		WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage(ShowHelpMessageName);

		HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
		source.AddHook(ShowHelp_WindowProc);
		source.AddHook(SessionEnding_WindowProc);
	}
}
