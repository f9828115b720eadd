global using UIRes = MelsaRa.Shared.Lib.UI.Properties.Resources;
