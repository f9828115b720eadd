using System.Globalization;

using MelsaRa.Shared.FortressMode.Properties;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

internal static class FortressModeLanguage
{
	// Uebernimmt die Kultur der Haupt-Oberflaeche.
	public static void Apply() => Apply(CustomResourceManager.UILanguage ?? CultureInfo.CurrentUICulture);

	// Die Kultur wird nur an die Ressourcen des Fortress-Modus weitergereicht.
	public static void Apply(CultureInfo culture) => MelsaRa.Shared.FortressMode.Properties.Resources.Culture = culture;
}
