namespace MelsaRa.Shared.Lib.DiskControls; internal static class Placeholder {}
