/*
 * Supplies image sources for the app's icons from pack URIs in two shared resource assemblies. A
 * constant may name several layers joined by a separator. Get splits such a key, loads each layer
 * as a frozen bitmap and stacks the layers into one frozen drawing. Every result is kept in a
 * thread-safe cache keyed by the full string.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.SafeErase.WinApp.UI
{
    /// <summary>Icons shared across the app, loaded once as pack-URI image sources.</summary>
    public static class UiIcons
    {
        private const string SharedImages = "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/";
        private const string SharedUi = "pack://application:,,,/MelsaRa.Shared.Lib.UI;component/Resources/";
        /// <summary>
        /// Splits the layer paths in a composite key; no single path may contain it, or Get would
        /// break that path into layers.
        /// </summary>
        private const string OverlaySeparator = "|";

        /// <summary>The overlay layer, with its separator, that marks erase actions and tiles.</summary>
        private const string EraseOverlay = OverlaySeparator + SharedImages + "tiles/erase-overlay-56.png";

        public const string NavHome = SharedImages + "navigation/home.png";
        public const string NavSecureDelete = SharedImages + "navigation/secure-delete.png";
        public const string NavPrivacy = SharedImages + "navigation/privacy.png";
        public const string NavReports = SharedImages + "navigation/reports.png";
        public const string NavEraseEntirePC = SharedImages + "navigation/erase-entire-pc.png";
        public const string NavTools = SharedImages + "navigation/tools.png";
        public const string NavShutDown = SharedImages + "navigation/shut-down.png";
        public const string NavAbout = SharedUi + "nav-about.png";
        public const string NavSettings = SharedUi + "nav-settings.png";

        /// <summary>
        /// Appending the overlay makes this a two-layer key: the tile image first, with the erase
        /// mark drawn over it.
        /// </summary>
        public const string TileFilesFolders = SharedImages + "tiles/files-56.png" + EraseOverlay;
        public const string TileFreeSpace = SharedImages + "tiles/erase-free-space-56.png";
        public const string TileDrives = SharedImages + "tiles/drive-56.png" + EraseOverlay;
        public const string TileBrowserData = SharedImages + "tiles/erase-browser-data-56.png";
        public const string TileWindowsData = SharedImages + "tiles/erase-windows-data-56.png";
        public const string TileTotalErase = SharedImages + "tiles/pc-56.png" + EraseOverlay;
        public const string TileResetForSale = SharedImages + "tiles/restore-56.png" + EraseOverlay;
        public const string StatusIllustration = SharedImages + "illustrations/secure-erase-112.png";

        public const string ToolSecurityCheck = SharedImages + "tiles/security-check-56.png";
        public const string ToolHowRecoveryWorks = SharedImages + "tiles/how-recovery-works-56.png";

        public const string FortressMode = SharedImages + "tiles/fortress-mode-56.png";
        public const string FortressTotalErase = SharedImages + "tiles/pc-56.png" + EraseOverlay;

        public const string Report = SharedImages + "tiles/report-56.png";

        /// <summary>
        /// Returns the image for <paramref name="packUri"/>. A path separated by "|" (e.g.
        /// "files-56.png|erase-overlay-56.png") is composited into one image, every layer drawn
        /// at the size of the first. Every result is cached.
        /// </summary>
        public static ImageSource Get(string packUri)
            => Cache.GetOrAdd(packUri, static uri =>
            {
                var layers = uri.Split(OverlaySeparator);
                // A plain path yields one element and is loaded as is.
                if (layers.Length == 1)
                {
                    return Load(uri);
                }

                var composite = new DrawingGroup();
                RenderOptions.SetBitmapScalingMode(composite, BitmapScalingMode.HighQuality);

                var baseImage = Load(layers[0]);
                // Every layer is fitted to this rectangle; if the base loads as 56 by 56, an
                // overlay of any size is scaled to 56 by 56.
                var bounds = new Rect(0, 0, baseImage.Width, baseImage.Height);
                // The loop starts at the first layer again, so the base is drawn beneath the
                // overlays in key order.
                foreach (var layer in layers)
                {
                    composite.Children.Add(new ImageDrawing(Load(layer), bounds));
                }

                var drawing = new DrawingImage(composite);
                // Freezing makes the cached drawing read-only and lets it be shared across
                // threads.
                drawing.Freeze();
                return drawing;
            });

        private static BitmapImage Load(string uri)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(uri, UriKind.Absolute);
            // OnLoad decodes the whole image at EndInit, so nothing stays tied to the resource
            // stream afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>
        /// GetOrAdd may run the factory more than once for a key under contention, but only one
        /// result is stored and returned.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ImageSource> Cache = new();
    }
}
