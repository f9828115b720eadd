using System.Collections;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using QRCoder;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// Die Support-Schnellhilfe als QR-Code, damit eine zweite Person sie am Smartphone ablesen kann.
internal static class SupportQrCode
{
	// Zielgroesse + Mindestmodulgroesse.
	private const double TargetSize = 300;
	/// <summary>
	/// Below 3 pixels per module a phone camera struggles, above 8 the code grows past the target
	/// size for small codes.
	/// </summary>
	private const int MinPixelsPerModule = 3;
	/// Hoechst Faktor 8
	private const int MaxPixelsPerModule = 8;

	// Modul-Matrix -> Gray8-BitmapSource (ein Pixel pro Modul) + Freeze (cross-thread).
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static BitmapSource Render(string payload)
	{
		// Reines ASCII ohne ECI-Kennung, alles andere als UTF-8 mit UTF-8-ECI.
		bool isAscii = payload.All(c => c < 128);
		using QRCodeData data = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M, forceUtf8: !isAscii,
			eciMode: isAscii ? QRCodeGenerator.EciMode.Default : QRCodeGenerator.EciMode.Utf8);
		// One row per module line; the matrix is square, so its count is also the width.
		List<BitArray> modules = data.ModuleMatrix;
		int n = modules.Count;
		byte[] gray = new byte[n * n];
		for (int row = 0; row < n; row++)
			for (int col = 0; col < n; col++) gray[row * n + col] = modules[row][col] ? (byte)0 : (byte)255;
		var src = BitmapSource.Create(n, n, 96, 96, PixelFormats.Gray8, null, gray, n);
		// Frozen so the bitmap can be handed from a worker thread to the UI thread.
		src.Freeze();
		return src;
	}

	/// Angezeigte Kantenlaenge bei ganzzahliger Pixels-per-Module in [3; 8].
	public static double DisplaySize(int modules)
	{
		// Zero or negative module counts yield no image size instead of a division by zero.
		if (modules <= 0) return 0;
		// Example: 41 modules give 300/41 ≈ 7.3, rounded to 7, so 287 pixels; 25 modules give 12,
		// clamped to 8, so 200.
		int pixelPerModule = (int)Math.Round(TargetSize / modules);
		int clamped = Math.Clamp(pixelPerModule, MinPixelsPerModule, MaxPixelsPerModule);
		return modules * clamped;
	}
}
