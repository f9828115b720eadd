using System.Collections.Generic;
using System.Text.Json;

namespace MelsaRa.SafeErase.Function.Agent.Models
{
    /// <summary>
    /// Message format for IPC communication between GUI and Agent Service.
    /// Response message sent back to GUI after processing a request.
    /// </summary>
    public class AgentResponse
    {
        /// <summary>
        /// Request ID matching the original request message.
        /// Used to correlate responses with requests.
        /// </summary>
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// Success indicator indicating whether the operation completed successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Message type indicating what kind of response this is.
        /// Defaults to "Response".
        /// </summary>
        public string MessageType { get; set; } = "Response";

        /// <summary>
        /// Response payload containing result data or error information.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object>? Payload { get; set; }

        /// <summary>
        /// Error message if <see cref="Success"/> is false.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }
}
