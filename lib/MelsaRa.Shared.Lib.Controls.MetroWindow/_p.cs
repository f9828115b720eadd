namespace MelsaRa.Shared.Lib.Controls.MetroWindow; internal static class Placeholder {}
