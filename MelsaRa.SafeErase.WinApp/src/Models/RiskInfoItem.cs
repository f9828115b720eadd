/*
 * Holds a graphic path, text and optional duration in seconds for one risk notice, settable only
 * through the internal constructor.
 */
using MelsaRa.SafeErase.Function;

namespace MelsaRa.SafeErase.WinApp.Models
{
    public class RiskInfoItem
    {
        internal RiskInfoItem(string imagePath, string text, int? durationSeconds = null)
        {
            this.GraphicPath = imagePath;
            this.Text = text;
            this.DurationSeconds = durationSeconds;
        }
        public string GraphicPath { get; private set; }

        public string Text
        {
            get;private set;
        }

        public int? DurationSeconds { get; private set; }
    }
}
