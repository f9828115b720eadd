/*
 * One label/value line of report metadata, built by the report view model from each non-empty
 * scalar property.
 */
using MelsaRa.SafeErase.WinApp.EldaDor;

namespace MelsaRa.SafeErase.WinApp.EldaDor
{
    public class InfoRow
    {
        public InfoRow()
        {
            Label = "";
            Data = "";
            Separator = false;
        }

        public string Label { get; set; }
        public string Data { get; set; }
        public bool Separator { get; set; }
    }
}
